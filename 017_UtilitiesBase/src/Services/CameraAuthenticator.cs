using System;
using System.Net;
using System.Text;
using Renvetec.Core;
using Renvetec.Net;
using SeldaVio.Auth;

namespace UtilitiesBase
{
	/// <summary>
	/// Logs in to a camera's web interface: posts the user name and password as a form to
	/// /login, with the same pair as HTTP Basic credentials, and keeps the session cookies the
	/// camera sets. The token's Token is that CookieCollection.
	/// </summary>
	public class CameraAuthenticator : IAuthenticator
	{
		private readonly IPAddress _address;

		public CameraAuthenticator(IPAddress address)
		{
			ArgHelper.AssertNotNull(address, "address");
			_address = address;
		}

		/// <summary>
		/// Null when the login fails.
		/// </summary>
		public IAuthenticationToken Authenticate(string username, string password)
		{
			string errorDescription;
			return Authenticate(username, password, out errorDescription);
		}

		/// <summary>
		/// Null, with the reason in errorDescription, when the camera does not answer, refuses the
		/// login or sets no cookie.
		/// </summary>
		public IAuthenticationToken Authenticate(string username, string password, out string errorDescription)
		{
			var uri = new UriBuilder("http", _address.ToString()) { Path = "/login" }.Uri;
			var form = "username=" + Uri.EscapeDataString(username ?? "") + "&password=" + Uri.EscapeDataString(password ?? "");
			var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes((username ?? "") + ":" + (password ?? "")));

			HttpWebRequest request;
			using (var response = Http.PostResponse(uri, out request, form, null, null, r =>
				{
					// A login page answers with a redirect that carries the cookies; it is not
					// followed.
					r.AllowAutoRedirect = false;
					r.Headers[HttpRequestHeader.Authorization] = "Basic " + basic;
				}))
			{
				if (response == null)
				{
					errorDescription = "The camera did not accept the login.";
					return null;
				}

				if (response.Cookies.Count == 0)
				{
					errorDescription = "The camera answered the login without a session cookie.";
					return null;
				}

				errorDescription = null;
				return new CameraToken(username, response.Cookies);
			}
		}

		public void InvalidateToken(IAuthenticationToken token)
		{
			ArgHelper.AssertNotNull(token, "token");
			token.Invalidate();
		}

		private sealed class CameraToken : IAuthenticationToken
		{
			private CookieCollection _cookies;

			public CameraToken(string username, CookieCollection cookies)
			{
				Username = username;
				_cookies = cookies;
			}

			public string Username { get; private set; }

			public object Token
			{
				get { return _cookies; }
			}

			/// <summary>
			/// The cookies are marked expired and dropped, so Token is then an empty collection.
			/// </summary>
			public void Invalidate()
			{
				foreach (Cookie cookie in _cookies)
					cookie.Expired = true;
				_cookies = new CookieCollection();
			}
		}
	}
}
