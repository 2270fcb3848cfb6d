/*
 * One log message as subscribers of Logger.OnLog receive it: its LogType and its formatted text.
 */
namespace net.talrotix.Util
{
    public class LogUnit
    {
        public LogType Type { get; private set; }

        public string Message { get; private set; }

        public LogUnit(LogType type, string message)
        {
            Type = type;
            Message = message;
        }
    }
}
