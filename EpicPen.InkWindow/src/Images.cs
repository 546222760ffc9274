using System;

namespace Images
{
  /// <summary>
  /// The images of the UI. The project ships no image files, so every image is a blank
  /// placeholder of the requested colour, made by the platform's nativeImage function from the
  /// colour and the image name.
  /// </summary>
  [Serializable]
  public sealed class ImageProvider<I>
  {
    public Microsoft.FSharp.Core.FSharpFunc<Tuple<CrossPlatformUI.Color, string>, I> nativeImage { get; }
    public ImageProvider(Microsoft.FSharp.Core.FSharpFunc<Tuple<CrossPlatformUI.Color, string>, I> nativeImage)
    {
      this.nativeImage = nativeImage;
    }
    public CrossPlatformUI.BitmapImage<I> coloredImage(CrossPlatformUI.Color color, string name) =>
      new CrossPlatformUI.BitmapImage<I>(nativeImage.Invoke(Tuple.Create(color, name)));
    public CrossPlatformUI.BitmapImage<I> getSinglePixelNativeImage(CrossPlatformUI.Color color, string name) =>
      new CrossPlatformUI.BitmapImage<I>(nativeImage.Invoke(Tuple.Create(color, name)));
  }
}
