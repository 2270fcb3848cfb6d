/*
 * Pairs ToBytes with ToStruct, which takes a command byte array back in.
 */
namespace ISPCore.Packet
{
    public interface PacketStruct
    {
        byte[] ToBytes();
        void ToStruct(byte[] commandbyte);
    }
}
