/*
 * Stand-in for BouncyCastle's Platform helper, which the Portable.BouncyCastle package keeps
 * internal: only GetTypeName, which SM1Engine puts in its error message.
 */
namespace Org.BouncyCastle.Utilities
{
	internal static class Platform
	{
		internal static string GetTypeName(object obj)
		{
			return obj == null ? "null" : obj.GetType().FullName;
		}
	}
}
