// Stand-in for the macOS framework AppKit: controls and text. Views of their own kinds keep their settings;
// an editable text view takes the typed characters from its KeyDown (Delete removes the one before the
// caret) and measures text as 0.6 x font size per character and 1.2 x font size per line; a control's
// Target and Action are what a click sends; combo boxes keep their items and selection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public class NSClipView : NSView
    {
    }

    public enum NSScrollElasticity : long { Automatic, None, Allowed }

    public class NSScrollView : NSView
    {
        public NSScrollView() { AddSubview(ContentView); }

        public NSClipView ContentView { get; } = new NSClipView();

        /// <summary>The clip view's one subview.</summary>
        public NSView DocumentView
        {
            get => ContentView.Subviews.FirstOrDefault();
            set
            {
                foreach (var v in ContentView.Subviews) v.RemoveFromSuperview();
                if (value != null) ContentView.AddSubview(value);
            }
        }

        public bool HasVerticalScroller { get; set; }
        public NSColor BackgroundColor { get; set; }
        public NSScrollElasticity HorizontalScrollElasticity { get; set; }
        public bool AutohidesScrollers { get; set; }
    }

    public class NSControl : NSView
    {
        public NSObject Target { get; set; }
        public Selector Action { get; set; }
    }

    public class NSButton : NSControl
    {
        public string Title { get; set; } = "";
    }

    public class NSStatusBarButton : NSButton
    {
    }

    public class NSTextField : NSControl
    {
        public bool Editable { get; set; } = true;
    }

    public class NSComboBox : NSTextField
    {
        private readonly List<NSObject> items = new List<NSObject>();

        public event EventHandler WillPopUp, WillDismiss, SelectionChanged;

        public void RemoveAll() => items.Clear();
        public void Add(NSObject object1) => items.Add(object1);
        public void Select(NSObject object1) => SelectedValue = object1;
        public NSObject SelectedValue { get; private set; }
    }

    public class NSCell : NSObject
    {
        internal readonly string Text;

        public NSCell(string aString) { Text = aString; }
    }

    public class NSActionCell : NSCell
    {
        public NSActionCell(string aString) : base(aString) { }
    }

    public class NSTextFieldCell : NSActionCell
    {
        public NSTextFieldCell(string aString) : base(aString) { }
    }

    public class NSComboBoxCell : NSTextFieldCell
    {
        public NSComboBoxCell(string aString) : base(aString) { }
    }

    public enum NSTextAlignment : ulong { Left = 0, Right = 1, Center = 2, Justified = 3, Natural = 4 }

    public class NSText : NSView
    {
        private string value = "";

        public string Value
        {
            get => value;
            set { this.value = value ?? ""; NeedsDisplay = true; }
        }

        public NSFont Font { get; set; }
        public NSColor TextColor { get; set; }
        public NSTextAlignment Alignment { get; set; }
        public bool Editable { get; set; } = true;
        public bool Selectable { get; set; } = true;
        private NSRange selectedRange;

        /// <summary>A change of the selection raises DidChangeSelection.</summary>
        public NSRange SelectedRange
        {
            get => selectedRange;
            set
            {
                var changed = value.Location != selectedRange.Location || value.Length != selectedRange.Length;
                selectedRange = value;
                if (changed) DidChangeSelection?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler TextDidChange, TextDidEndEditing, DidChangeSelection;

        internal void EndEditing() => TextDidEndEditing?.Invoke(this, EventArgs.Empty);

        /// <summary>The size the text takes: 0.6 x font size per character of the longest line, 1.2 x font size per line.</summary>
        internal CGSize TextSize
        {
            get
            {
                var size = Font?.PointSize ?? 12;
                var lines = value.Split('\n');
                return new CGSize(lines.Max(l => l.Length) * 0.6 * size, lines.Length * 1.2 * size);
            }
        }

        /// <summary>Fits the height to the text (the width stays).</summary>
        public void SizeToFit() => SetFrameSize(new CGSize(Frame.Width, TextSize.Height));

        /// <summary>When editable, and no Command or Control key is held: inserts the characters at the caret
        /// (Return a new line, Delete removes the character before the caret) and raises TextDidChange; other
        /// keys go on to the next responder.</summary>
        public override void KeyDown(NSEvent theEvent)
        {
            var key = (NSKey)theEvent.KeyCode;
            if (!Editable || key == NSKey.Escape
                || (theEvent.ModifierFlags & (NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ControlKeyMask)) != 0)
            {
                base.KeyDown(theEvent);
                return;
            }
            var at = (int)Math.Clamp(SelectedRange.Location, 0, value.Length);
            if (key == NSKey.Delete)
            {
                if (at == 0) return;
                Value = value.Remove(--at, 1);
            }
            else
            {
                var text = key == NSKey.Return ? "\n" : theEvent.Characters;
                Value = value.Insert(at, text);
                at += text.Length;
            }
            SelectedRange = new NSRange(at, 0);
            TextDidChange?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NSTextView : NSText
    {
        public NSTextView()
        {
            TextContainer = new NSTextContainer();
            LayoutManager = new NSLayoutManager { Owner = this };
        }

        public CGSize TextContainerInset { get; set; }
        public NSTextContainer TextContainer { get; }
        public NSLayoutManager LayoutManager { get; }
        public NSColor InsertionPointColor { get; set; }
        public bool DrawsBackground { get; set; } = true;
    }

    public class NSTextContainer : NSObject
    {
        public NFloat LineFragmentPadding { get; set; } = 5;
        public bool HeightTracksTextView { get; set; }
        public bool WidthTracksTextView { get; set; }
    }

    public class NSLayoutManager : NSObject
    {
        internal NSTextView Owner;

        public void EnsureLayoutForTextContainer(NSTextContainer container) { }

        /// <summary>The rectangle the owning text view's text takes (see NSText's measure); empty for a
        /// container of another text view, which this layout manager does not lay out.</summary>
        public CGRect GetUsedRect(NSTextContainer container)
        {
            if (container != Owner.TextContainer) return new CGRect(0, 0, 0, 0);
            var size = Owner.TextSize;
            return new CGRect(0, 0, size.Width, size.Height);
        }

        /// <summary>The box of the glyph range's first character (0.6 x 1.2 font size per character, lines
        /// one under the other); empty where the text has no character at that index.</summary>
        public CGRect BoundingRectForGlyphRange(NSRange glyphRange, NSTextContainer container)
        {
            var text = Owner.Value;
            var index = (int)glyphRange.Location;
            if (index < 0 || index >= text.Length) return new CGRect(0, 0, 0, 0);
            var size = Owner.Font?.PointSize ?? 12;
            var lines = text.Substring(0, index).Split('\n');
            return new CGRect(lines[^1].Length * 0.6 * size, (lines.Length - 1) * 1.2 * size, 0.6 * size, 1.2 * size);
        }
    }

    /// <summary>The fonts installed on the stand-in machine.</summary>
    public class NSFontManager : NSObject
    {
        public static NSFontManager SharedFontManager { get; } = new NSFontManager();

        public string[] AvailableFonts { get; } = { "Helvetica", "Helvetica-Bold", "Helvetica-Light", "Menlo-Regular" };
    }

    public class NSFont : NSObject
    {
        internal string Name;
        internal NFloat PointSize;

        public static NSFont FromFontName(string fontName, NFloat fontSize) => new NSFont { Name = fontName, PointSize = fontSize };
    }

    public class NSShadow : NSObject
    {
        public NFloat ShadowBlurRadius { get; set; }
    }

    public class NSImageView : NSView
    {
        public NSImage Image { get; set; }
    }

    public interface INSTableViewDataSource
    {
    }

    public class NSTableView : NSView
    {
        public INSTableViewDataSource DataSource { get; set; }
        public NSObject[] AccessibilityVisibleCells => Array.Empty<NSObject>();
    }

    public interface INSCollectionViewDataSource
    {
    }

    public interface INSCollectionViewDelegate
    {
    }

    public class NSCollectionView : NSView
    {
        public INSCollectionViewDataSource DataSource { get; set; }
        public INSCollectionViewDelegate Delegate { get; set; }
        public NSObject WeakDelegate { get; set; }
        public NSView BackgroundView { get; set; }
    }

    public class NSLayoutConstraint : NSObject
    {
    }
}
