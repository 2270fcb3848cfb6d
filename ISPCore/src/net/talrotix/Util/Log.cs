/*
 * Declares LogEvent, a callback handed a single LogUnit that returns nothing.
 */
using System.Runtime.CompilerServices;

namespace net.talrotix.Util
{
	public delegate void LogEvent(LogUnit logUnit);
}
