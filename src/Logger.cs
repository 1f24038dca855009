/*
 * Prints log lines to the console, each stamped with local time to the millisecond, a one-letter
 * level, the logger's name in brackets and the caller's name.
 */
using System;

namespace Aurora.Api
{
    public class Logger
    {
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public void I(string message, string caller)
        {
            Write("I", message, caller);
        }

        public void E(string message, string caller)
        {
            Write("E", message, caller);
        }

        private void Write(string level, string message, string caller)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{_name}] {caller}: {message}");
        }
    }
}
