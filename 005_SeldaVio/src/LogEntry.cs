/*
 * Holds an immutable log record: a type, an optional device wrapper, its underlying device and a
 * description. GetFriendlyErrorMessage turns exceptions into user-facing text, unwrapping
 * SoapExceptions until it reaches an XML or HTTP error it can describe.
 */
using System;
using System.Net;
using System.Xml;
using Renvetec.UPnP;

namespace SeldaVio
{
	public class LogEntry
	{
		private readonly string _desc;
		private readonly IDevice _device;
		private readonly Renvetec.RenvetecDevice _renvetecDevice;
		private readonly LogEntryType _type;

		/// <summary>
		/// Takes the device from the wrapper, or uses null when no wrapper is given.
		/// </summary>
		public LogEntry(LogEntryType type, Renvetec.RenvetecDevice renvetec, string desc) : this(type, renvetec, renvetec != null ? renvetec.Device : null, desc) { }

		public LogEntry(LogEntryType type, Renvetec.RenvetecDevice renvetec, IDevice device, string desc)
		{
			_type = type;
			_renvetecDevice = renvetec;
			_device = device;
			_desc = desc;
		}

		public LogEntryType LogEntryType { get { return _type; } }

		public Renvetec.RenvetecDevice RenvetecDevice { get { return _renvetecDevice; } }

		public IDevice Device { get { return _device; } }

		public string Description { get { return _desc; } }

		public static string GetFriendlyErrorMessage(Exception ex, string message = "")
		{
			while (true)
			{
				if (ex is XmlException) return "The response from the device was not valid. It may not support the requested "
					+ "action or failed to perform the action. " + message;

				if (ex is WebException)
				{
					var wex = ex as WebException;
					var response = wex.Response as HttpWebResponse;
					// Without an HTTP response only the passed message comes back, which is an
					// empty string by default.
					if (response == null) return message;

					switch (response.StatusCode)
					{
						case HttpStatusCode.NotImplemented:
							return "The requested action is not implemented by the device. It is either not supported or no longer necessary. " + message;
						case HttpStatusCode.InternalServerError:
							return "The requested action could not be processed by the device. It is either not supported or the device had an unexpected error. " + message;
						default:
							return message;
					}
				}

				// Example: a SoapException with message "Fault" wrapping a WebException with
				// status 501 returns the not-implemented sentence followed by "Fault". A
				// SoapException with no inner exception returns its own message.
				if (ex is SoapException)
				{
					message = ex.Message;
					ex = ex.InnerException;
					if (ex == null) return message;
					continue;
				}

				// Any other exception yields its own message, dropping any message gathered from
				// outer SoapExceptions.
				return ex.Message;
			}
		}
	}
}
