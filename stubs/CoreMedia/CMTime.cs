// Stand-in for the macOS framework CoreMedia: a media time as a plain value (seconds).
namespace CoreMedia
{
    public struct CMTime
    {
        public static readonly CMTime Zero = default;

        internal double Seconds;

        public static CMTime FromSeconds(double seconds, int preferredTimeScale) => new CMTime { Seconds = seconds };
    }
}
