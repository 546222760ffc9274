using System;
using Microsoft.FSharp.Core;

namespace EpicPen
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Core
  {
    /// <summary>
    /// The stroke width in UI units for a pen size; every size gives a positive width, and a
    /// larger size a wider one.
    /// </summary>
    public static FSharpFunc<ViewModel.PenSize, double> penSizeToFloat { get; } =
      FSharpFunc<ViewModel.PenSize, double>.FromConverter(size => 2.0 * Math.Pow(2.0, size.Tag));
  }
}
