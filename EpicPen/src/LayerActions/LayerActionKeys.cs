/*
 * Holds a shared action dictionary used to stop Core Animation's implicit animations for several
 * layer keys, plus a shared random generator and counter.
 */
namespace LayerActions {
    using Foundation;
    using System;
    static class LayerActionKeys {
        /// <summary>
        /// The two arrays pair up by position, so each key maps to NSNull, which tells Core
        /// Animation to run no action for that key.
        /// </summary>
        internal static readonly NSDictionary ActionMapping = NSDictionary.FromObjectsAndKeys(new NSObject[]{NSNull.Null, NSNull.Null, NSNull.Null, NSNull.Null, NSNull.Null, NSNull.Null, NSNull.Null}, new NSObject[]{new NSString("onOrderIn"), new NSString("onOrderOut"), new NSString("sublayers"), new NSString("contents"), new NSString("bounds"), new NSString("sublayers"), new NSString("content")});
        internal static readonly Random Rng = new Random();
        internal static int Counter;
    }
}
