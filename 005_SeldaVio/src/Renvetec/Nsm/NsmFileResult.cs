using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvetec.Core;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec.Nsm
{
	/// <summary>	
	/// Represents a file entry that is returned in NsmFileRequest response results.
	/// </summary>
	public class NsmFileResult : IXmlSerializable
	{
		public string SourceId { get; set; }
		public string Type { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public string EventType { get; set; }
		public string Priority { get; set; }
		public string Locked { get; set; }
		public string Location { get; set; }
		
		public string StartTimeString
		{
			// Written as Unix epoch milliseconds and parsed back through UnixTimestampToDateTime, so a
			// non-numeric string becomes 1970-01-01 rather than throwing.
			get { return StartTime.ToEpoch().ToString(); }
			set { StartTime = UnixTimestampToDateTime(value); }
		}

		public string EndTimeString
		{
			get { return EndTime.ToEpoch().ToString(); }
			set { EndTime = UnixTimestampToDateTime(value); }
		}
		
		private string _nsd;
		public string NSD
		{
			get
			{
				if (_nsd == null)
				{
					var re = new Regex(@"http://([\d\.]*):\d+/.*");
					// Location must not be null here, or Regex.Match throws.
					_nsd = re.Match(Location).Groups[1].Value;
				}
				return _nsd;
			}
			private set { _nsd = value; }
		}

		private string _udn;
		public string Udn
		{
			get
			{
				if (_udn == null)
				{
					// Keeps everything before the last slash of SourceId, e.g. "uuid:abc/1" gives
					// "uuid:abc"; with no slash the match fails and the result is an empty string.
					var re = new Regex(@"(.+)/.+");
					_udn = string.Intern(re.Match(SourceId).Groups[1].Value);
				}
				return _udn;
			}
		}
		
		/// <summary>
		/// Lazy query: each StreamParameters is converted only when the sequence is enumerated, and
		/// null conversions are dropped.
		/// </summary>
		public static IEnumerable<NsmFileResult> FromNvrQuery(IDevice device, NvrQueryResults results)
		{
			// Process the NvrQueryResults and naively turn one result into a 
			// NsmFileResult.
			return
				from StreamParameters sp in results
				select FromStreamParameters(device, sp) into file
				where file != null
				select file;
		}

		public static NsmFileResult FromStreamParameters(IDevice device, StreamParameters stream)
		{
			// Type and NSD-derived Location stay unset or empty here, so WriteXml emits empty
			// elements for them.
			return new NsmFileResult
			       	{
			       		SourceId = stream.StreamSession.SourceUri,
			       		NSD = device.Root.UrlBase.Host,
										StartTime = stream.StreamSession.StartDate,
										EndTime = stream.StreamSession.EndDate,
										EventType = stream.EventType,
										// These could be empty, but have to at least have an entry.
										// Even when a call is made to the NSM Query Action, these won't be populated.
										// Only when a call is made to the NSM Obtain Action do we get this data.
										Locked = string.Empty,
										Location = string.Empty,
										Priority = string.Empty,
			       	};
		}

		public static NsmFileResult Load(XmlTextReader reader)
		{
			var nsmFileResult = new NsmFileResult();
			nsmFileResult.ReadXml(reader);
			return nsmFileResult;
		}
		
		/// <summary>
		/// Converts the UnixTimestamp to a DateTime object.
		/// </summary>
		private static DateTime UnixTimestampToDateTime(string unixTimeStamp)
		{
			// Empty, null or non-numeric input falls back to the epoch start so one bad field does
			// not abort reading a whole entry.
			long timestamp;
			if (long.TryParse(unixTimeStamp, out timestamp))
			{
				return timestamp.FromEpoch();
			}

			return new DateTime(1970, 1, 1, 0, 0, 0);
		}

		// Interface Implementation
		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// The reader must be positioned on the "content" element before the call.
			ArgHelper.AssertThat(reader.LocalName == "content");

			// Each field case uses continue to advance with reader.Read(); the loop stops only on
			// the closing or empty "content" element or at end of input.
			do
			{
				switch (reader.LocalName)
				{
					case "sourceId":
						SourceId = string.Intern(reader.ReadString());
						continue;

					case "type":
						Type = string.Intern(reader.ReadString());
						continue;

					case "startTime":
						StartTime = UnixTimestampToDateTime(reader.ReadString());
						continue;

					case "endTime":
						EndTime = UnixTimestampToDateTime(reader.ReadString());
						continue;

					case "eventType":
						EventType = string.Intern(reader.ReadString());
						continue;

					case "priority":
						Priority = string.Intern(reader.ReadString());
						continue;

					case "locked":
						Locked = string.Intern(reader.ReadString());
						continue;

					case "location":
						Location = string.Intern(reader.ReadString());
						continue;

					case "content":
						// The opening "content" tag keeps the loop going; its end tag or a
						// self-closing element ends it.
						if (!reader.IsEmptyElement && reader.IsStartElement())
							continue;
						break;

					default:
						continue;
				}
				break;
			} while (reader.Read());
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("content");
			writer.WriteElementString("sourceId", SourceId);
			writer.WriteElementString("type", Type);
			writer.WriteElementString("startTime", StartTime.ToEpoch().ToString());
			writer.WriteElementString("endTime", EndTime.ToEpoch().ToString());
			writer.WriteElementString("eventType", EventType);
			writer.WriteElementString("priority", Priority);
			writer.WriteElementString("locked", Locked);
			writer.WriteElementString("location", Location);
			writer.WriteEndElement();
		}
	}
}
