namespace ISPCore.Connect
{
    /// <summary>
    /// Values are fixed explicitly from 0 to 30, so a new reason belongs at the end with the next
    /// free number; renumbering would shift any stored or compared integer.
    /// </summary>
    public enum EventReason
    {
        Connected = 0,            //连接成功
        Connecting = 1,           //连接中
        ConnectFailed = 2,        //连接失败
        Disconnected = 3,         //连接断开
        ChipConnected = 4,        //读取CHIP成功
        ChipConnectFailed = 5,    //读取CHIP失败
        GetChipSN = 6,            //获取ChipSN成功
        HeaderAck = 7,            //收到Header Ack
        HeaderNack = 8,           //收到Header Nack
        Erasering = 9,            //擦除中
        EraserAck = 10,           //擦除完成
        EraserNack = 11,          //擦除失败
        DownloadAck = 12,         //下载完成
        DownloadNack = 13,        //下载失败
        CommandComplete = 14,     //命令成功
        CommandFailed = 15,       //命令失败
        StageChange = 16,         //阶段切换
        ChipDisConnected = 17,    //chip掉线
        BootVersionChange = 18,   //更新boot版本
        SNUpdated = 19,           //序号发生变化
        CryptoChecked = 20,       //Crypto Check
        BootChecked = 21,         //Boot Check
        GotFlashID = 22,          //ReadFlashID
        SerialChanged = 23,       //com口发生更新
        ChipSNChange = 24,        //OTG序列号
        GotKey = 25,              //盒子返回序列号
        DeviceSNChange = 26,      //盒子序列号
        USBChanged = 27,          //插入usb盘
        InjectRsa = 28,           //Inject Rsa文件
        VCPCompleted = 29,         //Inject VCP 完成，可执行拔盘
        /// <summary>
        /// Kept apart from DownloadNack (13) so a handler can tell a lost final packet from a
        /// general download failure.
        /// </summary>
        DownloadCompletedNack=30, //最后一包数据未收到
    }
}
