/*
 * Categories a log entry can be tagged with, Info through Fatal.
 */
namespace net.talrotix.Util
{
	public enum LogType
	{
		Info,
		Shell,
		Warn,
		Error,
		Debug,
		Fatal
	}
}
