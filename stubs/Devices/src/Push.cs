// Device stand-in for the test LAN: a Sarix camera's push receiver, the push-downloader that
// takes a firmware image as a multipart POST to /filepost (on port 8888, or 21967). It logs the
// file's name and size, answers, then restarts the camera as the update would.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Devices
{
	public static class Push
	{
		public static readonly int[] Ports = { 8888, 21967 };

		public static bool Takes(Unit unit, HttpListenerRequest request)
		{
			return unit.Kind == "sarix" && Ports.Contains(request.LocalEndPoint.Port) && request.Url.AbsolutePath == "/filepost";
		}

		/// <summary>
		/// The first part with a file name is the image; its data runs up to the next boundary.
		/// </summary>
		public static string Receive(Unit unit, HttpListenerRequest request, ref int status)
		{
			var boundary = (request.ContentType ?? string.Empty).Split(';').Select(p => p.Trim())
				.Where(p => p.StartsWith("boundary=")).Select(p => p.Substring(9).Trim('"')).FirstOrDefault();
			byte[] body;
			using (var buffer = new MemoryStream())
			{
				request.InputStream.CopyTo(buffer);
				body = buffer.ToArray();
			}
			var text = Encoding.GetEncoding("iso-8859-1").GetString(body);
			var delimiter = "--" + boundary;
			foreach (var part in boundary == null ? new string[0] : text.Split(new[] { delimiter }, StringSplitOptions.None))
			{
				var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				var name = headerEnd < 0 ? null : part.Substring(0, headerEnd).Split('\n')
					.Where(h => h.TrimStart().StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
					.SelectMany(h => h.Split(';')).Select(p => p.Trim())
					.Where(p => p.StartsWith("filename=")).Select(p => p.Substring(9).Trim('"')).FirstOrDefault();
				if (name == null)
					continue;
				// The part ends with the line break before the next delimiter.
				var size = part.Length - headerEnd - 4 - 2;
				Program.Log(unit, "push update: received " + name + " (" + size + " bytes) on port " + request.LocalEndPoint.Port);
				Program.Restart(unit, null);
				return "File received";
			}
			status = 400;
			return "no file in the request";
		}
	}
}
