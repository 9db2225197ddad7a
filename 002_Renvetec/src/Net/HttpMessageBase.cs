using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Renvetec.Net
{
    /// <summary>
    /// Start line and headers of an HTTP-style request (HTTP, SSDP over UDP, GENA).
    /// Header names are matched case-insensitively and written in the order they were first set.
    /// </summary>
    public class HttpMessageBase
    {
        private const string DefaultHttpVersion = "HTTP/1.1";

        /// <summary> Headers in the order they were added; the name keeps its first spelling. </summary>
        private readonly List<KeyValuePair<string, string>> _tags = new List<KeyValuePair<string, string>>();

        private string _directive = String.Empty;
        private string _directiveObj = String.Empty;
        private string _httpVersion = DefaultHttpVersion;
        private string _body = String.Empty;

        /// <summary>
        /// Value of the named header, or an empty string when the message has none.
        /// </summary>
        public string GetTag(string name)
        {
            int index = IndexOfTag(name);
            return index < 0 ? String.Empty : _tags[index].Value;
        }

        /// <summary>
        /// Sets (or replaces) a header; a null value removes it.
        /// </summary>
        public void SetTag(string name, string value)
        {
            if (String.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            int index = IndexOfTag(name);
            if (value == null)
            {
                if (index >= 0) _tags.RemoveAt(index);
                return;
            }
            if (index < 0)
                _tags.Add(new KeyValuePair<string, string>(name.Trim(), value));
            else
                _tags[index] = new KeyValuePair<string, string>(_tags[index].Key, value);
        }

        /// <summary>
        /// Request method, e.g. "M-SEARCH", "NOTIFY", "GET"; empty for responses.
        /// </summary>
        public virtual string Directive
        {
            get { return _directive; }
            set { _directive = value ?? String.Empty; }
        }

        /// <summary>
        /// Request target, e.g. "*" or "/path".
        /// </summary>
        public virtual string DirectiveObj
        {
            get { return _directiveObj; }
            set { _directiveObj = value ?? String.Empty; }
        }

        /// <summary>
        /// Protocol version written in the start line, "HTTP/1.1" unless parsed otherwise.
        /// </summary>
        public virtual string HttpVersion
        {
            get { return _httpVersion; }
            set { _httpVersion = String.IsNullOrEmpty(value) ? DefaultHttpVersion : value; }
        }

        /// <summary>
        /// Builds the request as sent on the wire: "Directive DirectiveObj HttpVersion", the headers,
        /// the empty line that ends them and the body, if any.
        /// </summary>
        public virtual byte[] BuildPacket()
        {
            var text = new StringBuilder();
            text.Append(Directive).Append(' ').Append(DirectiveObj).Append(' ').Append(HttpVersion).Append("\r\n");
            return BuildMessage(text, false);
        }

        /// <summary>
        /// Message body as text; set by parsing. Empty when there is none.
        /// </summary>
        public string Body
        {
            get { return _body; }
            internal set { _body = value ?? String.Empty; }
        }

        /// <summary>
        /// Appends the headers and the body to the start line and encodes the whole message as UTF-8.
        /// A body without a Content-Length header gets one; <paramref name="alwaysLength"/> also
        /// writes "Content-Length: 0" when there is no body.
        /// </summary>
        internal byte[] BuildMessage(StringBuilder text, bool alwaysLength)
        {
            foreach (var tag in _tags)
                text.Append(tag.Key).Append(": ").Append(tag.Value).Append("\r\n");
            byte[] body = Encoding.UTF8.GetBytes(_body);
            if (IndexOfTag("Content-Length") < 0 && (body.Length > 0 || alwaysLength))
                text.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            text.Append("\r\n");

            byte[] head = Encoding.UTF8.GetBytes(text.ToString());
            if (body.Length == 0) return head;
            var packet = new byte[head.Length + body.Length];
            Buffer.BlockCopy(head, 0, packet, 0, head.Length);
            Buffer.BlockCopy(body, 0, packet, head.Length, body.Length);
            return packet;
        }

        /// <summary> Removes every header. </summary>
        internal void ClearTags()
        {
            _tags.Clear();
        }

        /// <summary> A new list of the header lines "Name: value" in their order. </summary>
        internal ArrayList TagLines
        {
            get
            {
                var lines = new ArrayList(_tags.Count);
                foreach (var tag in _tags)
                    lines.Add(tag.Key + ": " + tag.Value);
                return lines;
            }
        }

        private int IndexOfTag(string name)
        {
            if (name == null) return -1;
            name = name.Trim();
            for (int i = 0; i < _tags.Count; i++)
                if (String.Equals(_tags[i].Key, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }
}
