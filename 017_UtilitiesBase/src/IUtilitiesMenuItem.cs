/*
 * Contract for a menu entry: display text plus an EventHandler to invoke.
 */
using System;

namespace UtilitiesBase
{
    public interface IUtilitiesMenuItem
    {
        string Text { get; }
        EventHandler Action { get; }
    }
}
