/*
 * Keeps one process-wide, lock-guarded list of cleanup callbacks; both RegisterInstance overloads
 * add to it, with an IDisposable added through its Dispose method. DisposeAll runs the callbacks
 * and then empties the list.
 */
using System;
using System.Collections.Generic;

namespace Renvetec.Core
    {
    public static class DisposeManager
    {
        public delegate void DisposeAction();

        private static readonly List<DisposeAction> _disposeInfo;

        static DisposeManager()
        {
            _disposeInfo = new List<DisposeAction>();
        }

        public static void RegisterInstance(IDisposable obj)
        {
            RegisterInstance(obj.Dispose);
        }

        public static void RegisterInstance(DisposeAction info)
        {
            lock (_disposeInfo)
            {
                _disposeInfo.Add(info);
            }
        }

        public static void DisposeAll()
        {
            lock (_disposeInfo)
            {
                // Runs backwards, so the latest registration is disposed first; if a callback
                // throws, the rest are skipped and the list is not cleared.
                for (int i = _disposeInfo.Count - 1; i >= 0; i--)
                {
                    DisposeAction item = _disposeInfo[i];
                    item();
                }
                _disposeInfo.Clear();
            }
        }
    }
}
