// Stand-in for the macOS framework AVKit: a player view is a plain view that keeps its player.
using AppKit;
using AVFoundation;

namespace AVKit
{
    public class AVPlayerView : NSView
    {
        public AVPlayer Player { get; set; }
        public bool ShowsFullScreenToggleButton { get; set; }
    }
}
