/*
 * Holds the settings for one chip model in public mutable fields with defaults, keyed by a name
 * fixed at construction. The settings include flash layout offsets, transfer limits and security
 * switches. CoreEnum and the Core field pick a core. Static tables per core map self-check item
 * names to bit positions, and the CheckBitMap instance field can be assigned one of these tables.
 * Nothing here reads the settings, so they take effect only when other code reads them after the
 * defaults are overridden.
 */
using System.Collections.Generic;

namespace ISPCore.Chip
{
    /// <summary>
    /// 芯片属性类，封装了芯片型号的备忘信息
    /// </summary>
    public class ChipProperty
    {
        #region 构造函数
        /// <summary>
        /// Name has a private setter, so this constructor is the only place shown that sets it, and
        /// the name stays for the object's life.
        /// </summary>
        public ChipProperty(string chipName) { Name = chipName; }

        #endregion

        #region 部分属性可读写
        public string Name { get; private set; }

        #region UMSD环境支持与否参数

        /// <summary>
        /// 是否支持VCPSET库
        /// </summary>
        public bool IsSupportVCP = false;

        /// <summary>
        /// 是否需要先写入Flash参数再写入固件数据
        /// </summary>
        public bool IsFlashOptionIDNeeded = false;

        /// <summary>
        /// 是否需要先写入Flash参数再写入固件数据
        /// </summary>
        public bool IsFlashOptionDataNeeded = false;

        /// <summary>
        /// 可选Flash参数个数
        /// </summary>
        public uint FlashOptionCount = 1;

        #endregion

        #region 设备匹配信息

        /// <summary>
        /// Flash，It can be 4,8,16,36,64,256,512,1024,2048,4096
        /// </summary>
        public uint FlashSectorSize = 0;

        /// <summary>
        /// 固件头实际偏移
        /// </summary>
        public uint FlashFwHeaderOffset = 0;

        /// <summary>
        /// Flash固件起始偏移地址
        /// </summary>
        public uint FlashStartAddresss = 0;

        /// <summary>
        /// 最小Flash固件长度
        /// </summary>
        public uint FlashFwMinAddress = 0;

        /// <summary>
        /// 最大Flash固件长度
        /// </summary>
        public uint FlashFwMaxAddress = 0;

        /// <summary>
        /// 最小SRAM固件长度
        /// </summary>
        public uint RamFwMinAddress = 0;

        /// <summary>
        /// 最大SRAM固件长度
        /// </summary>
        public uint RamFwMaxAddress = 0;

        /// <summary>
        /// 是否是内部Flash
        /// </summary>
        public bool IsInternalFlash = false;

        /// <summary>
        /// 芯片内部Flash容量，大于一定大小可考虑下载UPG升级文件
        /// </summary>
        public uint InternalFlashSize = 0;

        /// <summary>
        /// 芯片支持UMSD最大传输数据包
        /// </summary>
        public uint MaxMSDTransferSize = 32768;

        /// <summary>
        /// 芯片支持串口通讯最大传输数据包
        /// </summary>
        public uint MaxSerialTransferSize = 4096;

        /// <summary>
        /// 是否支持加密下载
        /// </summary>
        public bool IsSecureTransfer = false;

        /// <summary>
        /// 芯片每次升级后是否需要完全升级晶圆
        /// </summary>
        public bool IsWaferUpdateNeeded = false;

        /// <summary>
        /// 是否需要在BBX导入密钥
        /// </summary>
        public bool IsChipKeyNeeded = false;

        /// <summary>
        /// 是否支持SM国密标准的ChipKey导入及判断
        /// </summary>
        public bool IsSupportSMKey = false;

        /// <summary>
        /// 是否需要先擦除固件头
        /// </summary>
        public bool IsKeyEFirst = false;


        /// <summary>
        /// 是否需要认证密钥
        /// </summary>
        public bool IsAuthKeyNeeded = false;


        /// <summary>
        /// U盘固件是否需要全部下载
        /// </summary>
        public bool IsFullPatchMode = false;

        /// <summary>
        /// 芯片设备数据是否需要加密并进行SN升级
        /// </summary>
        public bool IsDeviceUpdateEncryptInfo = true;

