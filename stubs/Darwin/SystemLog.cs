// Stand-in for the macOS framework Darwin (the system log): a log message is printed on standard error.
using System;

namespace Darwin
{
    public class SystemLog
    {
        public static SystemLog Default { get; } = new SystemLog();

        public int Log(string text)
        {
            Console.Error.WriteLine("syslog: " + text);
            return 0;
        }
    }
}
