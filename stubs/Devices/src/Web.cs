// Device stand-in for the test LAN: the HTTP side of one unit on its own address (port 80, plus
// 10000 for NSM/NSD REST, 60001 for the SM's description, 8888 and 21967 for a Sarix camera's
// push receiver). Description and SCPD XML, SOAP control, GENA SUBSCRIBE, NSM REST, and on
// cameras the web calls the program makes (login, focus, bug report, push update).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Devices
{
	public class Web
	{
		private readonly Unit _unit;
		private readonly HttpListener _listener = new HttpListener();
		private readonly ConcurrentDictionary<string, bool> _sessions = new ConcurrentDictionary<string, bool>();

		public Web(Unit unit)
		{
			_unit = unit;
			foreach (var port in unit.HttpPorts)
				_listener.Prefixes.Add("http://" + unit.Address + ":" + port + "/");
			_listener.Start();
			new Thread(Serve) { IsBackground = true, Name = "http " + unit.Address }.Start();
		}

		public void Stop()
		{
			_listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ =>
				{
					try
					{
						Handle(context);
					}
					catch (Exception ex)
					{
						Program.Log(_unit, context.Request.HttpMethod + " " + context.Request.RawUrl + " failed: " + ex.Message);
						try { context.Response.Abort(); } catch (Exception) { }
					}
				});
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			var method = request.HttpMethod;
			var path = request.Url.AbsolutePath;
			var push = Push.Takes(_unit, request);
			var body = string.Empty;
			if (!push)
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
					body = reader.ReadToEnd();

			var status = 200;
			var note = string.Empty;
			string text = null;
			byte[] data = null;
			var type = "text/xml; charset=\"utf-8\"";
			var parts = path.Trim('/').Split('/');

			if (!_unit.Online)
				status = 503;
			else if (push && method == "POST")
			{
				type = "text/plain";
				text = Push.Receive(_unit, request, ref status);
			}
			else if ((method == "GET" || method == "HEAD") && (path == "/description.xml" || (path == "/SystemManagerDevice.xml" && _unit.Kind == "sm")))
				text = _unit.Description();
			else if (method == "GET" && parts.Length == 2 && parts[0] == "scpd" && _unit.Root.All().Any(n => n.Services.Contains(Path.GetFileNameWithoutExtension(parts[1]))))
				text = Unit.Scpd(Path.GetFileNameWithoutExtension(parts[1]));
			else if (method == "POST" && parts.Length == 3 && parts[0] == "ctl")
				text = Soap.Answer(_unit, parts[1], parts[2], body, out status, out note);
			else if (method == "SUBSCRIBE" && parts[0] == "evt")
			{
				// Any SUBSCRIBE gets the SID it sent or a new uuid, with a fixed 1800-second
				// timeout, and no event is ever sent to its callback; UNSUBSCRIBE likewise answers
				// 200 for any SID. A UPnP device instead sends an initial event message after a
				// subscription and refuses a renewal or cancel with an unknown SID with 412
				// Precondition Failed.
				response.AddHeader("SID", request.Headers["SID"] ?? "uuid:" + Guid.NewGuid());
				response.AddHeader("TIMEOUT", "Second-1800");
			}
			else if (method == "UNSUBSCRIBE" && parts[0] == "evt")
			{
			}
			else if (_unit.HasRest && (parts[0] == "devices" || parts[0] == "contents"))
			{
				type = "application/xml";
				text = Rest.Answer(_unit, request, body, ref status);
			}
			else if (_unit.IsCamera && path != "/")
				text = Camera(request, response, path, body, ref status, ref type, ref data);
			else if (method == "GET" && path == "/")
			{
				type = "text/html";
				text = "<html><body><h1>" + _unit.Name + "</h1><p>" + _unit.Model + " " + _unit.Version + " (test LAN stand-in)</p></body></html>";
			}
			else
				status = 404;

			Program.Log(_unit, method + " " + request.RawUrl + (note.Length > 0 ? " " + note : string.Empty) + " -> " + status);
			data = data ?? Encoding.UTF8.GetBytes(text ?? string.Empty);
			response.StatusCode = status;
			response.ContentType = type;
			response.ContentLength64 = data.Length;
			if (method != "HEAD")
				response.OutputStream.Write(data, 0, data.Length);
			response.Close();
		}

		/// <summary>
		/// The camera's web interface: a form login that sets a session cookie, then the calls
		/// that take that cookie (or Basic credentials with the stand-in password).
		/// </summary>
		private string Camera(HttpListenerRequest request, HttpListenerResponse response, string path, string body, ref int status, ref string type, ref byte[] data)
		{
			type = "text/plain";
			if (path == "/login" && request.HttpMethod == "POST")
			{
				var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
					.ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
				string password;
				if (!form.TryGetValue("password", out password) || !PasswordOk(password))
				{
					status = 403;
					return "login refused";
				}
				var session = Guid.NewGuid().ToString("N");
				_sessions[session] = true;
				response.AddHeader("Set-Cookie", "session=" + session + "; Path=/");
				return "logged in";
			}
			if (!Authorized(request))
			{
				status = 401;
				response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
				return "authorization required";
			}
			switch (path)
			{
				case "/setup/imaging/focus/gfocus":
				case "/cgi-bin/set":
					Program.Log(_unit, "auto focus started");
					return "focus started";
				case "/setup/system/general/bug_report":
				case "/cgi-bin/systemlog.cgi":
					type = "application/octet-stream";
					response.AddHeader("Content-Disposition", "attachment; filename=\"bug_report_" + _unit.Address + ".txt.gz\"");
					using (var buffer = new MemoryStream())
					{
						using (var zip = new GZipStream(buffer, CompressionMode.Compress))
						{
							var report = Encoding.UTF8.GetBytes(_unit.Name + " " + _unit.Model + " " + _unit.Version + "\n" + DateTime.UtcNow.ToString("u") +
							                                    " bug report of the test LAN stand-in\n");
							zip.Write(report, 0, report.Length);
						}
						data = buffer.ToArray();
					}
					return null;
			}
			status = 404;
			return "not found";
		}

		private bool PasswordOk(string password)
		{
			return string.IsNullOrEmpty(_unit.Site.Password) || password == _unit.Site.Password;
		}

		private bool Authorized(HttpListenerRequest request)
		{
			var cookies = (request.Headers["Cookie"] ?? string.Empty).Split(';').Select(c => c.Trim());
			if (cookies.Any(c => c.StartsWith("session=") && _sessions.ContainsKey(c.Substring(8))))
				return true;
			var authorization = request.Headers["Authorization"] ?? string.Empty;
			if (!authorization.StartsWith("Basic "))
				return false;
			var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
			return PasswordOk(pair.Substring(pair.IndexOf(':') + 1));
		}
	}
}
