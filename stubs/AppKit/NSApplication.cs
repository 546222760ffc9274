// Stand-in for the macOS framework AppKit: the application object, its delegate, the responder chain and
// the status bar. Run calls the delegate's DidFinishLaunching, then runs the main loop, fed by the
// stand-in input device on standard input, until Terminate or the end of the input. Actions are sent to
// the method that carries the selector in an [Action] or [Export] attribute.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    /// <summary>Events a responder does not handle go on to the next responder (superview, then window).</summary>
    public class NSResponder : NSObject
    {
        internal virtual NSResponder Next => null;

        public virtual void MouseDown(NSEvent theEvent) => Next?.MouseDown(theEvent);
        public virtual void MouseUp(NSEvent theEvent) => Next?.MouseUp(theEvent);
        public virtual void MouseDragged(NSEvent theEvent) => Next?.MouseDragged(theEvent);
        public virtual void MouseMoved(NSEvent theEvent) => Next?.MouseMoved(theEvent);
        public virtual void MouseEntered(NSEvent theEvent) => Next?.MouseEntered(theEvent);
        public virtual void MouseExited(NSEvent theEvent) => Next?.MouseExited(theEvent);
        public virtual void ScrollWheel(NSEvent theEvent) => Next?.ScrollWheel(theEvent);
        public virtual void KeyDown(NSEvent theEvent) => Next?.KeyDown(theEvent);
        public virtual void KeyUp(NSEvent theEvent) => Next?.KeyUp(theEvent);
        public virtual void FlagsChanged(NSEvent theEvent) => Next?.FlagsChanged(theEvent);
        public virtual bool PerformKeyEquivalent(NSEvent theEvent) => false;
    }

    public interface INSApplicationDelegate
    {
    }

    public class NSApplicationDelegate : NSObject, INSApplicationDelegate
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }

        public virtual bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows) => true;

        public virtual void WillTerminate(NSNotification notification) { }
    }

    public enum NSApplicationActivationPolicy : long { Regular, Accessory, Prohibited }

    public class NSApplication : NSResponder
    {
        private static NSApplication shared;

        public static NSApplication SharedApplication =>
            shared ?? throw new InvalidOperationException("NSApplication.Init must run first");

        public INSApplicationDelegate Delegate { get; set; }

        public NSApplicationActivationPolicy ActivationPolicy { get; set; }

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

        /// <summary>DidFinishLaunching, then the main loop with the input device, until Terminate.</summary>
        public void Run()
        {
            (Delegate as NSApplicationDelegate)?.DidFinishLaunching(new NSNotification());
            InputDevice.Start();
            MainLoop.Run();
        }

        /// <summary>Tells the delegate (WillTerminate), then stops the main loop, so Run returns.</summary>
        public void Terminate(NSObject sender)
        {
            (Delegate as NSApplicationDelegate)?.WillTerminate(new NSNotification());
            MainLoop.Stop();
        }

        public void UnhideWithoutActivation() { }

        /// <summary>
        /// Calls the target's method marked with the selector ([Action] or [Export]) with the sender. A null
        /// target walks the key window's responder chain from its first responder up to the window, then
        /// the application and its delegate. Returns whether a method was found.
        /// </summary>
        public bool SendAction(Selector theAction, NSObject theTarget, NSObject sender)
        {
            if (theTarget != null) return Perform(theTarget, theAction.Name, sender);
            var chain = new List<object>();
            for (NSResponder r = NSWindow.Key?.FirstResponder; r != null; r = r.Next) chain.Add(r);
            chain.Add(this);
            chain.Add(Delegate);
            return chain.Distinct().Any(t => Perform(t, theAction.Name, sender));
        }

        private static bool Perform(object target, string selector, NSObject sender)
        {
            var method = target?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttributes<ExportAttribute>(true).Any(a => a.Selector == selector));
            if (method == null) return false;
            try { method.Invoke(target, method.GetParameters().Length == 1 ? new object[] { sender } : null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return true;
        }
    }

    public enum NSStatusItemLength { Variable = -1, Square = -2 }

    public class NSStatusBar : NSObject
    {
        internal static readonly List<NSStatusItem> Items = new List<NSStatusItem>();

        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        public NSStatusItem CreateStatusItem(NSStatusItemLength length)
        {
            var item = new NSStatusItem();
            Items.Add(item);
            return item;
        }
    }

    public class NSStatusItem : NSObject
    {
        public NSStatusBarButton Button { get; } = new NSStatusBarButton();
    }
}
