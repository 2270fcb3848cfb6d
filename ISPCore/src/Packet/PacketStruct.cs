/*
 * Contract for packets that serialise with ToBytes and rebuild themselves through ToStruct.
 */
namespace ISPCore.Packet
{
	public interface PacketStruct
	{
		byte[] ToBytes();

		void ToStruct(byte[] commandbyte);
	}
}
