using System;
using Microsoft.FSharp.Core;

namespace EpicPen.Mac
{
    /// <summary>
    /// Start-up values of the Mac app, and the structural comparison of MacOSInfo records.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static class StartupValues
    {
        /// <summary>
        /// Setting this at start-up runs the static initialisation of the module.
        /// </summary>
        internal static int Init { get; set; }

        /// <summary>
        /// Compares name (ordinal), then major, minor and patch version; any record is greater
        /// than null.
        /// </summary>
        internal static int CompareMacOSInfo(MacOSInfo a, MacOSInfo b, Unit unitVar)
        {
            if (b == null)
                return 1;
            int c = string.CompareOrdinal(a.name, b.name);
            if (c != 0)
                return c < 0 ? -1 : 1;
            c = a.majorVersion.CompareTo(b.majorVersion);
            if (c != 0)
                return c;
            c = a.minorVersion.CompareTo(b.minorVersion);
            return c != 0 ? c : a.patchVersion.CompareTo(b.patchVersion);
        }

        /// <summary>
        /// The same comparison for CompareTo(object, IComparer); obj is b before its cast.
        /// </summary>
        internal static int CompareMacOSInfoWithComparer(MacOSInfo a, object obj, MacOSInfo b, Unit unitVar) => CompareMacOSInfo(a, b, unitVar);
    }
}
