using System;
using System.Collections.Generic;

namespace Renvetec.UPnP
{
    public partial class SSDP
    {
        /// <summary>
        /// Runs the action on every item; an exception of type TEx from one item is swallowed so the
        /// rest still run. Other exceptions propagate at once.
        /// </summary>
        protected static void TryEach<TItem, TEx>(IEnumerable<TItem> items, Action<TItem> action) where TEx : Exception
        {
            foreach (var item in items)
            {
                try
                {
                    action(item);
                }
                catch (TEx)
                {
                }
            }
        }
    }
}
