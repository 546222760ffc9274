using System;
using System.Threading;
using Microsoft.FSharp.Core;

namespace EpicPenCommonUtils
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Utils
  {
    /// <summary>
    /// Writes one debug line to standard output.
    /// </summary>
    public static void trace(string line)
    {
      Console.WriteLine(line);
    }

    /// <summary>
    /// Subscribes so that an exception thrown by the handler is logged and the subscription stays.
    /// </summary>
    public static IDisposable robustSubscribe<T>(FSharpFunc<T, Unit> onNext, IObservable<T> source)
    {
      return source.Subscribe(x => invokeLogged(onNext, x));
    }

    /// <summary>
    /// Like robustSubscribe, but the handler runs on the synchronization context of the
    /// subscribing thread when it has one: values raised there are handled at once, values raised
    /// elsewhere are posted to it.
    /// </summary>
    public static IDisposable subscribeOnThread<T>(FSharpFunc<T, Unit> onNext, IObservable<T> source)
    {
      SynchronizationContext context = SynchronizationContext.Current;
      return source.Subscribe(x =>
      {
        if (context == null || SynchronizationContext.Current == context)
          invokeLogged(onNext, x);
        else
          context.Post(_ => invokeLogged(onNext, x), null);
      });
    }

    internal static void invokeLogged<T>(FSharpFunc<T, Unit> onNext, T x)
    {
      try
      {
        onNext.Invoke(x);
      }
      catch (Exception e)
      {
        trace("robustSubscribe: handler failed: " + e);
      }
    }
  }
}
