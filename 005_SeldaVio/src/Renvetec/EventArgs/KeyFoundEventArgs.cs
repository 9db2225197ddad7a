/*
 * Carries a found PublicKey to event handlers; the key is stored as given, without a null check.
 */
using System;

namespace SeldaVio.Renvetec.EventArgs
{
	public class KeyFoundEventArgs : System.EventArgs
	{
		public KeyFoundEventArgs( PublicKey key )
		{
			_key				= key;
		}

		public PublicKey Key
		{
			get { return _key; }
		}

		//private variables

		private readonly	PublicKey				_key;
	}
}
