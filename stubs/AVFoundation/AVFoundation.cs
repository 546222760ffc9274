// Stand-in for the macOS framework AVFoundation: assets, items and players keep what they were made from
// and whether they play; no media is decoded, so no item ever reaches its end.
using System;
using CoreAnimation;
using CoreMedia;
using Foundation;

namespace AVFoundation
{
    public delegate void AVCompletion(bool finished);

    public class AVAsset : NSObject
    {
        internal NSUrl Url;

        public static AVAsset FromUrl(NSUrl url) => new AVAsset { Url = url };
    }

    public class AVUrlAssetOptions : NSObject
    {
    }

    public class AVUrlAsset : AVAsset
    {
        public AVUrlAsset(NSUrl url, AVUrlAssetOptions options) { Url = url; }
    }

    public class AVPlayerItem : NSObject
    {
        internal readonly AVAsset Asset;

        public AVPlayerItem(AVAsset asset) { Asset = asset; }

        public static NSString DidPlayToEndTimeNotification { get; } = new NSString("AVPlayerItemDidPlayToEndTimeNotification");
    }

    public class AVPlayer : NSObject
    {
        internal readonly AVPlayerItem Item;
        internal bool Playing;

        public AVPlayer(AVPlayerItem item) { Item = item; }

        public void Play() => Playing = true;

        public void Pause() => Playing = false;

        public void Seek(CMTime time) { }

        /// <summary>The completion runs on the main loop with finished = true.</summary>
        public void Seek(CMTime time, AVCompletion completion) => MainLoop.Post(() => completion(true));
    }

    public class AVPlayerLayer : CALayer
    {
        internal AVPlayer Player;

        public static AVPlayerLayer FromPlayer(AVPlayer player) => new AVPlayerLayer { Player = player };
    }
}
