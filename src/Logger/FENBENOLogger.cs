using System;

namespace AlbeRo.Logger
{
    /// <summary>
    ///  A named logger: each call writes one line to standard error with the time to milliseconds,
    ///  the level, the logger's name and the message.
    /// </summary>
    public class FENBENOLogger
    {
        private readonly string _name;

        internal FENBENOLogger(string name)
        {
            _name = name;
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void WarnException(string message, Exception exception)
        {
            Write("WARN", message + ": " + exception);
        }

        public void ErrorException(string message, Exception exception)
        {
            Write("ERROR", message + ": " + exception);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + _name + " - " + message);
        }
    }
}
