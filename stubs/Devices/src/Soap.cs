// Device stand-in for the test LAN: the SOAP side of every unit. The action table (service ->
// actions with their in/out argument names and handler) drives both the SCPD and the answers;
// a request is read from its envelope and answered with the handler's out arguments or a fault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;

namespace Devices
{
	/// <summary>
	/// One SOAP action: its arguments as the program sends and reads them, and what it does.
	/// </summary>
	public class SoapAction
	{
		public string Name;
		public string[] In;
		public string[] Out;
		public Action<Call> Run;

		public SoapAction(string name, string inputs, string outputs, Action<Call> run)
		{
			Name = name;
			In = Split(inputs);
			Out = Split(outputs);
			Run = run;
		}

		private static string[] Split(string names)
		{
			return (names ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}

	/// <summary>
	/// One invocation: the unit and device it reached, the input arguments and the outputs.
	/// </summary>
	public class Call
	{
		public Unit Unit;
		public Node Node;
		public Dictionary<string, string> In;
		public readonly Dictionary<string, string> Out = new Dictionary<string, string>();

		public string this[string name]
		{
			get { string value; return In.TryGetValue(name, out value) ? value : string.Empty; }
		}
	}

	/// <summary>
	/// A UPnP error the handler answers with (code and description).
	/// </summary>
	public class SoapFault : Exception
	{
		public int Code;

		public SoapFault(int code, string description) : base(description)
		{
			Code = code;
		}
	}

	public static class Soap
	{
		private const string Envelope = "<?xml version=\"1.0\"?>\n<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
		                                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{0}</s:Body></s:Envelope>";

		/// <summary>
		/// Service name (the part of its type between "service:" and ":1") to its actions.
		/// </summary>
		public static readonly Dictionary<string, SoapAction[]> Services =
			DeviceServices.Actions.Concat(SmServices.Actions).ToDictionary(p => p.Key, p => p.Value);

		/// <summary>
		/// Answers a POST to /ctl/{node}/{service}; the status is 500 for a fault.
		/// </summary>
		public static string Answer(Unit unit, string nodeKey, string service, string body, out int status, out string actionName)
		{
			status = 200;
			actionName = "?";
			var node = unit.Node(nodeKey);
			try
			{
				var doc = new XmlDocument { XmlResolver = null };
				doc.LoadXml(body);
				var call = doc.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0]
					.ChildNodes.OfType<XmlElement>().First();
				actionName = call.LocalName;
				SoapAction[] actions;
				SoapAction action = null;
				if (node != null && node.Services.Contains(service) && Services.TryGetValue(service, out actions))
					action = actions.FirstOrDefault(a => a.Name == call.LocalName);
				if (action == null)
					throw new SoapFault(401, "Invalid Action");

				var invocation = new Call
				{
					Unit = unit, Node = node,
					In = call.ChildNodes.OfType<XmlElement>().GroupBy(e => e.LocalName).ToDictionary(g => g.Key, g => g.First().InnerText)
				};
				action.Run(invocation);
				var outputs = string.Concat(action.Out.Select(name =>
				{
					string value;
					invocation.Out.TryGetValue(name, out value);
					return "<" + name + ">" + SecurityElement.Escape(value ?? string.Empty) + "</" + name + ">";
				}));
				return string.Format(Envelope, "<u:" + action.Name + "Response xmlns:u=\"" + Node.ServiceType(service) + "\">" +
				                               outputs + "</u:" + action.Name + "Response>");
			}
			catch (SoapFault fault)
			{
				status = 500;
				return Fault(fault.Code, fault.Message);
			}
			catch (XmlException ex)
			{
				status = 500;
				return Fault(402, "Invalid Args: " + ex.Message);
			}
		}

		private static string Fault(int code, string description)
		{
			return string.Format(Envelope, "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
			                               "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + code +
			                               "</errorCode><errorDescription>" + SecurityElement.Escape(description) +
			                               "</errorDescription></UPnPError></detail></s:Fault>");
		}
	}
}
