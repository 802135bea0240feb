// Stand-in for R3's Unity extension (R3.Unity): AddTo(component) disposes when the component is destroyed. The
// engine stand-in sets R3's default frame provider (EngineLoop), so Observable.EveryUpdate ticks once a frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace R3
{
    public static class UnityDisposableExtensions
    {
        public static T AddTo<T>(this T disposable, Component component) where T : IDisposable
        {
            if (component == null)
            {
                disposable.Dispose();
                return disposable;
            }
            (component._onDestroy ??= new List<IDisposable>()).Add(disposable);
            return disposable;
        }
    }
}
