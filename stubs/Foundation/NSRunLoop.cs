// Stand-in for the macOS framework Foundation: NSRunLoop runs the stand-in's main loop on the calling
// thread until a date; NSDate is a point in time.
using System;

namespace Foundation
{
    public class NSDate : NSObject
    {
        internal readonly DateTime Utc;

        private NSDate(DateTime utc) { Utc = utc; }

        public static NSDate FromTimeIntervalSinceNow(double secs) => new NSDate(DateTime.UtcNow.AddSeconds(secs));

        public static explicit operator NSDate(DateTime dt) => new NSDate(dt.ToUniversalTime());
    }

    public class NSRunLoop : NSObject
    {
        public static NSRunLoop Current { get; } = new NSRunLoop();

        /// <summary>Runs the main loop (work, timers, animations, display) on this thread until the date.</summary>
        public void RunUntil(NSDate date) => MainLoop.Run(date.Utc);
    }
}
