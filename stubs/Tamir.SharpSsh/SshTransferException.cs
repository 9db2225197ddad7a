// A small stand-in for the SharpSSH library (Tamir.SharpSsh), written from its callers here,
// handing on to SSH.NET: the error of a failed copy.
using System;

namespace Tamir.SharpSsh
{
	public class SshTransferException : Exception
	{
		public SshTransferException(string message) : base(message)
		{
		}

		public SshTransferException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
