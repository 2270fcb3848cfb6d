/*
 * The library's log. Debug, Info, Warn and Error format their message, with string.Format when
 * values are given, and hand it as a LogUnit to every subscriber of OnLog; with no subscriber the
 * message is dropped.
 */
namespace net.talrotix.Util
{
    public static class Logger
    {
        public static event LogEvent OnLog;

        public static void Debug(string format, params object[] args)
        {
            Write(LogType.Debug, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write(LogType.Info, format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write(LogType.Warn, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(LogType.Error, format, args);
        }

        /// <summary>
        /// Translation hook for user-facing text. The project ships no translation table, so the
        /// text is returned as it is.
        /// </summary>
        public static string T(string text)
        {
            return text;
        }

        private static void Write(LogType type, string format, object[] args)
        {
            LogEvent handler = OnLog;
            if (handler == null)
            {
                return;
            }
            string message = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            handler(new LogUnit(type, message));
        }
    }
}
