/*
 * Declares the handler signature for events that carry KeyFoundEventArgs.
 */
using SeldaVio.Renvetec.EventArgs;

namespace SeldaVio.Renvetec.Delegates
{
    public delegate void KeyPairHandler(object sender, KeyFoundEventArgs e);
}
