/*
 * Builds the AppKit views behind cross-platform text blocks and combo boxes and keeps them in step
 * with reactive subjects. createTextBlock pairs a visible text view with a second text view that
 * is never added to the view hierarchy. The second view holds the same text plus one space and is
 * used for width and caret measurements. Font, text and size changes flow through combineLatest
 * chains into these views, while a separate chain measures the expected size. For text boxes,
 * edits and selection changes flow back into the subjects. createComboBox keeps a key-to-cell map
 * in a ref cell that its item, selection and value handlers share. updateScreenEdgeDist reports
 * how far a window sits from the edges of its screen.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using static CrossPlatformUI;
using EpicPenCommonUtils;
using Foundation;
using FSharp.Control.Reactive;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
            
public static partial class CrossPlatformToNativeUI
{
    public static partial class NativeUI
    {
        /// <summary>
        /// Makes a text view covering the given view's current frame. With zero container inset and
        /// zero line fragment padding, glyph rects from the layout manager start at the frame's own
        /// edge.
        /// </summary>
        internal static EPTextView createTextView(EPView.EPBareView view, Unit unitVar0)
        {
            EPTextView tV = new EPTextView();
            tV.Frame = new CoreGraphics.CGRect(0.0, 0.0, view.Frame.Width, view.Frame.Height);
            // fitTextView assigns the used rect straight to the frame, and CharacterRectGetter
            // adds the frame origin to glyph rects. Both only line up because no inset or padding
            // sits between the frame and the text.
            tV.TextContainerInset = CGSize.Empty;
            tV.TextContainer.LineFragmentPadding = (NFloat)0.0;
            // Alpha 0 makes the system caret invisible. CaretColorSetter gives it a colour only
            // for text boxes whose carat is visible.
            tV.InsertionPointColor = NSColor.FromRgba((byte)0, (byte)0, (byte)0, (byte)0);
            return tV;
        }

        /// <summary>
        /// Sizes tv and the outer view to the current text, then reports the view's width to
        /// i.actualWidth. With no fixed width, the view takes the laid-out text width and tv is
        /// centred vertically between the margins. With a width, the view and tv both take it and
        /// their heights are left alone. Only Item2 and Item4 of margin are read.
        /// </summary>
        internal static void fitTextView(Container<NSKey, NSImage> i, EPView.EPBareView view, EPTextView textView, FSharpOption<double> width, Tuple<double,double,double,double> margin, EPTextView tv)
        {
            double mtop = margin.Item2;
            double mbottom = margin.Item4;
            { var matchValue = width;
            if (matchValue == null)
            {
              // With width tracking off, the container is not resized along with tv's frame when r
              // is assigned below.
              tv.TextContainer.HeightTracksTextView = true;
              tv.TextContainer.WidthTracksTextView = false;
              // Layout is forced first, because GetUsedRect only covers glyphs that have already
              // been laid out.
              tv.LayoutManager.EnsureLayoutForTextContainer(tv.TextContainer);
              var r = tv.LayoutManager.GetUsedRect(tv.TextContainer);
              view.Frame = new CGRect(view.Frame.X, view.Frame.Y, r.Width, view.Frame.Height);
              // Example: view height 40, used height 20 and margins 4 and 6 give y = (40 - 20 - 4
              // - 6) / 2 = 5. The x of the used rect is kept as it is.
              r.Y = (NFloat)((view.Frame.Height - r.Height - mtop - mbottom) / 2.0);
              tv.Frame = r;
            }
            else
            {
              double mw = matchValue.Value;
              view.Frame = new CGRect(view.Frame.X, view.Frame.Y, mw, view.Frame.Height);
              tv.Frame = new CGRect(tv.Frame.X, tv.Frame.Y, mw, tv.Frame.Height);
            }
            };
            // Runs after either branch, once the view frame is final. The value pushed is the
            // outer view's width, not tv's.
            i.actualWidth.OnNext(view.Frame.Width);
        }

        /// <summary>
        /// Applies the font and text to the visible view and to its measuring twin, refits both,
        /// restores the caret, then places the visible view vertically. The twin gets one extra
        /// space, so the index just past the last character also has a glyph. The twin is fitted
        /// second, so with no fixed width the outer view and i.actualWidth end at the twin's
        /// measure.
        /// </summary>
        internal static void updateTextView(Container<NSKey, NSImage> i, EPView.EPBareView view, VerticalTextAlignment verticalTextAlign, FSharpOption<double> width, string textStr, double size, string name, Tuple<double,double,double,double> margin, EPTextView textView, EPTextView textViewDummy, Unit unitVar)
        {
            // Read before Value is replaced, since assigning new text can move the selection. The
            // caret is then kept as this position shifted by the change in text length.
            int cursorPos = (int)textView.SelectedRange.Location;
            int offset = textStr.Length - textView.Value.Length;
            var font = NSFont.FromFontName(name, (NFloat)size);
            textView.Font = font;
            textViewDummy.Font = font;
            textViewDummy.Value = textStr + " ";
            textView.Value = textStr;
            NativeUI.fitTextView(i, view, textView, width, margin, textView);
            NativeUI.fitTextView(i, view, textView, width, margin, textViewDummy);
            // Example: a caret at 3 in "abc" with new text "abcd" gives offset 1 and caret 4. The
            // same caret with "" gives 3 - 3 = 0, and Math.Max stops a larger drop from going
            // negative. When textStr already equals the view's text, as after an edit made in the
            // view, offset is 0 and the caret stays put. Length 0 collapses any selection to a
            // caret.
            textView.SelectedRange = new Foundation.NSRange((nint)Math.Max(0L, (long)cursorPos + offset), 0);
            // SizeToFit gives tv the height that remainingHeight is computed from below. In the
            // fixed-width branch of fitTextView that height was never set.
            textView.SizeToFit();
            if (textStr.Contains("Unlock")) { textView.Frame = textView.Frame; }
            else { }
            // Example: a view 50 high and text 20 high leave 30, so Center puts y at 15 and Bottom
            // at 30.
            double remainingHeight = view.Frame.Height - textView.Frame.Height;
            switch (verticalTextAlign.Tag)
            {
              // Center centres vertically, Bottom uses the full remaining space as the y offset,
              // anything else pins y to 0.
              case VerticalTextAlignment.Tags.Center:
                  { 
                    textView.Frame = new CGRect(textView.Frame.X, (NFloat)(remainingHeight / 2.0), textView.Frame.Width, textView.Frame.Height);
                    
                    break; 
                  }
              case VerticalTextAlignment.Tags.Bottom:
                  { 
                    textView.Frame = new CGRect(textView.Frame.X, (NFloat)(0.0 + remainingHeight), textView.Frame.Width, textView.Frame.Height);
                    break; 
                  }
              default: 
                  {
                    textView.Frame = new CGRect(textView.Frame.X, (NFloat)0.0, textView.Frame.Width, textView.Frame.Height);
                    break;
                  }
              }
        }

        /// <summary>
        /// Builds a text block view, ties it to the given subjects, and returns the outer view,
        /// which is also handed to addToDispList. Only tv is added as a subview; tvCursor is used
        /// only for layout measurements. parentFrame.Value is read without a check, so a None
        /// parentFrame throws. The editing wiring is added only when textBox is Some.
        /// </summary>
        public static NSObject createTextBlock(Container<NSKey, NSImage> i, Content<NSKey, NSImage> c, BehaviorSubject<string> text, BehaviorSubject<double> fontSize, BehaviorSubject<FontWeight> fontWeight, BehaviorSubject<string> fontFamily, BehaviorSubject<CrossPlatformUI.Color> color, BehaviorSubject<TextAlignment> textAlignment, BehaviorSubject<VerticalTextAlignment> verticalTextAlignment, BehaviorSubject<Tuple<double,double>> expectedSizeOut, BehaviorSubject<bool> wordWrap, BehaviorSubject<FSharpOption<double>> maxWidth, FSharpOption<TextBox> textBox, FSharpFunc<IDisposable, Unit> addToDispList, FSharpOption<CGRect> parentFrame, FSharpOption<EPWindow> nwindow)
        {
            EPView.EPBareView view = new EPView.EPBareView();
            addToDispList.Invoke(NativeUI.loadContainerProperties(i, c, parentFrame.Value, NativeUI.ViewOrWindow.NewView(view)));
            EPTextView tv = NativeUI.createTextView(view, null);
            EPTextView tvCursor = NativeUI.createTextView(view, null);
            view.AddSubview(tv);
            // DistinctUntilChanged skips repeats of the same family, weight and size.
            // FontNameSelector then turns each combination into a (font name, size) pair.
            var vals = Observable.DistinctUntilChanged(FSharp.Control.Reactive.ObservableModule.combineLatest<string, Tuple<FontWeight, double>>(fontFamily, FSharp.Control.Reactive.ObservableModule.combineLatest<FontWeight, double>(fontWeight, fontSize)));
            var s = FSharp.Control.Reactive.ObservableModule.map<Tuple<string,Tuple<FontWeight,double>>,Tuple<string,double>>(NativeUI.FontNameSelector.Instance, vals);

            // Any change in vertical alignment, text, margin, i.height, i.width or font reaches
            // TextViewUpdater with all current values. combineLatest emits only after every source
            // has produced a value, so nothing is laid out before then.
            addToDispList.Invoke(FSharp.Control.Reactive.ObservableModule.subscribe(new NativeUI.TextViewUpdater(i, view, tv, tvCursor), Observable.DistinctUntilChanged(FSharp.Control.Reactive.ObservableModule.combineLatest(verticalTextAlignment, FSharp.Control.Reactive.ObservableModule.combineLatest(text, FSharp.Control.Reactive.ObservableModule.combineLatest(i.margin, FSharp.Control.Reactive.ObservableModule.combineLatest(i.height, FSharp.Control.Reactive.ObservableModule.combineLatest(i.width, s))))))));
            addToDispList.Invoke(FSharp.Control.Reactive.ObservableModule.subscribe(new NativeUI.TextColorSetter(tv), color));
            addToDispList.Invoke(FSharp.Control.Reactive.ObservableModule.subscribe(new NativeUI.TextAlignmentSetter(tv, tvCursor), textAlignment));
            // The expected size comes from its own chain over maxWidth, wordWrap, font and text,
            // so it does not depend on the view's frame.
            IDisposable expectedSizeSubscription = FSharp.Control.Reactive.ObservableModule.subscribe(new NativeUI.ExpectedSizeNotifier(expectedSizeOut), FSharp.Control.Reactive.ObservableModule.map(new NativeUI.TextSizeMeasurer(textBox, tv), FSharp.Control.Reactive.ObservableModule.combineLatest(maxWidth, FSharp.Control.Reactive.ObservableModule.combineLatest(wordWrap, FSharp.Control.Reactive.ObservableModule.combineLatest(s, text)))));
            addToDispList.Invoke(expectedSizeSubscription);
                // Defaults for a plain text block are transparent, read-only and unselectable. For
                // text boxes, EditableSetter overrides the last two.
                tv.DrawsBackground = false;
                tv.Editable = false;
                tv.Selectable = false;
                if (textBox != null)
                { 
                  TextBox textBoxValue = textBox.Value;
                  // Editing and selection follow the text box's editable stream.
                  addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe<bool>(new NativeUI.EditableSetter(tv), textBoxValue.editable));
                  // The caret colour is recomputed whenever either the text colour or the carat
                  // visibility changes.
                  addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe<Tuple<CrossPlatformUI.Color,bool>>(new NativeUI.CaretColorSetter(tv), FSharp.Control.Reactive.ObservableModule.combineLatest(color, textBoxValue.caratVisible)));
                  // Each focus request makes tv the first responder of its window.
                  addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe<Unit>(new NativeUI.TextViewFocuser(tv), textBoxValue.focus));
                  // User edits push the view's whole text into the text subject. That subject also
                  // feeds TextViewUpdater and the size measurer above, so every keystroke refits
                  // and remeasures the view.
                  Microsoft.FSharp.Control.CommonExtensions.AddToObservable<EventArgs>(RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(new NativeUI.TextDidChangeSubscriber(tv), new NativeUI.TextDidChangeUnsubscriber(tv), NativeUI.EventHandlerFactory.Instance), new NativeUI.TextChangeForwarder(text, tv));
                  // Every selection change is reported to the text box as (location, length).
                  Microsoft.FSharp.Control.CommonExtensions.AddToObservable<EventArgs>(RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(new NativeUI.DidChangeSelectionSubscriber(tv), new NativeUI.DidChangeSelectionUnsubscriber(tv), NativeUI.EventHandlerFactory.Instance), new NativeUI.SelectionForwarder(tv, textBoxValue));
                  { textBoxValue.getRectFromCharacterIndex.OnNext(new NativeUI.CharacterRectGetter(tv, tvCursor)); }
                };
            // The view itself joins the disposal list after all its subscriptions.
            addToDispList.Invoke(view);
            return view;
        }

        /// <summary>
        /// Picks the screen holding nwindow, falling back to a main screen. It then pushes the
        /// window's distances from that screen's edges, together with the screen's id, to
        /// win.screenEdgeDist.
        /// </summary>
        internal static void updateScreenEdgeDist(Window<NSKey> win, EPWindow nwindow, Unit unitVar0)
        {
            double top = CrossPlatformToNativeUI.nativeScreenSpaceToFlippedScreenSpace(nwindow.Frame.Bottom);
            NSScreen screen;
            if (nwindow.Screen == null)
            {
                // When the window reports no screen, Find throws if no screen matches
                // MainScreenPredicate.
                screen = SeqModule.Find<NSScreen>(NativeUI.MainScreenPredicate.Instance, NSScreen.Screens);
            }
            else
            {
                FSharpOption<NSScreen> found = SeqModule.TryFind<NSScreen>(new NativeUI.WindowOnScreenPredicate(nwindow), NSScreen.Screens);
                // A window that matches no screen falls back to the screen chosen by
                // MainScreenSelector.
                screen = found != null ? found.Value : SeqModule.Find<NSScreen>(NativeUI.MainScreenSelector.Instance, NSScreen.Screens);
            }
            Console.WriteLine($"Screen.LocalizedName: {screen.LocalizedName}");
            CGRect screenFrame = screen.Frame;
            CGRect windowFrame = nwindow.Frame;
            // Example: a screen 1440 wide at X 0 and a window 800 wide at X 100 give 100 on the
            // left and 1440 - 900 = 540 on the right. The third and fourth values compare the
            // Bottom and Y edges in the same way.
            win.screenEdgeDist.OnNext(FSharpOption<Tuple<double,double,double,double,string>>.Some(new Tuple<double,double,double,double,string>(windowFrame.X - screenFrame.X, screenFrame.Right - windowFrame.Right, screenFrame.Bottom - windowFrame.Bottom, windowFrame.Y - screenFrame.Y, CrossPlatformToNativeUI.getNSScreenId(screen))));
        }

        /// <summary>
        /// Builds a non-editable native combo box and links it both ways. Items and value flow in
        /// from c, while picks and drop-down open and close flow back to it. abs must be the
        /// ComboBox case, or the cast throws. Each disposable is prepended to dispList, ending with
        /// the combo box itself, so the list holds them newest first.
        /// </summary>
        internal static Foundation.NSObject createComboBox(FSharpOption<CGRect> parentFrame, Content<NSKey, NSImage> abs, FSharpRef<FSharpList<IDisposable>> dispList, Unit unitVar)
        {
            CrossPlatformUI.Content<NSKey, NSImage>.ComboBox comboContent = (CrossPlatformUI.Content<NSKey, NSImage>.ComboBox)abs;
            Container<NSKey, NSImage> i = comboContent.Item1;
            CrossPlatformUI.ComboBox c = comboContent.Item2;
            var nativeComboBox = new EPView.EPComboBox();
            IDisposable dropDownClosedSubscription = EpicPenCommonUtils.Utils.robustSubscribe<EventArgs>(new NativeUI.DropDownClosedHandler(c), RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(new NativeUI.WillDismissSubscriber(nativeComboBox), new NativeUI.WillDismissUnsubscriber(nativeComboBox), NativeUI.EventHandlerFactory.Instance));
            dispList.contents = FSharpList<IDisposable>.Cons(dropDownClosedSubscription, dispList.contents);
            IDisposable dropDownOpenedSubscription = EpicPenCommonUtils.Utils.robustSubscribe<EventArgs>(new NativeUI.DropDownOpenedHandler(c), RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(new NativeUI.WillPopUpSubscriber(nativeComboBox), new NativeUI.WillPopUpUnsubscriber(nativeComboBox), NativeUI.EventHandlerFactory.Instance));
            dispList.contents = FSharpList<IDisposable>.Cons(dropDownOpenedSubscription, dispList.contents);
            nativeComboBox.Editable = false;

            IDisposable loadPropertiesDisposable = NativeUI.loadContainerProperties(i, abs, parentFrame.Value, NativeUI.ViewOrWindow.NewView(nativeComboBox));
            dispList.contents = FSharpList<IDisposable>.Cons(loadPropertiesDisposable, dispList.contents);
            // Maps item keys to cells and stays empty until c.items delivers a list. It is a ref
            // cell so that a map replaced by the items handler is seen by the other two handlers.
            FSharpRef<FSharpMap<string, NSComboBoxCell>> cellsByKey = new FSharpRef<FSharpMap<string, NSComboBoxCell>>(MapModule.OfList<string, NSComboBoxCell>(FSharpList<Tuple<string, NSComboBoxCell>>.Empty));
            // Subscribed before the value handler, so a value delivered on subscription finds its
            // key if items have already arrived.
            IDisposable getItemsDisposable = EpicPenCommonUtils.Utils.robustSubscribe<FSharpList<Tuple<string, string>>>(new NativeUI.ComboBoxItemsUpdater(nativeComboBox, cellsByKey), c.items);
            dispList.contents = FSharpList<IDisposable>.Cons(getItemsDisposable, dispList.contents);
            IDisposable getValueDisposable = EpicPenCommonUtils.Utils.robustSubscribe<FSharpOption<string>>(new NativeUI.ComboBoxSelectionUpdater(nativeComboBox, cellsByKey), c.value);
            dispList.contents = FSharpList<IDisposable>.Cons(getValueDisposable, dispList.contents);
            IDisposable updateValueDisposable = EpicPenCommonUtils.Utils.robustSubscribe<EventArgs>(new NativeUI.ComboBoxValueUpdater(c, nativeComboBox, cellsByKey), RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(new NativeUI.SelectionChangedSubscriber(nativeComboBox), new NativeUI.SelectionChangedUnsubscriber(nativeComboBox), NativeUI.EventHandlerFactory.Instance));
            dispList.contents = FSharpList<IDisposable>.Cons(updateValueDisposable, dispList.contents);
            dispList.contents = FSharpList<IDisposable>.Cons(nativeComboBox, dispList.contents);
            return nativeComboBox;
        }
    
        /// <summary>
        /// Colours only tv; tvCursor is never drawn, so its colour does not matter.
        /// </summary>
        internal sealed class TextColorSetter : FSharpFunc<CrossPlatformUI.Color, Unit>
        {
            public EPTextView tv;
            internal TextColorSetter(EPTextView tv) { this.tv = tv; }
            public override Unit Invoke(CrossPlatformUI.Color color) { tv.TextColor = EPView.CPColorToNSColor(color); return null; }
        }

        /// <summary>
        /// Both text views take the alignment, so the measured caret positions match the text.
        /// </summary>
        internal sealed class TextAlignmentSetter : FSharpFunc<TextAlignment, Unit>
        {
            public EPTextView tv;
            public EPTextView tvCursor;
            internal TextAlignmentSetter(EPTextView tv, EPTextView tvCursor) { this.tv = tv; this.tvCursor = tvCursor; }
            public override Unit Invoke(TextAlignment alignment)
            {
                // Every tag other than Right maps to Left.
                tv.Alignment = alignment.Tag == TextAlignment.Tags.Right ? NSTextAlignment.Right : NSTextAlignment.Left;
                tvCursor.Alignment = tv.Alignment;
                return null;
            }
        }

        /// <summary>
        /// The size the text takes in its font, measured in a scratch text view; with word wrap its
        /// width is at most maxWidth.
        /// </summary>
        internal sealed class TextSizeMeasurer : FSharpFunc<Tuple<FSharpOption<double>, Tuple<bool, Tuple<Tuple<string, double>, string>>>, Tuple<double, double>>
        {
            public FSharpOption<TextBox> textBox;
            public EPTextView tv;
            internal TextSizeMeasurer(FSharpOption<TextBox> textBox, EPTextView tv) { this.textBox = textBox; this.tv = tv; }
            public override Tuple<double, double> Invoke(Tuple<FSharpOption<double>, Tuple<bool, Tuple<Tuple<string, double>, string>>> tupledArg)
            {
                var (maxWidth, (wordWrap, ((fontName, size), text))) = tupledArg;
                // A fresh view per emission keeps tv's layout untouched, and it is disposed once
                // the rect has been read.
                var measure = new NSTextView();
                measure.Font = NSFont.FromFontName(fontName, (NFloat)size);
                measure.Value = text;
                measure.LayoutManager.EnsureLayoutForTextContainer(measure.TextContainer);
                var used = measure.LayoutManager.GetUsedRect(measure.TextContainer);
                measure.Dispose();
                // Example: a used width of 300 with maxWidth 200 gives 200 only when wordWrap is
                // true; otherwise it stays 300. The height is not remeasured at the capped width.
                double width = wordWrap && maxWidth != null ? Math.Min(used.Width, maxWidth.Value) : used.Width;
                return new Tuple<double, double>(width, used.Height);
            }
        }

        internal sealed class ExpectedSizeNotifier : FSharpFunc<Tuple<double, double>, Unit>
        {
            public BehaviorSubject<Tuple<double, double>> expectedSizeOut;
            internal ExpectedSizeNotifier(BehaviorSubject<Tuple<double, double>> expectedSizeOut) { this.expectedSizeOut = expectedSizeOut; }
            public override Unit Invoke(Tuple<double, double> size) { expectedSizeOut.OnNext(size); return null; }
        }

        internal sealed class EditableSetter : FSharpFunc<bool, Unit>
        {
            public EPTextView tv;
            internal EditableSetter(EPTextView tv) { this.tv = tv; }
            /// <summary>
            /// Editing and selecting switch together, so a read-only box also rejects selection.
            /// </summary>
            public override Unit Invoke(bool editable) { tv.Editable = editable; tv.Selectable = editable; return null; }
        }

        /// <summary>
        /// The system caret takes the text colour while the carat is visible and is transparent
        /// otherwise.
        /// </summary>
        internal sealed class CaretColorSetter : FSharpFunc<Tuple<CrossPlatformUI.Color, bool>, Unit>
        {
            public EPTextView tv;
            internal CaretColorSetter(EPTextView tv) { this.tv = tv; }
            public override Unit Invoke(Tuple<CrossPlatformUI.Color, bool> tupledArg)
            {
                tv.InsertionPointColor = tupledArg.Item2 ? EPView.CPColorToNSColor(tupledArg.Item1) : NSColor.FromRgba((byte)0, (byte)0, (byte)0, (byte)0);
                return null;
            }
        }

        internal sealed class TextViewFocuser : FSharpFunc<Unit, Unit>
        {
            public EPTextView tv;
            internal TextViewFocuser(EPTextView tv) { this.tv = tv; }
            /// <summary>
            /// Does nothing while tv is not in a window.
            /// </summary>
            public override Unit Invoke(Unit unitVar) { tv.Window?.MakeFirstResponder(tv); return null; }
        }

        /// <summary>
        /// This attach half and the detach half below are handed to CreateEvent, which turns
        /// TextDidChange into an observable.
        /// </summary>
        internal sealed class TextDidChangeSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPTextView tv;
            internal TextDidChangeSubscriber(EPTextView tv) { this.tv = tv; }
            public override Unit Invoke(EventHandler handler) { tv.TextDidChange += handler; return null; }
        }

        internal sealed class TextDidChangeUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPTextView tv;
            internal TextDidChangeUnsubscriber(EPTextView tv) { this.tv = tv; }
            public override Unit Invoke(EventHandler handler) { tv.TextDidChange -= handler; return null; }
        }

        internal sealed class TextChangeForwarder : FSharpFunc<EventArgs, Unit>
        {
            public BehaviorSubject<string> text;
            public EPTextView tv;
            internal TextChangeForwarder(BehaviorSubject<string> text, EPTextView tv) { this.text = text; this.tv = tv; }
            /// <summary>
            /// Sends the full current text rather than the change.
            /// </summary>
            public override Unit Invoke(EventArgs e) { text.OnNext(tv.Value); return null; }
        }

        internal sealed class DidChangeSelectionSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPTextView tv;
            internal DidChangeSelectionSubscriber(EPTextView tv) { this.tv = tv; }
            public override Unit Invoke(EventHandler handler) { tv.DidChangeSelection += handler; return null; }
        }

        internal sealed class DidChangeSelectionUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPTextView tv;
            internal DidChangeSelectionUnsubscriber(EPTextView tv) { this.tv = tv; }
            public override Unit Invoke(EventHandler handler) { tv.DidChangeSelection -= handler; return null; }
        }

        internal sealed class SelectionForwarder : FSharpFunc<EventArgs, Unit>
        {
            public EPTextView tv;
            public TextBox textBox;
            internal SelectionForwarder(EPTextView tv, TextBox textBox) { this.tv = tv; this.textBox = textBox; }
            public override Unit Invoke(EventArgs e)
            {
                // The location and length are narrowed from nint to int.
                textBox.selection.OnNext(FSharpOption<Tuple<int, int>>.Some(new Tuple<int, int>((int)tv.SelectedRange.Location, (int)tv.SelectedRange.Length)));
                return null;
            }
        }

        /// <summary>
        /// The box (left, top, width, height) of the character at the index, read from the caret
        /// view, whose trailing space gives the end of the text a box too. Where there is no
        /// character the left edge is infinite.
        /// </summary>
        internal sealed class CharacterRectGetter : FSharpFunc<int, Tuple<double, double, double, double>>
        {
            public EPTextView tv;
            public EPTextView tvCursor;
            internal CharacterRectGetter(EPTextView tv, EPTextView tvCursor) { this.tv = tv; this.tvCursor = tvCursor; }
            public override Tuple<double, double, double, double> Invoke(int index)
            {
                // Measures in tvCursor, whose extra trailing space gives the end of the text a
                // glyph. A zero-size rect means there is no glyph at the index.
                CGRect r = tvCursor.LayoutManager.BoundingRectForGlyphRange(new NSRange(index, 1), tvCursor.TextContainer);
                if (r.Width == 0 && r.Height == 0)
                    return new Tuple<double, double, double, double>(double.PositiveInfinity, 0.0, 0.0, 0.0);
                // Example: a glyph rect (12, 0, 7, 16) with tv's frame at (0, 5) gives (12, 5, 7,
                // 16). Adding tv's origin moves the box into the outer view's coordinates.
                return new Tuple<double, double, double, double>(r.X + tv.Frame.X, r.Y + tv.Frame.Y, r.Width, r.Height);
            }
        }

        /// <summary>
        /// Attach half of the WillDismiss event for CreateEvent; the detach half follows.
        /// </summary>
        internal sealed class WillDismissSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            internal WillDismissSubscriber(EPView.EPComboBox nativeComboBox) { this.nativeComboBox = nativeComboBox; }
            public override Unit Invoke(EventHandler handler) { nativeComboBox.WillDismiss += handler; return null; }
        }

        internal sealed class WillDismissUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            internal WillDismissUnsubscriber(EPView.EPComboBox nativeComboBox) { this.nativeComboBox = nativeComboBox; }
            public override Unit Invoke(EventHandler handler) { nativeComboBox.WillDismiss -= handler; return null; }
        }

        internal sealed class DropDownClosedHandler : FSharpFunc<EventArgs, Unit>
        {
            public ComboBox c;
            internal DropDownClosedHandler(ComboBox c) { this.c = c; }
            /// <summary>
            /// Marks the drop-down closed when the list is about to dismiss. DropDownOpenedHandler
            /// marks it open when the list is about to pop up.
            /// </summary>
            public override Unit Invoke(EventArgs e) { c.isDropDownOpen.OnNext(false); return null; }
        }

        internal sealed class WillPopUpSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            internal WillPopUpSubscriber(EPView.EPComboBox nativeComboBox) { this.nativeComboBox = nativeComboBox; }
            public override Unit Invoke(EventHandler handler) { nativeComboBox.WillPopUp += handler; return null; }
        }

        internal sealed class WillPopUpUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            internal WillPopUpUnsubscriber(EPView.EPComboBox nativeComboBox) { this.nativeComboBox = nativeComboBox; }
            public override Unit Invoke(EventHandler handler) { nativeComboBox.WillPopUp -= handler; return null; }
        }

        internal sealed class DropDownOpenedHandler : FSharpFunc<EventArgs, Unit>
        {
            public ComboBox c;
            internal DropDownOpenedHandler(ComboBox c) { this.c = c; }
            public override Unit Invoke(EventArgs e) { c.isDropDownOpen.OnNext(true); return null; }
        }

        internal sealed class ComboBoxItemsUpdater : FSharpFunc<FSharpList<Tuple<string, string>>, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            public FSharpRef<FSharpMap<string, NSComboBoxCell>> cellsByKey;
            internal ComboBoxItemsUpdater(EPView.EPComboBox nativeComboBox, FSharpRef<FSharpMap<string, NSComboBoxCell>> cellsByKey) { this.nativeComboBox = nativeComboBox; this.cellsByKey = cellsByKey; }
            public override Unit Invoke(FSharpList<Tuple<string, string>> items)
            {
                // Keys are Item2 and labels are Item1, and a later duplicate key replaces the
                // earlier cell. An F# map enumerates in key order, so the box shows items sorted
                // by key. Example: [("Red","r"), ("Blue","b")] shows Blue, then Red.
                cellsByKey.contents = MapModule.OfSeq(items.Select(t => new Tuple<string, NSComboBoxCell>(t.Item2, new NSComboBoxCell(t.Item1))));
                // All old cells are removed first, so the box only shows the latest list.
                nativeComboBox.RemoveAll();
                foreach (var cell in cellsByKey.contents.Select(o => o.Value))
                {
                    nativeComboBox.Add(cell);
                }
                return null;
            }
        }

        /// <summary>
        /// Selection is skipped once the native combo box has no handle. The value must be a key
        /// from the latest item list, or the map lookup throws.
        /// </summary>
        internal sealed class ComboBoxSelectionUpdater : FSharpFunc<FSharpOption<string>, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            public FSharpRef<FSharpMap<string, NSComboBoxCell>> cellsByKey;
            internal ComboBoxSelectionUpdater(EPView.EPComboBox nativeComboBox, FSharpRef<FSharpMap<string, NSComboBoxCell>> cellsByKey) { this.nativeComboBox = nativeComboBox; this.cellsByKey = cellsByKey; }
            public override Unit Invoke(FSharpOption<string> value)
            {
                if (nativeComboBox.Handle != ObjCRuntime.NativeHandle.Zero)
                {
                    // None passes null to Select instead of looking up a cell.
                    nativeComboBox.Select(value != null ? cellsByKey.contents[value.Value] : null);
                }
                return null;
            }
        }

        internal sealed class SelectionChangedSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            internal SelectionChangedSubscriber(EPView.EPComboBox nativeComboBox) { this.nativeComboBox = nativeComboBox; }
            public override Unit Invoke(EventHandler handler) { nativeComboBox.SelectionChanged += handler; return null; }
        }

        internal sealed class SelectionChangedUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPView.EPComboBox nativeComboBox;
            internal SelectionChangedUnsubscriber(EPView.EPComboBox nativeComboBox) { this.nativeComboBox = nativeComboBox; }
            public override Unit Invoke(EventHandler handler) { nativeComboBox.SelectionChanged -= handler; return null; }
        }

        /// <summary>
        /// Finds the key of the selected cell in the current map and writes it to the value.
        /// </summary>
        internal sealed class ComboBoxValueUpdater : FSharpFunc<EventArgs, Unit>
        {
            public ComboBox c;
            public EPView.EPComboBox nativeComboBox;
            public FSharpRef<FSharpMap<string, NSComboBoxCell>> cellsByKey;
            internal ComboBoxValueUpdater(ComboBox c, EPView.EPComboBox nativeComboBox, FSharpRef<FSharpMap<string, NSComboBoxCell>> cellsByKey) { this.c = c; this.nativeComboBox = nativeComboBox; this.cellsByKey = cellsByKey; }
            public override Unit Invoke(EventArgs e)
            {
                // A null selection pushes nothing, so c.value keeps its last key.
                if (nativeComboBox.SelectedValue != null)
                {
                    var item = (NSComboBoxCell)nativeComboBox.SelectedValue;
                    // Cells are matched with Equals against the current map, and First throws if
                    // the selected cell is not in it.
                    var key = cellsByKey.contents.First(itm => Equals(itm.Value, item)).Key;
                    c.value.OnNext(FSharpOption<string>.Some(key));
                }
                return null;
            }
        }
    }
}
