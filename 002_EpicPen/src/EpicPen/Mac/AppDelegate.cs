using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using AppKit;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace EpicPen.Mac
{
    public partial class AppDelegate
    {
        public AppDelegate(string[] args)
        {
            this.args = args;
            statusBarItemClick = new Subject<Unit>();
            globalKeyListener = new Subject<Tuple<bool, NSKey[], FSharpOption<NSKey>>>();
            createHotkey = FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Unit, Unit>, IObservable<bool>, IObservable<bool>>, FSharpFunc<BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>>, Unit>>.FromConverter(
                handlers => FSharpFunc<BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>>, Unit>.FromConverter(binding => hotKey(handlers, binding)));
        }

        /// <summary>
        /// Registers a hotkey: binding holds (key, modifiers, on). Its down handler runs when the
        /// key goes down with exactly those modifiers held, its up handler when the key goes up, and
        /// only while the binding is on and both flags are true.
        /// </summary>
        internal Unit hotKey(Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Unit, Unit>, IObservable<bool>, IObservable<bool>> handlers, BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>> binding)
        {
            var (upHandler, downHandler, flag1, flag2) = handlers;
            var record = new HotKeyManagerHotKey(
                new FSharpRef<Tuple<NSKey, FSharpList<NSKey>, bool>>(binding.Value),
                new FSharpRef<NSKey>(binding.Value.Item1),
                new FSharpRef<NSKey[]>(ArrayModule.OfList(binding.Value.Item2)),
                new FSharpRef<bool>(false),
                upHandler,
                downHandler);
            var flags = flag1.CombineLatest(flag2, (a, b) => a && b).StartWith(false);
            binding.CombineLatest(flags, Tuple.Create).Subscribe(state =>
            {
                record.hotKey.contents = state.Item1;
                record.keys.contents = state.Item1.Item1;
                record.keysArray.contents = ArrayModule.OfList(state.Item1.Item2);
                record.enabled.contents = state.Item1.Item3 && state.Item2;
            });
            globalKeyListener.Subscribe(key =>
            {
                var (isDown, modifiers, pressed) = key;
                if (record.enabled.contents && pressed != null && pressed.Value == record.keys.contents
                    && modifiers.OrderBy(k => k).SequenceEqual(record.keysArray.contents.OrderBy(k => k)))
                    (isDown ? record.downHandler : record.upHandler).Invoke(null);
            });
            return null;
        }
    }
}
