using Foundation;

namespace EpicPen.Mac.StartOnLoginHelper
{
    /// <summary>
    /// The main app's bundle identifier: the helper's own identifier without its ".StartOnLoginHelper" suffix.
    /// </summary>
    public static class Bundle
    {
        private const string HelperSuffix = ".StartOnLoginHelper";

        public static string CleanMainBundleIdentifier
        {
            get
            {
                var own = NSBundle.MainBundle.BundleIdentifier;
                return own.EndsWith(HelperSuffix) ? own.Substring(0, own.Length - HelperSuffix.Length) : own;
            }
        }
    }
}
