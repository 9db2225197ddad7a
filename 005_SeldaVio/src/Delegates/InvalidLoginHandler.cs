/*
 * Declares the handler signature for events that carry InvalidLoginArgs.
 */
using SeldaVio.EventArgs;

namespace SeldaVio.Delegates
{
    public delegate void InvalidLoginHandler(object sender, InvalidLoginArgs e);
}
