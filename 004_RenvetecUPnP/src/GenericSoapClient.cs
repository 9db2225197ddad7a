/*
 * Invoke and InvokeAsync take the same path. Prepare reads the client's properties and builds an
 * HttpWebRequest together with the encoded envelope, the body is written, and ReadResponse turns
 * the first element inside the reply's Body into a SoapResponse. On a WebException, ReadFault
 * looks in the error reply for a Fault, and CreateFault builds the message from the UPnP errorCode
 * and errorDescription, or else from the SOAP faultcode and faultstring. Each call carries its own
 * Call object, so nothing read after Prepare is shared between calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Renvetec.UPnP
{
    /// <summary>
    /// Sends one UPnP control call: a SOAP 1.1 envelope POSTed to URI with the SOAPACTION header.
    /// Header entries and in-arguments go into the envelope; the reply's child elements come back as
    /// out-arguments. A SOAP fault (HTTP 500 with a Fault body, or a Fault in any reply) is raised as
    /// SoapException carrying the UPnP errorCode and errorDescription; other HTTP failures stay
    /// WebException and an unreadable reply is an XmlException.
    /// </summary>
    internal class GenericSoapClient
    {
        /// <summary>
        /// The s prefix in BuildEnvelope is bound to this namespace; the second constant is written
        /// as the value of the envelope's encodingStyle attribute.
        /// </summary>
        public const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string EncodingStyle = "http://schemas.xmlsoap.org/soap/encoding/";

        /// <summary>The SOAPACTION value, "serviceType#actionName".</summary>
        public string Action { get; set; }

        /// <summary>Namespace of the action element (the service type).</summary>
        public string Namespace { get; set; }

        /// <summary>Absolute control URL.</summary>
        public string URI { get; set; }

        /// <summary>
        /// The synchronous calls here are bounded by the Timeout and ReadWriteTimeout set in
        /// Prepare.
        /// </summary>
        public SoapResponse Invoke(SoapRequest request)
        {
            var call = Prepare(request);
            try
            {
                using (var stream = call.Request.GetRequestStream())
                    stream.Write(call.Body, 0, call.Body.Length);
                using (var response = call.Request.GetResponse())
                using (var stream = response.GetResponseStream())
                    return ReadResponse(stream, call.Action);
            }
            catch (WebException ex)
            {
                var fault = ReadFault(ex, call.Action);
                // An error without a Fault body, or with no response at all, rethrows the original
                // WebException with its status intact.
                if (fault == null) throw;
                throw fault;
            }
        }

        /// <summary>
        /// As Invoke, without blocking; the request is aborted when the timeout passes and then
        /// fails with a WebException of status Timeout.
        /// </summary>
        public async Task<SoapResponse> InvokeAsync(SoapRequest request)
        {
            var call = Prepare(request);
            var timedOut = false;
            // HttpWebRequest.Timeout does not apply to the asynchronous methods, so a one-shot
            // timer aborts the request after the same number of milliseconds; disposing the timer
            // when the call ends keeps it from firing later.
            using (new Timer(_ =>
            {
                timedOut = true;
                call.Request.Abort();
            }, null, call.Request.Timeout, Timeout.Infinite))
            {
                try
                {
                    using (var stream = await call.Request.GetRequestStreamAsync().ConfigureAwait(false))
                        await stream.WriteAsync(call.Body, 0, call.Body.Length).ConfigureAwait(false);
                    using (var response = await call.Request.GetResponseAsync().ConfigureAwait(false))
                    using (var stream = response.GetResponseStream())
                        return ReadResponse(stream, call.Action);
                }
                catch (WebException ex)
                {
                    // A Fault takes precedence over the timeout; a request aborted by the timer
                    // surfaces as a WebException, which is rethrown with status Timeout.
                    var fault = ReadFault(ex, call.Action);
                    if (fault != null) throw fault;
                    if (timedOut) throw new WebException("The SOAP request timed out.", ex, WebExceptionStatus.Timeout, null);
                    throw;
                }
            }
        }

        /// <summary>
        /// Everything a call needs after Prepare: the configured request, the encoded body (its
        /// length is already set as ContentLength) and the action named in fault messages.
        /// </summary>
        private class Call
        {
            public HttpWebRequest Request;
            public byte[] Body;
            public string Action;
        }

        /// <summary>
        /// Takes Action, Namespace and URI as they are now, so the shared client may be set up for
        /// the next call while this one runs.
        /// </summary>
        private Call Prepare(SoapRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrEmpty(URI)) throw new InvalidOperationException("No control URL set.");
            var action = Action ?? string.Empty;
            // A request timeout of zero or less falls back to Common.UpnpTimeout, read as
            // milliseconds; for example TimeSpan.Zero gives that default.
            var timeout = request.Timeout > TimeSpan.Zero ? request.Timeout : TimeSpan.FromMilliseconds(Common.UpnpTimeout);
            var body = BuildEnvelope(request, Namespace ?? string.Empty);

            var http = (HttpWebRequest)WebRequest.Create(new Uri(URI));
            http.Method = "POST";
            http.ContentType = "text/xml; charset=\"utf-8\"";
            // An unset Action is sent as a pair of empty quotes.
            http.Headers.Add("SOAPACTION", "\"" + action + "\"");
            // ContentLength must equal the bytes written later; keep-alive and Expect:
            // 100-continue are turned off, so each call is one request and one reply.
            http.ContentLength = body.Length;
            http.KeepAlive = false;
            http.ServicePoint.Expect100Continue = false;
            // TotalMilliseconds is capped at int.MaxValue before the cast, so TimeSpan.MaxValue
            // does not overflow; 30 seconds gives 30000.
            http.Timeout = (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);
            http.ReadWriteTimeout = http.Timeout;
            return new Call { Request = http, Body = body, Action = action };
        }

        private static byte[] BuildEnvelope(SoapRequest request, string ns)
        {
            using (var buffer = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte-order mark, which matches the utf-8 charset
                // declared in ContentType.
                using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("s", "Envelope", EnvelopeNamespace);
                    writer.WriteAttributeString("s", "encodingStyle", EnvelopeNamespace, EncodingStyle);
                    if (request.Headers != null && request.Headers.Count > 0)
                    {
                        writer.WriteStartElement("s", "Header", EnvelopeNamespace);
                        foreach (string key in request.Headers)
                        {
                            writer.WriteStartElement("u", key, ns);
                            // Header values may be XML fragments (evHeader is); those are sent as
                            // markup, anything else as escaped text.
                            var value = request.Headers[key] ?? string.Empty;
                            if (IsXmlFragment(value)) writer.WriteRaw(value);
                            else writer.WriteString(value);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteStartElement("s", "Body", EnvelopeNamespace);
                    // The action element is qualified by the service namespace; its arguments are
                    // written unqualified, in the collection's order, and a null value is sent as
                    // an empty element.
                    writer.WriteStartElement("u", request.Name, ns);
                    if (request.Arguments != null)
                        foreach (string key in request.Arguments)
                            writer.WriteElementString(key, request.Arguments[key] ?? string.Empty);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// A value with no '&lt;' is text straight away; otherwise it counts as markup only if it
        /// reads to the end as a well-formed fragment with DTDs prohibited, so "a &lt; b" fails and
        /// is escaped.
        /// </summary>
        private static bool IsXmlFragment(string value)
        {
            if (value.IndexOf('<') < 0) return false;
            try
            {
                var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(new StringReader(value), settings))
                    while (reader.Read()) { }
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// The whole reply is loaded; Body is found among the root's children by local name alone,
        /// whatever its namespace, and its first child element (the action response or a Fault) is
        /// returned.
        /// </summary>
        private static XmlElement ReadBodyElement(Stream stream)
        {
            var doc = new XmlDocument { XmlResolver = null };
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(stream, settings))
                doc.Load(reader);
            var body = FirstChildElement(doc.DocumentElement, "Body");
            if (body == null) throw new XmlException("The SOAP reply has no Body.");
            var first = FirstChildElement(body, null);
            if (first == null) throw new XmlException("The SOAP reply Body is empty.");
            return first;
        }

        private static SoapResponse ReadResponse(Stream stream, string action)
        {
            var element = ReadBodyElement(stream);
            // A Fault can also arrive with a success status, so it is checked here as well as in
            // ReadFault.
            if (element.LocalName == "Fault") throw CreateFault(element, action, null);
            var response = new SoapResponse { Name = element.LocalName };
            foreach (XmlNode node in element.ChildNodes)
            {
                var arg = node as XmlElement;
                if (arg == null) continue;
                // A value sent as nested elements rather than escaped text is kept as markup.
                var hasElements = false;
                foreach (XmlNode child in arg.ChildNodes)
                    if (child.NodeType == XmlNodeType.Element) hasElements = true;
                // For example, <Count>3</Count> gives "3", while <Item><a/></Item> gives its inner
                // markup; an empty element gives an empty string.
                response.OutputArguments.Add(arg.LocalName, hasElements ? arg.InnerXml : arg.InnerText);
            }
            return response;
        }

        /// <summary>
        /// The SoapException for an error reply that carries a SOAP Fault, or null when it has none.
        /// The error response is closed either way.
        /// </summary>
        private static SoapException ReadFault(WebException ex, string action)
        {
            var response = ex.Response;
            // No response, as after a connection failure or an abort, means there is no fault to
            // read.
            if (response == null) return null;
            try
            {
                using (var stream = response.GetResponseStream())
                {
                    var element = ReadBodyElement(stream);
                    return element.LocalName == "Fault" ? CreateFault(element, action, ex) : null;
                }
            }
            catch (XmlException)
            {
                // An error body that is not XML, or cannot be read, is not a fault; Invoke then
                // rethrows the WebException.
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            finally
            {
                response.Close();
            }
        }

        private static SoapException CreateFault(XmlElement fault, string action, Exception inner)
        {
            // Both are searched for anywhere below the Fault, since UPnP nests them inside
            // detail/UPnPError; the first match by local name wins.
            var code = DescendantText(fault, "errorCode");
            var description = DescendantText(fault, "errorDescription");
            string message;
            // For example, code 401 with description Invalid Action gives "SOAP action 'X' failed
            // with UPnP error 401: Invalid Action"; when faultcode or faultstring is missing,
            // TrimEnd removes the blanks left behind.
            if (code != null)
                message = string.Format(CultureInfo.InvariantCulture, "SOAP action '{0}' failed with UPnP error {1}: {2}", action, code, description ?? string.Empty);
            else
                message = string.Format(CultureInfo.InvariantCulture, "SOAP action '{0}' failed: {1} {2}", action,
                    DescendantText(fault, "faultcode"), DescendantText(fault, "faultstring")).TrimEnd();
            return new SoapException(message, inner);
        }

        private static XmlElement FirstChildElement(XmlNode parent, string localName)
        {
            if (parent == null) return null;
            foreach (XmlNode node in parent.ChildNodes)
                if (node.NodeType == XmlNodeType.Element && (localName == null || node.LocalName == localName))
                    return (XmlElement)node;
            return null;
        }

        /// <summary>
        /// The elements are walked in document order and namespaces are ignored; the trimmed text
        /// of the first element with that local name is returned, or null when there is none.
        /// </summary>
        private static string DescendantText(XmlElement element, string localName)
        {
            foreach (XmlNode node in element.GetElementsByTagName("*"))
                if (node.LocalName == localName) return node.InnerText.Trim();
            return null;
        }
    }
}
