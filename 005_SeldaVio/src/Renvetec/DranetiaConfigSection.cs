/*
 * Holds a set of int, string and flag settings plus nested SSDP and thread pool settings, and
 * converts them to and from a configuration element. ReadXml matches each child by name and stores
 * it in a field, passing ssdp and threadPool to the nested classes' own readers. GetXml writes
 * everything back and leaves out ints still at NotSet. Int text goes through ToInt, and flags are
 * stored as "1" or "0".
 */
using System;
using System.Collections;
using System.Xml;
using Renvetec.Core;
using static Renvetec.Core.Xml;

namespace SeldaVio.Renvetec
{
	/// <summary>	
	/// Represents a custom section found in an ONVIF Server Host
	/// application's app.config file.
	/// </summary>
	public class DranetiaConfigSection
	{
		/// <summary>
		/// Marks an int that was never set or was read from an empty element, so GetXml can leave
		/// it out instead of writing -2147483648.
		/// </summary>
		public const int NotSet = Int32.MinValue;

		/// <summary>
		/// Unlike the other flags this starts true, so a document without allowSystemUpdate leaves
		/// it true.
		/// </summary>
		private bool _allowSystemUpdate = true;
		private int _dstChangeTime = NotSet;
		private int _dstOffset = NotSet;
		private bool _isDefault;
		private bool _isSynced;
		private int _gmtOffset = NotSet;
		private string _ntpAddress = null;
		private int _renewInterval = NotSet;
		private int _renewIntervalLatency = NotSet;
		private int _startupInterval = NotSet;
		private SSDPSetting _ssdp;
		private ThreadPoolSetting _threadPool;

		public DranetiaConfigSection()
		{
			_threadPool = new ThreadPoolSetting();
			_ssdp = new SSDPSetting();
		}

		public void ReadXml(string xml)
		{
			if (string.IsNullOrEmpty(xml)) return;

			using (var reader = new XmlStringReader(xml))
				ReadXml(reader);
		}

		public void ReadXml(XmlTextReader reader)
		{
			while (string.IsNullOrEmpty(reader.LocalName))
				if (!reader.Read())
					break;

			ReadXml(reader, reader.LocalName);
		}

		public void ReadXml(XmlTextReader reader, string rootElement)
		{
			ArgHelper.AssertNotNull(reader, "reader");
			ArgHelper.AssertEquals(reader.LocalName, rootElement, "reader.LocalName");

			// Children are matched by name in any order and unlisted names are skipped. A setting
			// missing from the document keeps its current value. The loop ends at the first node
			// named like the root, normally its end tag.
			while (reader.Read())
			{
				if (reader.LocalName == rootElement) return;

				switch (reader.LocalName)
				{
					case "renewInterval":
						// The latency attribute must be read first because ReadString moves the
						// reader off the start tag; <renewInterval latency="5">30</renewInterval>
						// gives latency 5 and interval 30.
						_renewIntervalLatency = ToInt(reader.GetAttribute("latency"));
						_renewInterval = ToInt(reader.ReadString());
						break;

					case "startupInterval":
						_startupInterval = ToInt(reader.ReadString());
						break;

					case "ssdp":
						_ssdp.ReadXml(reader);
						break;

					case "threadPool":
						_threadPool.ReadXml(reader);
						break;

					case "ntpAddress":
						_ntpAddress = reader.ReadString();
						break;

					case "isDefault":
						// Only the exact text "1" counts as true; "true", "0" or an empty element
						// all give false.
						_isDefault = (reader.ReadString() == "1");
						break;

					case "allowSystemUpdate":
						_allowSystemUpdate = (reader.ReadString() == "1");
						break;

					case "isSynced":
						_isSynced = (reader.ReadString() == "1");
						break;

					case "dstChangeTime":
						_dstChangeTime = ToInt(reader.ReadString());
						break;

					case "dstOffset":
						_dstOffset = ToInt(reader.ReadString());
						break;

					case "gmtOffset":
						_gmtOffset = ToInt(reader.ReadString());
						break;
				}
			}
		}

		/// <summary>
		/// Empty or missing text maps to NotSet; any other text goes to Int32.Parse, so "abc" or a
		/// number beyond int range throws.
		/// </summary>
		protected static int ToInt(string value)
		{
			if (string.IsNullOrEmpty(value))
				return NotSet;
			return Int32.Parse(value);
		}

		public string GetXml(Formatting format)
		{
			using (var writer = new XmlStringWriter())
			{
				writer.Formatting = format;
				GetXml(writer);
				return writer.ToString();
			}
		}

		public void GetXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("configuration");
			writer.WriteAttributeString("section", "Dranetia");

			// renewInterval is written even when both parts are NotSet, giving an empty element
			// that ToInt reads back as NotSet; the number goes in unescaped through WriteRaw.
			writer.WriteStartElement("renewInterval");
			if (_renewIntervalLatency != NotSet) writer.WriteAttributeString("latency", _renewIntervalLatency.ToString());
			if (_renewInterval != NotSet) writer.WriteRaw(_renewInterval.ToString());
			writer.WriteEndElement();

