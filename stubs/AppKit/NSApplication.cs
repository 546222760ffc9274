// Stand-in for the macOS framework AppKit: the application object and its delegate. Run calls the
// delegate's DidFinishLaunching, then runs the main loop, fed by the input device on standard input,
// until Terminate or the end of the input.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;

namespace AppKit
{
    public class NSResponder : NSObject
    {
    }

    public interface INSApplicationDelegate
    {
    }

    public class NSApplicationDelegate : NSObject, INSApplicationDelegate
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
    }

    public class NSApplication : NSResponder
    {
        private static NSApplication shared;

        public static NSApplication SharedApplication =>
            shared ?? throw new InvalidOperationException("NSApplication.Init must run first");

        public INSApplicationDelegate Delegate { get; set; }

        public static void Init()
        {
            shared ??= new NSApplication();
        }

        /// <summary>As the host's main nib would: makes the program's application delegate, then runs.</summary>
        public static void Main(string[] args)
        {
            var type = Assembly.GetEntryAssembly().GetTypes()
                .First(t => typeof(NSApplicationDelegate).IsAssignableFrom(t) && !t.IsAbstract);
            SharedApplication.Delegate = (INSApplicationDelegate)Activator.CreateInstance(type);
            SharedApplication.Run();
        }

        public void Run()
        {
            (Delegate as NSApplicationDelegate)?.DidFinishLaunching(new NSNotification());
            var input = new Thread(ReadInput) { IsBackground = true, Name = "input device" };
            input.Start();
            MainLoop.Run(DateTime.MaxValue);
        }

        public void Terminate(NSObject sender)
        {
            MainLoop.Stop();
        }

        private void ReadInput()
        {
            while (Console.In.ReadLine() != null)
            {
            }
            MainLoop.Post(() => Terminate(null));
        }
    }
}
