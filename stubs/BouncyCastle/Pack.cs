/*
 * Stand-in for BouncyCastle's Pack helper, which the Portable.BouncyCastle package keeps internal:
 * only the big-endian word conversions that SM1Engine calls.
 */
namespace Org.BouncyCastle.Crypto.Utilities
{
	internal static class Pack
	{
		internal static uint BE_To_UInt32(byte[] bs, int off)
		{
			return (uint)bs[off] << 24 | (uint)bs[off + 1] << 16 | (uint)bs[off + 2] << 8 | bs[off + 3];
		}

		internal static void UInt32_To_BE(uint n, byte[] bs, int off)
		{
			bs[off] = (byte)(n >> 24);
			bs[off + 1] = (byte)(n >> 16);
			bs[off + 2] = (byte)(n >> 8);
			bs[off + 3] = (byte)n;
		}
	}
}
