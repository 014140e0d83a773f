// Stand-in for the maker's BrabeRio.Log.Manager, which can't be had: writes to the console.
using System;

namespace BrabeRio.Log.Manager
{
    /// <summary>
    /// Console logging: <see cref="Log"/> is the default logger, <see cref="GetLogger"/> a named one.
    /// </summary>
    public class LogManager
    {
        public static LogManager Log { get; } = new LogManager(nameof(LogManager));

        private readonly string _name;

        private LogManager(string name)
        {
            _name = name;
        }

        public LogManager GetLogger(string name)
        {
            return new LogManager(name);
        }

        public void Debug(string text)
        {
            Console.WriteLine($"DEBUG {_name}: {text}");
        }

        public void Error(string message, Exception exception)
        {
            Console.Error.WriteLine($"ERROR {_name}: {message}{Environment.NewLine}{exception}");
        }
    }
}
