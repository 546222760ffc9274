/*
 * Builds AppKit views from cross-platform content descriptions and binds cross-platform observable
 * state to native controls. absContentNSView makes an outer view holding an inner view inset by
 * the border, then recurses into the children, passing the outer view's frame as each child's
 * parent frame. bindComboBox keeps a key-to-cell map shared by its handlers, so selections flow
 * both ways between the observable value and the combo box.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using CrossPlatformUI;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using ObjCRuntime;

public static partial class CrossPlatformToNativeUI
{
  public static partial class NativeUI
  {
    /// <summary>
    /// parentFrame must hold a value: the fallback sizes read parentFrame.Value even when width and
    /// height are given, because those arguments are evaluated before DefaultValue runs.
    /// </summary>
    public static EPView.EPBareView absContentNSView(Content<NSKey, NSImage> content, NSApplicationDelegate appDelegate, FSharpOption<CGRect> parentFrame, FSharpOption<Window<NSKey>> window, FSharpOption<EPWindow> nwindow)
    {
      var view = new EPView.EPBareView();
      var borderInnerView = new EPView.EPBareView();
      view.AddSubview(borderInnerView);
      Action<Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<double, double, double, double>>>> border =
        (t) =>
        {
          var non_border_h = t.Item1;
          var non_border_w = t.Item2.Item1;
          var borderSize = t.Item2.Item2;
          var borderSize_x = borderSize.Item1;
          var borderSize_y = borderSize.Item2;
          // With width 100 and borderSize (2, 4, 3, 5), the inner width is 100 - 2 - 3 = 95; a
          // height of 50 gives 50 - 4 - 5 = 41.
          var non_border_w_ = non_border_w != null ? FSharpOption<NFloat>.Some(new NFloat(non_border_w.Value - borderSize_x - borderSize.Item3)) : null;
          var non_border_h_ = non_border_h != null ? FSharpOption<NFloat>.Some(new NFloat(non_border_h.Value - borderSize_y - borderSize.Item4)) : null;

          var bfr = borderInnerView.Frame;
          bfr.X = new NFloat(borderSize_x);
          bfr.Y = new NFloat(borderSize_y);
          bfr.Width = OptionModule.DefaultValue(parentFrame.Value.Width - new NFloat(borderSize_x) - new NFloat(borderSize.Item3), non_border_w_);
          // Without an explicit height, the fallback takes the parent height less the top and
          // bottom border.
          bfr.Height = OptionModule.DefaultValue(parentFrame.Value.Height - new NFloat(borderSize_y) - new NFloat(borderSize.Item4), non_border_h_);
          borderInnerView.Frame = bfr;
        };

      border(new Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<double, double, double, double>>>(content.height, new Tuple<FSharpOption<double>, Tuple<double, double, double, double>>(content.width, content.borderSize)));

      foreach (var child in content.childs)
      {
        // Children sit inside the inset view, but their fallback sizes come from the outer view's
        // frame.
        borderInnerView.AddSubview(absContentNSView(child, appDelegate, FSharpOption<CGRect>.Some(view.Frame), window, nwindow));
      }

      return view;
    }

    public static void bindComboBox(ComboBox comboBox, EPView.EPComboBox cb, IObservable<FSharpList<Tuple<string, string>>> items)
    {
      // A ref cell lets the item, value and selection handlers share the latest map, which is
      // replaced whole on each new list.
      var cbItems = new FSharpRef<FSharpMap<string, NSComboBoxCell>>(MapModule.Empty<string, NSComboBoxCell>());

      cb.WillPopUp += (sender, args) => comboBox.isDropDownOpen.OnNext(true);
      cb.WillDismiss += (sender, args) => comboBox.isDropDownOpen.OnNext(false);

      items.Subscribe(list =>
      {
        // Keys are the second tuple element. On duplicate keys the last one wins, and cells are
        // re-added in key order, not list order.
        cbItems.contents = MapModule.OfSeq(list.Select(t => new Tuple<string, NSComboBoxCell>(t.Item2, new NSComboBoxCell(t.Item1))));
        cb.RemoveAll();
        foreach (var cell in cbItems.contents.Select(o => o.Value))
        {
          cb.Add(cell);
        }
      });

      comboBox.value.Subscribe(value =>
      {
        if (cb.Handle != NativeHandle.Zero)
        {
          // A value whose key is not in the map makes the indexer throw.
          cb.Select(value != null ? cbItems.contents[value.Value] : null);
        }
      });

      cb.SelectionChanged += (sender, args) =>
      {
        if (cb.SelectedValue != null)
        {
          var item = (NSComboBoxCell)cb.SelectedValue;
          // Maps the selected cell back to its key by a linear scan of the map.
          var key = cbItems.contents.First(itm => Equals(itm.Value, item)).Key;
          comboBox.value.OnNext(FSharpOption<string>.Some(key));
        }
      };
    }

    public static void bindImage(EPImageView image, IObservable<Tuple<bool, FSharpOption<BitmapImage<NSImage>>>> source)
    {
      source.Subscribe(t =>
      {
        var bitmap = t.Item2;
        if (bitmap != null)
        {
          // Item1 selects the double-resolution image; a missing bitmap leaves the current image
          // unchanged.
          image.Image = FSharpOption<NSImage>.Some(t.Item1 ? bitmap.Value.imageX2 : bitmap.Value.image);
        }
      });
    }
  }
}
