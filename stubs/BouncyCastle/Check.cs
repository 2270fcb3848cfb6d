/*
 * Stand-in for BouncyCastle's Check helper, which the Portable.BouncyCastle package keeps internal:
 * the two buffer-length checks that SM1Engine calls, throwing the package's public exceptions.
 */
namespace Org.BouncyCastle.Crypto
{
	internal static class Check
	{
		internal static void DataLength(byte[] buf, int off, int len, string msg)
		{
			if (off > buf.Length - len)
				throw new DataLengthException(msg);
		}

		internal static void OutputLength(byte[] buf, int off, int len, string msg)
		{
			if (off > buf.Length - len)
				throw new OutputLengthException(msg);
		}
	}
}
