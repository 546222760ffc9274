// Stand-in for the macOS framework Foundation: a bundle is a folder "Name.app" holding Contents/Info.plist
// and the program in Contents/MacOS/Name.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Foundation
{
    public class NSBundle : NSObject
    {
        private NSBundle(string bundlePath) { BundlePath = bundlePath; }

        /// <summary>The bundle of the running program: the nearest "*.app" folder above it.</summary>
        public static NSBundle MainBundle { get; } = new NSBundle(FindBundle(AppContext.BaseDirectory));

        public string BundlePath { get; }

        public string BundleIdentifier => InfoValue(BundlePath, "CFBundleIdentifier");

        internal static string FindBundle(string path)
        {
            var dir = new DirectoryInfo(Path.GetFullPath(path));
            for (var d = dir; d != null; d = d.Parent)
                if (d.Name.EndsWith(".app", StringComparison.Ordinal)) return d.FullName;
            return dir.FullName.TrimEnd('/');
        }

        /// <summary>The string under a key of the bundle's Contents/Info.plist, or null.</summary>
        internal static string InfoValue(string bundlePath, string key)
        {
            var plist = Path.Combine(bundlePath, "Contents", "Info.plist");
            if (!File.Exists(plist)) return null;
            var entries = XDocument.Load(plist).Root.Element("dict").Elements().ToList();
            var at = entries.FindIndex(e => e.Name == "key" && e.Value == key);
            return at < 0 || at + 1 >= entries.Count ? null : entries[at + 1].Value;
        }
    }
}