			if (_startupInterval != NotSet) writer.WriteElementString("startupInterval", _startupInterval.ToString());
			
			_ssdp.GetXml(writer);
			_threadPool.GetXml(writer);
			
			// ntpAddress and the three flags are always written, with flags as "1" or "0" to match
			// the reader's "1" test.
			writer.WriteElementString("ntpAddress", _ntpAddress);
			writer.WriteElementString("isDefault", (_isDefault) ? "1" : "0");
			writer.WriteElementString("allowSystemUpdate", (_allowSystemUpdate) ? "1" : "0");
			if (_dstChangeTime != NotSet) writer.WriteElementString("dstChangeTime", _dstChangeTime.ToString());
			if (_dstOffset != NotSet) writer.WriteElementString("dstOffset", _dstOffset.ToString());
			if (_gmtOffset != NotSet) writer.WriteElementString("gmtOffset", _gmtOffset.ToString());
			writer.WriteElementString("isSynced", (_isSynced) ? "1" : "0");

			writer.WriteEndElement();
		}

		public int RenewInterval
		{
			get { return _renewInterval; }
			set { _renewInterval = value; }
		}

		public int RenewIntervalLatency
		{
			get { return _renewIntervalLatency; }
			set { _renewIntervalLatency = value; }
		}

		public int StartupInterval
		{
			get { return _startupInterval; }
			set { _startupInterval = value; }
		}

		public SSDPSetting Ssdp
		{
			get { return _ssdp; }
			set { _ssdp = value; }
		}

		public ThreadPoolSetting ThreadPool
		{
			get { return _threadPool; }
			set { _threadPool = value; }
		}

		public String NtpAddress
		{
			get { return _ntpAddress; }
			set { _ntpAddress = value; }
		}

		public Boolean IsDefault
		{
			get { return _isDefault; }
			set { _isDefault = value; }
		}

		public Boolean AllowSystemUpdate
		{
			get { return _allowSystemUpdate; }
			set { _allowSystemUpdate = value; }
		}

		public Boolean IsSynced
		{
			get { return _isSynced; }
			set { _isSynced = value; }
		}

		public int DstChangeTime
		{
			get { return _dstChangeTime; }
			set { _dstChangeTime = value; }
		}

		public int DstOffset
		{
			get { return _dstOffset; }
			set { _dstOffset = value; }
		}

		public int GmtOffset
		{
			get { return _gmtOffset; }
			set { _gmtOffset = value; }
		}


		#region Nested type: SSDPSetting

		/// <summary>
		/// Holds the SSDP ttl attribute and a list of PortInfo entries, each a port number with in,
		/// out and search flags, and maps them to an ssdp element with port children.
		/// </summary>
		public sealed class SSDPSetting
		{
			private readonly ArrayList _ports = new ArrayList();
			private int _ttl = 1;

			internal SSDPSetting()
			{
				_ttl = 1;
			}

			public void ReadXml(XmlTextReader reader)
			{
				ArgHelper.AssertNotNull(reader, "reader");
				ArgHelper.AssertEquals(reader.LocalName, "ssdp", "reader.LocalName");
				
				var attr = reader.GetAttribute("ttl");
				// A missing or empty ttl keeps the current value; non-numeric text throws from
				// Int32.Parse.
				if (!string.IsNullOrEmpty(attr)) 
					_ttl = Int32.Parse(attr);
				// <ssdp ttl="1" /> (no ports) has no end tag to stop at.
				if (reader.IsEmptyElement)
					return;

				// Stops at the first node named ssdp, the closing tag; anything other than port is
				// ignored.
				while (reader.Read())
				{
					switch (reader.LocalName)
					{
						case "port":
							ReadPortInfo(reader);
							break;

						case "ssdp":
							return;
					}
				}
			}

			// <port in="0" out="1" search="1">1900</port>
			// <port in="1" out="1" search="1">1901</port>
			// <port in="1" out="0" search="0">1902</port>
			private void ReadPortInfo(XmlReader reader)
			{
				// Attributes must be read before ReadString moves off the start tag. A port with
				// no text is dropped, and a flag is true only when its attribute is exactly "1",
				// so the second sample gives port 1901 with all flags true.
				var attrib1 = reader.GetAttribute("in");
				var attrib2 = reader.GetAttribute("out");
				var attrib3 = reader.GetAttribute("search");
				var value = reader.ReadString();

				if (string.IsNullOrEmpty(value))
					return;

				var info = new PortInfo();
				info.Port = ToInt(value);
				info.In = (attrib1 == "1");
				info.Out = (attrib2 == "1");
				info.Search = (attrib3 == "1");
				// Entries read from XML are added directly, so repeated port numbers are kept and
				// a second ReadXml appends to the list; only AddPort filters by port number.
				_ports.Add(info);
			}

