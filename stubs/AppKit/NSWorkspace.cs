// Stand-in for the macOS framework AppKit: running applications are this machine's processes whose
// command line names a program inside a bundle; launching a bundle starts its Contents/MacOS program and
// reports it on standard error.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Foundation;

namespace AppKit
{
    public class NSRunningApplication : NSObject
    {
        public static NSRunningApplication[] GetRunningApplications(string bundleIdentifier)
        {
            var found = new List<NSRunningApplication>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
                string[] args;
                try { args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0'); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                var bundle = args.Select(BundleOfProgram).FirstOrDefault(b => b != null);
                if (bundle != null && NSBundle.InfoValue(bundle, "CFBundleIdentifier") == bundleIdentifier)
                    found.Add(new NSRunningApplication());
            }
            return found.ToArray();
        }

        /// <summary>The bundle folder of a program path ".../Name.app/Contents/MacOS/...", or null.</summary>
        internal static string BundleOfProgram(string path)
        {
            var at = path.LastIndexOf(".app/Contents/MacOS/", StringComparison.Ordinal);
            return at < 0 ? null : path.Substring(0, at + 4);
        }
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        public static NSString ActiveSpaceDidChangeNotification { get; } = new NSString("NSWorkspaceActiveSpaceDidChangeNotification");

        /// <summary>The workspace's own centre (there are no spaces here, so nothing is posted to it).</summary>
        public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();

        /// <summary>Starts the bundle's program unless it runs already; false where there is none.</summary>
        public bool LaunchApplication(string appName)
        {
            var bundle = appName.TrimEnd('/');
            var program = Path.Combine(bundle, "Contents", "MacOS", Path.GetFileNameWithoutExtension(bundle));
            var id = NSBundle.InfoValue(bundle, "CFBundleIdentifier");
            if (id != null && NSRunningApplication.GetRunningApplications(id).Length > 0)
            {
                Console.Error.WriteLine($"NSWorkspace: {bundle} runs already");
                return true;
            }
            if (!File.Exists(program))
            {
                Console.Error.WriteLine($"NSWorkspace: no application at {bundle}");
                return false;
            }
            Process.Start(new ProcessStartInfo(program) { UseShellExecute = false });
            Console.Error.WriteLine($"NSWorkspace: launched {bundle}");
            return true;
        }
    }
}
