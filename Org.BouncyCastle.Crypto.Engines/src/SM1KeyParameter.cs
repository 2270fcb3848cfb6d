/*
 * Key for SM1Engine: the key bytes (16 or 32) and the number of rounds the engine runs.
 */
namespace Org.BouncyCastle.Crypto.Parameters
{
	public class SM1KeyParameter : KeyParameter
	{
		public int LoopCount { get; private set; }

		public SM1KeyParameter(byte[] key, int loopCount)
			: base(key)
		{
			LoopCount = loopCount;
		}
	}
}
