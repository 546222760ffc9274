// Stand-in for the macOS framework Foundation: strings, numbers, boxed values, dictionaries, URLs and data
// as plain managed values; NSData.Save writes a real file and reports it on standard error.
using System;
using System.IO;
using CoreGraphics;

namespace Foundation
{
    public class NSString : NSObject
    {
        private readonly string value;

        public NSString(string str) { value = str; }

        public override string ToString() => value;
    }

    public class NSNull : NSObject
    {
        public static NSNull Null { get; } = new NSNull();
    }

    /// <summary>A boxed value: a CGRect, a CGPoint, or another native object (e.g. a CGColor).</summary>
    public class NSValue : NSObject
    {
        internal readonly object Value;

        internal NSValue(object value) { Value = value; }

        public static NSValue FromCGRect(CGRect rect) => new NSValue(rect);

        public static NSValue FromCGPoint(CGPoint point) => new NSValue(point);
    }

    public class NSNumber : NSValue
    {
        internal NSNumber(double value) : base(value) { }

        public static NSNumber FromFloat(float value) => new NSNumber(value);

        public long Int64Value => (long)(double)Value;

        public override string ToString() => ((double)Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class NSDictionary : NSObject
    {
        private readonly NSObject[] objects, keys;

        private NSDictionary(NSObject[] objects, NSObject[] keys) { this.objects = objects; this.keys = keys; }

        public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys) => new NSDictionary(objects, keys);

        public override NSObject ValueForKey(NSString key)
        {
            var at = Array.FindIndex(keys, k => k.ToString() == key.ToString());
            return at < 0 ? null : objects[at];
        }
    }

    public class NSUrl : NSObject
    {
        private readonly string url;

        private NSUrl(string url) { this.url = url; }

        public static NSUrl FromFilename(string url) => new NSUrl("file://" + url);

        public static NSUrl FromString(string s) => new NSUrl(s);

        public override string ToString() => url;
    }

    public class NSData : NSObject
    {
        internal readonly byte[] Bytes;

        internal NSData(byte[] bytes) { Bytes = bytes; }

        /// <summary>Writes the bytes to the file and prints "saved PATH" on standard error.</summary>
        public bool Save(string file, bool auxiliaryFile)
        {
            File.WriteAllBytes(file, Bytes);
            Console.Error.WriteLine("saved " + file);
            return true;
        }
    }

    public struct NSRange
    {
        public nint Location;
        public nint Length;

        public NSRange(nint start, nint len) { Location = start; Length = len; }
    }
}