			public string GetXml()
			{
				using (var writer = new XmlStringWriter())
				{
					GetXml(writer);
					return writer.ToString();
				}
			}

			public void GetXml(XmlTextWriter writer)
			{
				writer.WriteStartElement("ssdp");
				writer.WriteAttributeString("ttl", _ttl.ToString());
				foreach (PortInfo pi in _ports)
				{
					writer.WriteStartElement("port");
					writer.WriteAttributeString("in", pi.In ? "1" : "0");
					writer.WriteAttributeString("out", pi.Out ? "1" : "0");
					writer.WriteAttributeString("search", pi.Search ? "1" : "0");
					writer.WriteRaw(pi.Port.ToString());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			public void AddPort(PortInfo info)
			{
				// A PortInfo whose Port is already present is ignored rather than replacing the
				// stored entry, so its flags cannot be changed this way.
				if (!HasPort(info.Port))
					_ports.Add(info);
			}

			public void RemovePort(int port)
			{
				// GetPortInfo returns a default PortInfo (Port 0, flags false) when nothing
				// matches, so the Port comparison separates a real match for any port but 0.
				// ArrayList.Remove then drops the first entry equal by value.
				var info = GetPortInfo(port);
				if (info.Port == port)
					_ports.Remove(info);
			}

			public PortInfo GetPortInfo(int port)
			{
				foreach (PortInfo pi in _ports)
				{
					if (pi.Port == port)
						return pi;
				}

				return new PortInfo();
			}

			public bool HasPort(int port)
			{
				foreach (PortInfo pi in _ports)
				{
					if (pi.Port == port)
						return true;
				}

				return false;
			}

			public PortInfo[] Ports
			{
				// Builds a new array of struct copies, so editing its entries leaves the stored
				// ports unchanged.
				get { return (PortInfo[])_ports.ToArray(typeof(PortInfo)); }
			}

			public int PortCount
			{
				get { return _ports.Count; }
			}

			public int Ttl
			{
				get { return _ttl; }
				set { _ttl = value; }
			}

			public struct PortInfo
			{
				public bool In;
				public bool Out;
				public int Port;
				public bool Search;
			};
		}

		#endregion

		#region Nested type: ThreadPoolSetting

		/// <summary>
		/// Holds thread pool limits under a threadPool element. The constructor replaces the NotSet
		/// initial values with 1 minimum thread, 60 maximum, 1 job per thread and an idle timeout
		/// of 5000.
		/// </summary>
		public sealed class ThreadPoolSetting
		{
			private int _idleTimeout = Int32.MinValue;
			private int _jobsPerThread = Int32.MinValue;
			private int _maxThreads = Int32.MinValue;
			private int _minThreads = Int32.MinValue;

			internal ThreadPoolSetting()
			{
				_minThreads = 1;
				_maxThreads = 60;
				_jobsPerThread = 1;
				_idleTimeout = 5000;
			}

			public void ReadXml(XmlTextReader reader)
			{
				ArgHelper.AssertNotNull(reader, "reader");
				ArgHelper.AssertEquals(reader.LocalName, "threadPool", "reader.LocalName");

				// Children may come in any order; an empty child sets that limit to NotSet, which
				// GetXml then leaves out. Reading stops at the first node named threadPool.
				while (reader.Read())
				{
					switch (reader.LocalName)
					{
						case "minThreads":
							_minThreads = ToInt(reader.ReadString());
							break;

						case "maxThreads":
							_maxThreads = ToInt(reader.ReadString());
							break;

						case "jobsPerThread":
							_jobsPerThread = ToInt(reader.ReadString());
							break;

						case "threadIdleTimeout":
							_idleTimeout = ToInt(reader.ReadString());
							break;

						case "threadPool":
							return;
					}
				}
			}

			public string GetXml()
			{
				using (var writer = new XmlStringWriter())
				{
					GetXml(writer);
					return writer.ToString();
				}
			}

			public void GetXml(XmlTextWriter writer)
			{
				writer.WriteStartElement("threadPool");
				if (_minThreads != NotSet) writer.WriteElementString("minThreads", _minThreads.ToString());
				if (_maxThreads != NotSet) writer.WriteElementString("maxThreads", _maxThreads.ToString());
				if (_idleTimeout != NotSet) writer.WriteElementString("threadIdleTimeout", _idleTimeout.ToString());
				if (_jobsPerThread != NotSet) writer.WriteElementString("jobsPerThread", _jobsPerThread.ToString());
				writer.WriteEndElement();
			}

			public int MinThreads
			{
				get { return _minThreads; }
				set { _minThreads = value; }
			}

			public int MaxThreads
			{
				get { return _maxThreads; }
				set { _maxThreads = value; }
			}

			public int JobsPerThread
			{
				get { return _jobsPerThread; }
				set { _jobsPerThread = value; }
			}

			public int IdleTimeout
			{
				get { return _idleTimeout; }
				set { _idleTimeout = value; }
			}
		}

		#endregion
	}
}
