using System.Collections.Generic;
using System.Linq;

namespace SeldaVio
{
	/// <summary>
	/// A user and the passwords to try for it, in order. The program's settings hand these to
	/// SSH.AddLogins; no password is built in.
	/// </summary>
	public class SshLogin
	{
		public SshLogin(string user, IEnumerable<string> passwords)
		{
			User = user;
			Passwords = passwords == null ? new string[0] : passwords.Where(p => p != null).Distinct().ToArray();
		}

		internal string User { get; private set; }

		internal string[] Passwords { get; private set; }
	}
}
