/*
 * Request-key command with an empty payload: ToBytes returns zero bytes and ToStruct reads
 * nothing.
 */
namespace ISPCore.Packet
{
    /// <summary>
    /// 请求密钥
    /// </summary>
    public class WPacketRequestKey : PacketStruct
    {
        public byte[] ToBytes()
        {
            return new byte[0];
        }

        public void ToStruct(byte[] commandbyte)
        {
            
        }
    }
}
