// A small stand-in for the SharpSSH library (Tamir.SharpSsh), written from its callers here,
// handing on to SSH.NET: the error of a failed connection or login.
using System;

namespace Tamir.SharpSsh.jsch
{
	public class JSchException : Exception
	{
		public JSchException(string message) : base(message)
		{
		}

		public JSchException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
