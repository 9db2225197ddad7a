/*
 * Parses XML returned by IScsI UPnP actions into plain objects, and writes stream queries back out
 * as XML. StreamParameters reads a document element by element. It hands the streamSession,
 * compatibility and videoQuality sections to the ReadXml method of the matching child object. Each
 * child reads on from the same reader and returns at its section's closing tag, so the parent
 * continues after that section. StreamQuery reads and writes its own fields as a flat fragment.
 * SysCfgResults gathers name/value items from GetSystemConfig responses into one table through its
 * PagedResults base.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;
using Renvetec.Core;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{

    /// <summary>
    /// Represents the parameters of a stream as returned by the IScsI's GetStreamParameters action.
    /// </summary>
    public class StreamParameters
    {
        /// <summary>
        /// Starts with empty text, zero and fresh child objects, so a document that omits a section
        /// still leaves non-null children holding default values.
        /// </summary>
        public StreamParameters()
        {
            EventType = string.Empty;
            PreAlarmDurationInManualRecord = 0;

            StreamSession = new StreamSession();
            Compatibility = new Compatibility();
            VideoQuality = new VideoQuality();
        }

        /// <summary>
        /// Reads forward node by node and matches element names without their prefix; unknown
        /// elements are skipped. Read comes first in the loop, so the node the reader is on when
        /// this is called is never examined. Reading stops at the closing or self-closing
        /// streamParameters tag, or at end of input. A value that fails to parse leaves the
        /// property as it was.
        /// </summary>
        public virtual void ReadXml(XmlTextReader reader)
        {
            while(reader.Read())
            {
                switch(reader.LocalName)
                {
                    case "eventType" :
                        EventType = reader.ReadString();
                        break;
                    case "preAlarmDurationInManualRecord" :
                        // An unparsable number leaves PreAlarmDurationInManualRecord unchanged,
                        // which is 0 for a new object.
                        int valueInt = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueInt))
                            PreAlarmDurationInManualRecord = valueInt;
                        break;
                    case "streamSession":
                        // The child is entered on the streamSession start tag and reads through
                        // its matching end tag, so this loop resumes after the section.
                        StreamSession.ReadXml(reader);
                        break;
                    case "compatibility":
                    // Both spellings are accepted and read the same way.
                    case "compatability":
                        Compatibility.ReadXml(reader);
                        break;
                    case "videoQuality":
                        VideoQuality.ReadXml(reader);
                        break;
                    case "streamParameters":
                        // Only the closing or self-closing root tag ends the read; the opening tag
                        // falls through and reading continues.
                        if ((reader.NodeType == XmlNodeType.EndElement) || (reader.IsEmptyElement))
                            return;
                        break;
                }
            }
        }

        /// <summary>
        /// Wraps the string in a reader and fills a new object in one pass; the reader is disposed
        /// as the method returns.
        /// </summary>
        public static StreamParameters CreateFromString(string parameters)
        {
            using (global::Renvetec.Core.Xml.XmlStringReader reader = new global::Renvetec.Core.Xml.XmlStringReader(parameters))
            {
                StreamParameters sp = new StreamParameters();
                sp.ReadXml(reader);
                return sp;
            }
        }

        public string EventType { get; set; }
        public int PreAlarmDurationInManualRecord { get; set; }

        /// <summary>
        /// Setters are private, so the instances made in the constructor are the ones ReadXml
        /// fills: callers can change their fields but cannot replace them.
        /// </summary>
        public StreamSession StreamSession { get; private set; }
        public Compatibility Compatibility { get; private set; }
        public VideoQuality VideoQuality { get; private set; }
    }

    /// <summary>
    /// Represents a query for a recorded stream.
    /// </summary>
    public class StreamQuery
    {
        /// <summary>
        /// MinValue times, empty strings and a zero entry mark fields as unset, and ToXml leaves
        /// those out.
        /// </summary>
        public StreamQuery()
        {
            NextEntry = 0;
            QueryId = string.Empty;
            EndTime = DateTime.MinValue;
            SourceUri = string.Empty;
            EventUrn = string.Empty;
            StartTime = DateTime.MinValue;
        }

        /// <summary>
        /// Unlike the ReadXml methods, this do-while examines the current node before reading on,
        /// so the caller may pass a reader already on the streamQuery start tag. Names are matched
        /// by qualified Name rather than LocalName. Stops at the closing or self-closing
        /// streamQuery tag or at end of input.
        /// </summary>
        public void FromXml(XmlTextReader reader)
        {
            // Shared by startTime and endTime; each property is assigned only when its own parse
            // succeeds.
            DateTime time = new DateTime();

            do
            {
                switch (reader.Name)
                {
                    case "queryId":
                        QueryId = reader.ReadString();
                        break;
                    case "next":
                        int valueInt = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueInt))
                            NextEntry = valueInt;
                        break;
                    case "sourceURI":
                        SourceUri = reader.ReadString();
                        break;
                    case "eventURN":
                        EventUrn = reader.ReadString();
                        break;
                    case "startTime":
                        if (Utilities.TryParseUtcDateTime(reader.ReadString(), ref time))
                            StartTime = time;
                        break;
                    case "endTime":
                        if (Utilities.TryParseUtcDateTime(reader.ReadString(), ref time))
                            EndTime = time;
                        break;
                    case "streamQuery":
                        if ((reader.NodeType == XmlNodeType.EndElement) || (reader.IsEmptyElement))
                            return;
                        break;
                }
            } while (reader.Read());
        }

        /// <summary>
        /// Writes only the fields that are set, in a fixed order, with no enclosing element or
        /// declaration, so the caller supplies the wrapper. For example, with only SourceUri and
        /// StartTime set, the output is a sourceURI element followed by a startTime element.
        /// </summary>
        public void ToXml(XmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(QueryId))
                writer.WriteElementString("queryId", QueryId);

            // Next is either 0 or is automatically incremented by the system.
            
            if (NextEntry > 0)
                writer.WriteElementString("next", NextEntry.ToString());

            if (!string.IsNullOrEmpty(SourceUri))
                writer.WriteElementString("sourceURI", SourceUri);

            if (!string.IsNullOrEmpty(EventUrn))
                writer.WriteElementString("eventURN", EventUrn);

            if (StartTime > DateTime.MinValue)
                writer.WriteElementString("startTime", Utilities.ToUtcString(StartTime));

            if (EndTime <= DateTime.MinValue)   // The endtime is OPTIONAL!!!
                return;

            // DateTime.MaxValue is written as literal text; every other set time goes through
            // Utilities.ToUtcString.
            if (EndTime == DateTime.MaxValue)   // INFINITE is a valid value
                writer.WriteElementString("endTime", "INFINITE");
            else
                writer.WriteElementString("endTime", Utilities.ToUtcString(EndTime));
        }

        /// <summary>
        /// Serializes into an in-memory string; the result is only the element fragment produced by
        /// ToXml.
        /// </summary>
        public string GetXml()
        {
            using (System.IO.StringWriter buf = new System.IO.StringWriter())
            {
                XmlTextWriter writer = new XmlTextWriter(buf);

                ToXml(writer);

                return buf.ToString();
            }
        }

        public string SourceUri { get; set; }
        public string EventUrn { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string QueryId { get; set; }
        public int NextEntry { get; set; }
    }

    /// <summary>
    /// Represents a description of a UPnP event stream session.
    /// </summary>
    public class StreamSession
    {
        /// <summary>
        /// StartDate defaults to MinValue and EndDate to MaxValue, so a session read without time
        /// elements spans the whole range.
        /// </summary>
        public StreamSession()
        {
            TransportURL = string.Empty;
            SessionId = string.Empty;
            SourceUri = string.Empty;
            OutputUri = string.Empty;
            Clients = 0;
            StartDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;
            RefreshInterval = 0;
        }

        /// <summary>
        /// Same pattern as StreamParameters.ReadXml. It is entered on the streamSession start tag,
        /// reads forward and returns at the matching closing tag. Unparsable times or numbers keep
        /// their previous values.
        /// </summary>
        public virtual void ReadXml(XmlTextReader reader)
        {
            // Shared by startTime and endTime; a property is set only when its own parse succeeds.
            DateTime time = new DateTime();

            while (reader.Read())
            {
                switch (reader.LocalName)
                {
                    case "sessionId" :
                        SessionId = reader.ReadString();
                        break;
                    case "transportURL":
                        TransportURL = reader.ReadString();
                        break;
                    case "sourceURI":
                        SourceUri = reader.ReadString();
                        break;
                    case "outputURI":
                        OutputUri = reader.ReadString();
                        break;
                    case "startTime":
                        if (Utilities.TryParseUtcDateTime(reader.ReadString(), ref time))
                            StartDate = time;
                        break;
                    case "endTime":
                        if (Utilities.TryParseUtcDateTime(reader.ReadString(), ref time))
                            EndDate = time;
                        break;
                    case "clients":
                        int value = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref value))
                            Clients = value;
                        break;
                    case "refreshInterval":
                        int refreshInterval = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref refreshInterval))
                            RefreshInterval = refreshInterval;
                        break;
                    case "streamSession":
                        if ((reader.NodeType == XmlNodeType.EndElement) || (reader.IsEmptyElement))
                            return;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the part before the first slash, so "uuid:dev/urn:svc" gives "uuid:dev". Null,
        /// empty or slash-free input gives an empty string.
        /// </summary>
        protected string GetUdn(string source)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;

            int pos = source.IndexOf("/");

            if (pos < 0)
                return string.Empty;

            return source.Substring(0, pos);
        }

        /// <summary>
        /// Returns everything after the first slash, so "a/b/c" gives "b/c"; input without a slash
        /// gives an empty string, as in GetUdn.
        /// </summary>
        protected string GetService(string source)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;

            int pos = source.IndexOf("/");

            if (pos < 0)
                return string.Empty;

            return source.Substring(pos + 1);
        }

        public string SessionId { get; set; }
        public string TransportURL { get; set; }
        public string SourceUri { get; set; }
        public string OutputUri { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Clients { get; set; }
        public int RefreshInterval { get; set; }

        /// <summary>
        /// Computed on each access from the current URI, so they follow any later change to
        /// SourceUri or OutputUri.
        /// </summary>
        public string SourceUdn { get { return GetUdn(SourceUri); } }
        public string SourceService { get { return GetService(SourceUri); } }
        public string OutputUdn { get { return GetUdn(OutputUri); } }
        public string OutputService { get { return GetService(OutputUri); } }
    }

    public class VideoQuality
    {
        public VideoQuality()
        {
            Bitrate = 0;
            Format = string.Empty;
            Framerate = 0;
            Gop = 0;
            TvFormat = 0;
            VideoSize = 0;
        }

        /// <summary>
        /// Reads until the closing or self-closing videoQuality tag. Element names here are all
        /// lowercase except the custom resolution ones. Each numeric field keeps its previous value
        /// when its text fails to parse.
        /// </summary>
        public virtual void ReadXml(XmlTextReader reader)
        {
            while (reader.Read())
            {
                switch (reader.LocalName)
                {
                    case "framerate":
                        // The frame rate uses float.TryParse with the invariant culture, unlike the
                        // integer fields, which use Utilities.TryParse.
                        float valueFloat = 0;
                        if (float.TryParse(reader.ReadString(), NumberStyles.Float, CultureInfo.InvariantCulture, out valueFloat))
                            Framerate = valueFloat;
                        break;
                    case "bitrate":
                        int valueInt = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueInt))
                            Bitrate = valueInt;
                        break;
                    case "format":
                        Format = reader.ReadString();
                        break;
                    case "videosize":
                        long valueLong = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueLong))
                            VideoSize = valueLong;
                        break;
                    case "tvformat":
                        // valueLong and valueInt were declared in earlier case sections; a switch
                        // block is one scope, so later sections reassign them instead of
                        // redeclaring them.
                        valueLong = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueLong))
                            TvFormat = valueLong;
                        break;
                    case "gop":
                        valueInt = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueInt))
                            Gop = valueInt;
                        break;

                    case "customResHeight":
                        valueInt = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueInt))
                            CustomResHeight = valueInt;
                        break;
                    case "customResWidth":
                        valueInt = 0;
                        if (Utilities.TryParse(reader.ReadString(), ref valueInt))
                            CustomResWidth = valueInt;
                        break;

                    case "videoQuality":
                        if ((reader.NodeType == XmlNodeType.EndElement) || (reader.IsEmptyElement))
                            return;
                        break;
                }
            }
        }

        /// <summary>
        /// Not set in the constructor, so they are 0 until read.
        /// </summary>
        public int CustomResHeight { get; set; }
        public int CustomResWidth { get; set; }
        public float Framerate { get; set; }
        public int Bitrate { get; set; }
        public string Format { get; set; }
        public long VideoSize { get; set; }
        public long TvFormat { get; set; }
        public int Gop { get; set; }
    }

    public class Compatibility
    {
        public Compatibility()
        {
            Resolution = string.Empty;
            Height = 0;
            Width = 0;
        }

        /// <summary>
        /// Stops at the closing tag of compatibility under either spelling, or of the enclosing
        /// streamParameters. It also stops at a closing or self-closing resolution tag.
        /// </summary>
        public virtual void ReadXml(XmlTextReader reader)
        {
            while (reader.Read())
            {
                switch (reader.LocalName)
                {
                    case "resolution":
                        if (reader.NodeType == XmlNodeType.EndElement)
                            return;

                        if (reader.IsEmptyElement)
                            return;

                        // Read attributes
                        if (reader.HasAttributes)
                        {
                            // Attributes are read before ReadString because ReadString moves the
                            // reader off the start tag, after which GetAttribute no longer sees
                            // them.
                            int result = 0;
                            if (Utilities.TryParse(reader.GetAttribute("height"), ref result))
                                Height = result;

                            result = 0;
                            if (Utilities.TryParse(reader.GetAttribute("width"), ref result))
                                Width = result;
                        }

                        // Get resolution value
                        Resolution = reader.ReadString();
                        break;
                    case "streamParameters":
                        if ((reader.NodeType == XmlNodeType.EndElement) || (reader.IsEmptyElement))
                            return;
                        break;
                    case "compatibility":
                    case "compatability":
                        if ((reader.NodeType == XmlNodeType.EndElement) || (reader.IsEmptyElement))
                            return;
                        break;
                }
            }
        }

        public string Resolution { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }

    /// <summary>
    /// Represents an immutable UPnP response for the IScsI's GetSystemConfig action.
    /// </summary>
    /// <remarks>Depending on the usage of this class, results may need to be
    /// paged.  In such cases, the PagedResults.GetNextPage() method should
    /// be called.</remarks>
    public class SysCfgResults : PagedResults, IEnumerable
    {
        /// <summary>
        /// Chains to the (IAction, int) constructor with no page action and Common.UpnpTimeout.
        /// </summary>
        public SysCfgResults()
            : this((IAction)null)
        {
        }

        public SysCfgResults(IAction pageAction)
            : this(pageAction, Common.UpnpTimeout)
        {
        }

        /// <summary>
        /// Holds every item read so far and is not cleared between pages, so each page adds to the
        /// same table.
        /// </summary>
        private readonly Hashtable _results = new Hashtable();

        public SysCfgResults(IAction pageAction, int timeout)
            : base(pageAction, timeout)
        {
        }

        /// <summary>
        /// MoveToContent skips any declaration or whitespace to the first element, and the do-while
        /// examines that element before reading on. Each item element goes to ReadXmlPair along
        /// with the table and the item, name and value names. Each pageResp element goes to the
        /// base's ReadPageHeader.
        /// </summary>
        protected override void ReadNextResult(XmlTextReader reader)
        {
            // Special note: Do not call reader.Read() unless you can guarantee that you
            // correctly count the open and close tags.
            reader.MoveToContent();

            do
            {
                switch (reader.LocalName)
                {
                    case "item":
                        global::Renvetec.Core.Xml.ReadXmlPair(reader, _results, "item", "name", "value");
                        break;
                    case "pageResp":
                        ReadPageHeader(reader);
                        break;
                    default:
                        // In a do-while, continue jumps to the loop condition, so reader.Read
                        // still runs and this behaves like break.
                        continue;
                }
            } while (reader.Read());
        }

        /// <summary>
        /// Hashtable returns null for an absent name, so the cast yields null rather than throwing;
        /// a null name throws.
        /// </summary>
        public string this[string name]
        {
            get
            {
                return (string)_results[name];
            }
        }

        /// <summary>
        /// Keys come out in the Hashtable's own order, not the order of the response.
        /// </summary>
        public string[] Names
        {
            get
            {
                return (string[])Utilities.ToArray(_results.Keys, typeof(string));
            }
        }

        public string[] Values
        {
            get
            {
                return (string[])Utilities.ToArray(_results.Values, typeof(string));
            }
        }

        public int Count
        {
            get
            {
                return _results.Count;
            }
        }

        /// <summary>
        /// Yields DictionaryEntry items, each holding a name and its value.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return _results.GetEnumerator();
        }
    }
}
