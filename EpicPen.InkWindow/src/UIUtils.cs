using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class UIUtils
{
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class ButtonState
  {
    public static class Tags
    {
      public const int Normal = 0;
      public const int Hover = 1;
      public const int Down = 2;
    }
    private ButtonState(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static ButtonState Normal { get; } = new ButtonState(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static ButtonState Hover { get; } = new ButtonState(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static ButtonState Down { get; } = new ButtonState(2);
  }

  /// <summary>
  /// The pointer over the button gives Hover, pressed Down, released Hover again, and leaving
  /// it Normal.
  /// </summary>
  public static IObservable<ButtonState> UIElementToButtonsStateObv<K, I>(CrossPlatformUI.Container<K, I> button)
  {
    return Observable.Merge(
      button.mouseEnter.Select(_ => ButtonState.Hover),
      button.mouseLeave.Select(_ => ButtonState.Normal),
      button.mouseDown.Select(_ => ButtonState.Down),
      button.mouseUp.Select(_ => ButtonState.Hover));
  }

  /// <summary>
  /// For each language, a function that picks that language's text from a list of translations,
  /// or the first text when the language is missing.
  /// </summary>
  public static IObservable<FSharpFunc<FSharpList<Tuple<ViewModel.Lang, string>>, string>> langMap(BehaviorSubject<ViewModel.Lang> lang)
  {
    return lang.Select(l => FSharpFunc<FSharpList<Tuple<ViewModel.Lang, string>>, string>.FromConverter(texts =>
    {
      FSharpOption<Tuple<ViewModel.Lang, string>> found = ListModule.TryFind(FSharpFunc<Tuple<ViewModel.Lang, string>, bool>.FromConverter(t => t.Item1.Tag == l.Tag), texts);
      return (found != null ? found.Value : texts.Head).Item2;
    }));
  }
}
