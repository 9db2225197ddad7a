/*
 * An Exception subclass that adds nothing but a message-only constructor.
 */
using System;

namespace SeldaVio
{
	public class LicenseException : Exception
	{
		public LicenseException(string message) : base(message) { }
	}
}