        /// <summary>
        /// 该芯片信息的Flash空间大小
        /// </summary>
        public int[] ChipSNSize = new int[0];

        /// <summary>
        /// 该芯片信息的Flash空间大小
        /// </summary>
        public int[] DeviceSNSize = new int[0];

        /// <summary>
        /// 是否采用芯片内部的OTP密钥进行自检及数据加密
        /// </summary>
        public bool IsOTPKeyNeeded = true;

        /// <summary>
        /// 是否是5.0以上的绑定固件
        /// </summary>
        public bool IsBondingFlash = true;

        /// <summary>
        /// ZZZZ has the value 0, which is the default of any CoreEnum storage, so a model whose
        /// core is never set reads as ZZZZ.
        /// </summary>
        public enum CoreEnum
        {
            ZZZZ = 0,
            U060 = 1,
            S021 = 2,
            S022 = 3,
            S023 = 4,
            S030 = 5,
            S031 = 6
        }

        public CoreEnum Core = CoreEnum.ZZZZ;
        #endregion
        #endregion

        /// <summary>
        /// Has no initializer, so it holds StageEnum's zero value until assigned.
        /// </summary>
        public StageEnum Stage;


        #region CheckBitMap
        /**Bit:**** 不支持 ***支持* **MSD中退出自检 ***自检通过*/
        /// <summary>
        /// 自检命令位
        /// </summary>

        public static Dictionary<string, int> CheckMapS021 = new Dictionary<string, int>(){
            {"SM2",0},{"SM3",1},{"SM4",2},{"RSA",3},{"SHA",4},{"DES",5},{"TRNG",6},{"BOOT",7}        
        };

        /// <summary>
        /// Each static table maps a self-check item name to a bit index. The dictionaries are
        /// shared by every ChipProperty, so changing one at run time changes it for all models. A
        /// repeated key in an initializer would throw during type initialization.
        /// </summary>
        public static Dictionary<string, int> CheckMapS022 = new Dictionary<string, int>(){
            {"SM2",0},{"SM2签名",1},{"SM3",2},{"SM4",3},{"PROG",4},{"SHA",5},{"TRNG",6},{"BOOT",7}        
        };

        /// <summary>
        /// Beyond the 0–7 range of the S021 table, this table also uses bits 12–14, so a result
        /// needs at least 15 bits.
        /// </summary>
        public static Dictionary<string, int> CheckMapS023 = new Dictionary<string, int>(){
            {"SM2",0},{"SM3",1},{"SM4",2},{"RSA",3},{"SHA",4},{"DES",5},{"TRNG",6},{"BOOT",7},
            {"SM1",12},{"SM2签名",13},{"SM7",14}
        };

        /// <summary>
        /// Here BOOT sits at bit 15 instead of 7, so the same name means a different bit depending
        /// on the table chosen.
        /// </summary>
        public static Dictionary<string, int> CheckMapS031 = new Dictionary<string, int>(){
            {"SM2加密",0},{"SM2签名",1},{"SM3",2},{"SM4",3},{"RSA",4},{"SHA",5},{"TRNG",6},{"BOOT",15}        
        };

        public static Dictionary<string, int> CheckMapS030 = new Dictionary<string, int>(){
            {"SM2加密",0},{"SM2签名",1},{"SM3",2},{"SM4",3},{"RSA",4},{"SHA",5},{"TRNG",6},{"AES",14},{"BOOT",15}        
        };

        /// <summary>
        /// The indices skip 6, 7 and 10, so those bits have no named item in this table.
        /// </summary>
        public static Dictionary<string, int> CheckMapU060 = new Dictionary<string, int>(){
            {"SM1",0},{"SM2",1},{"SM2签名",2},{"SM3",3},{"SM4",4},{"SM7",5},{"RSA",8},{"SHA",9},{"TRNG",11},{"BOOT",15}        
        };

        /// <summary>
        /// Instance slot that is null until assigned, so a lookup through it before assignment
        /// throws NullReferenceException.
        /// </summary>
        public Dictionary<string, int> CheckBitMap;

        #endregion

        /// <summary>
        /// Null by default; a model that needs an SM2 identifier must assign it.
        /// </summary>
        public  byte[] SM2ID = null;
    }
}
