/*
 * Carries the login name, password, endpoint and retry flag for a failed login. Every property has
 * a public setter, so a handler can overwrite any of them after construction.
 */
using System;
using System.Net;

namespace SeldaVio.EventArgs {
  public class InvalidLoginArgs : System.EventArgs {
    private string _loginName;
    private string _password;
    private IPEndPoint _ipEndPoint;
    private bool _retry;

    /// <summary>
    /// Assigns through the property setters rather than the fields directly.
    /// </summary>
    public InvalidLoginArgs(string loginName, string password, IPEndPoint ep, bool retry) {
      LoginName = loginName;
      Password = password;
      IPEndPoint = ep;
      Retry = retry;
    }

    public string LoginName {
      get { return _loginName; }
      set { _loginName = value; }
    }

    public string Password {
      get { return _password; }
      set { _password = value; }
    }

    public IPEndPoint IPEndPoint {
      get { return _ipEndPoint; }
      set { _ipEndPoint = value; }
    }

    public bool Retry {
      get { return _retry; }
      set { _retry = value; }
    }
  }
}
