using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Renvetec.Net
{
    /// <summary>
    /// An HTTP-style request or response (HTTP, SSDP, GENA) that can be parsed from bytes or a
    /// text stream and built back into wire bytes.
    /// </summary>
    /// <remarks>
    /// After parsing a request, <see cref="HttpMessageBase.Directive"/> holds the method and
    /// <see cref="ResponseCode"/> is 0; after parsing a response, Directive is empty.
    /// </remarks>
    public class HttpMessage : HttpMessageBase
    {
        private string _responseCodeDesc = String.Empty;

        /// <summary> Status code of a response, e.g. 200. </summary>
        public int ResponseCode { get; set; }

        /// <summary> Reason phrase of a response, e.g. "OK". </summary>
        public string ResponseCodeDesc
        {
            get { return _responseCodeDesc; }
            set { _responseCodeDesc = value ?? String.Empty; }
        }

        /// <summary>
        /// Parses a whole datagram.
        /// </summary>
        /// <exception cref="ArgumentException">The data is not an HTTP-style message.</exception>
        public void Parse(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            Parse(data, 0, data.Length);
        }

        /// <summary>
        /// Parses <paramref name="count"/> bytes starting at <paramref name="offset"/>. Bytes after
        /// the empty line that ends the headers become the body (at most Content-Length of them).
        /// </summary>
        /// <exception cref="ArgumentException">The data is not an HTTP-style message.</exception>
        public void Parse(byte[] data, int offset, int count)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0 || count < 0 || offset > data.Length - count)
                throw new ArgumentOutOfRangeException("count", "Offset and count do not fit the data.");

            int end = offset + count;
            int headEnd = end, bodyStart = end;
            for (int i = offset; i < end; i++)
            {
                if (data[i] != '\n') continue;
                // A line break followed by an empty line ("\n\n" or "\n\r\n") ends the headers.
                if (i + 1 < end && data[i + 1] == '\n')
                {
                    headEnd = i + 1;
                    bodyStart = i + 2;
                    break;
                }
                if (i + 2 < end && data[i + 1] == '\r' && data[i + 2] == '\n')
                {
                    headEnd = i + 1;
                    bodyStart = i + 3;
                    break;
                }
            }

            ParseHead(new StringReader(Encoding.UTF8.GetString(data, offset, headEnd - offset)));

            int bodyLength = end - bodyStart;
            int contentLength = ContentLength;
            if (contentLength >= 0 && contentLength < bodyLength) bodyLength = contentLength;
            Body = bodyLength > 0 ? Encoding.UTF8.GetString(data, bodyStart, bodyLength) : String.Empty;
        }

        /// <summary>
        /// Reads the start line and headers from the reader, then as many characters of body as
        /// Content-Length gives in UTF-8 bytes; without Content-Length no body is read.
        /// </summary>
        /// <exception cref="ArgumentException">The text is not an HTTP-style message.</exception>
        public void Parse(TextReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            ParseHead(reader);

            int remaining = ContentLength;
            var body = new StringBuilder();
            if (remaining > 0)
            {
                // Never asks for more characters than bytes are left, as each character is at
                // least one byte; so the read stops at the end of the body.
                Encoder encoder = Encoding.UTF8.GetEncoder();
                var buffer = new char[4096];
                while (remaining > 0)
                {
                    int read = reader.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    if (read <= 0) break;
                    body.Append(buffer, 0, read);
                    remaining -= encoder.GetByteCount(buffer, 0, read, false);
                }
            }
            Body = body.ToString();
        }

        /// <summary>
        /// Builds the response as sent on the wire: "HttpVersion ResponseCode ResponseCodeDesc",
        /// the headers (with Content-Length) and the body, if any.
        /// </summary>
        public byte[] BuildResponse()
        {
            var text = new StringBuilder();
            text.Append(HttpVersion).Append(' ')
                .Append(ResponseCode.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(ResponseCodeDesc).Append("\r\n");
            return BuildMessage(text, true);
        }

        /// <summary> Content-Length header as a number; -1 when missing or not a number. </summary>
        private int ContentLength
        {
            get
            {
                int length;
                if (Int32.TryParse(GetTag("Content-Length").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length))
                    return length;
                return -1;
            }
        }

        /// <summary>
        /// Reads the start line and the header lines up to the empty line (or the end).
        /// </summary>
        private void ParseHead(TextReader reader)
        {
            ClearTags();
            Body = String.Empty;
            Directive = String.Empty;
            DirectiveObj = String.Empty;
            ResponseCode = 0;
            ResponseCodeDesc = String.Empty;

            // Empty lines before the start line are allowed (RFC 7230 3.5).
            string line;
            do
            {
                line = reader.ReadLine();
                if (line == null) throw new ArgumentException("The message has no start line.");
            }
            while (line.Length == 0);

            ParseStartLine(line);

            string name = null, value = null;
            while (!String.IsNullOrEmpty(line = reader.ReadLine()))
            {
                if (line[0] == ' ' || line[0] == '\t')
                {
                    // Folded line: continues the previous header's value.
                    if (name == null) throw new ArgumentException("Header continuation without a header: " + line);
                    value = value + " " + line.Trim();
                    continue;
                }
                if (name != null) AddTag(name, value);

                int colon = line.IndexOf(':');
                if (colon <= 0 || !IsToken(line.Substring(0, colon)))
                    throw new ArgumentException("Malformed header line: " + line);
                name = line.Substring(0, colon);
                value = line.Substring(colon + 1).Trim();
            }
            if (name != null) AddTag(name, value);
        }

        /// <summary>
        /// "HTTP/1.1 200 OK" (response) or "NOTIFY /path HTTP/1.1" (request).
        /// </summary>
        private void ParseStartLine(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && IsVersion(parts[0]))
            {
                int code;
                if (parts[1].Length != 3 || !Int32.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out code))
                    throw new ArgumentException("Malformed status line: " + line);
                HttpVersion = parts[0];
                ResponseCode = code;
                ResponseCodeDesc = parts.Length > 2 ? parts[2].Trim() : String.Empty;
                return;
            }

            if (parts.Length != 3 || !IsToken(parts[0]) || !IsVersion(parts[2]))
                throw new ArgumentException("Malformed request line: " + line);
            Directive = parts[0];
            DirectiveObj = parts[1];
            HttpVersion = parts[2];
        }

        /// <summary> A header seen twice keeps both values, comma separated. </summary>
        private void AddTag(string name, string value)
        {
            string existing = GetTag(name);
            SetTag(name, existing.Length == 0 ? value : existing + ", " + value);
        }

        private static bool IsVersion(string text)
        {
            return text.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) && text.Length > 5;
        }

        /// <summary> RFC 7230 token: visible ASCII except separators. </summary>
        private static bool IsToken(string text)
        {
            if (text.Length == 0) return false;
            foreach (char c in text)
            {
                if (c <= ' ' || c >= 127 || "()<>@,;:\\\"/[]?={}".IndexOf(c) >= 0)
                    return false;
            }
            return true;
        }
    }
}
