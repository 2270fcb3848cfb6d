/*
 * Callback signature taking LogArgs, plus six log categories from Info to Fatal.
 */
namespace ISPCore.Util
{
    public delegate void LogHandler(LogArgs a);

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
