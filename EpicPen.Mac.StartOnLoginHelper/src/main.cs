using System;
using System.Linq;
using AppKit;
using Foundation;

namespace EpicPen.Mac.StartOnLoginHelper
{
    public static class main
    {
        public class AppDelegate : NSApplicationDelegate
        {
            public override void DidFinishLaunching(NSNotification notification)
            {
                var bundleID =
                    Bundle.CleanMainBundleIdentifier;
                var apps =
                    NSRunningApplication.GetRunningApplications(bundleID).ToList();
                if (apps.Count <= 1)
                {
                    string path = NSBundle.MainBundle.BundlePath;
                    var pathComponents = path.Split(new[] { '/' }).ToList();
                    int findIndex = -1;
                    int charIndex = 0;
                    foreach (var item in pathComponents)
                    {
                        if (findIndex == -1 && item == "EpicPen.Mac.StartOnLoginHelper.app")
                        {
                            findIndex = charIndex;
                            charIndex = item.Length + 1;
                        }
                        else
                        {
                            charIndex = charIndex + item.Length + 1;
                        }
                    }
                    string mainAppPath =
#if DEBUG
                        path.Substring(0, findIndex) + "EpicPenDebug.app";
#else
                        path.Substring(0, findIndex - 29);
#endif
                    NSWorkspace.SharedWorkspace.LaunchApplication(mainAppPath);
                }
                Terminate();
            }

            private static void Terminate()
            {
                NSApplication.SharedApplication.Terminate(null);
            }
        }

        public static int Main(string[] argv)
        {
            AppKit.NSApplication.Init();
            AppKit.NSApplication.Main(new string[0]);
            return 0;
        }
    }
}
