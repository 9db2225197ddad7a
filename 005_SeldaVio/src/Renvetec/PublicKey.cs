/*
 * Wraps an RSA public key and reads or writes it as an element named by the caller, with base64
 * ebuff and nbuff children. ReadKeyPair and the WriteXml overload that takes an element name do
 * the work. The IXmlSerializable members use the name publicKey and add the reader positioning
 * that XML deserialization expects.
 */
using Renvetec.Core;
using static Renvetec.Core.Xml;
using Renvetec.Security;
using System;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec
{
    public class PublicKey : IXmlSerializable
    {
        /// <summary>
        /// Unlike PrivateKey, the parameterless constructor leaves Key null.
        /// </summary>
        public PublicKey()
        {
        }
        public PublicKey(RSAPublicKey key)
        {
            Key = key;
        }
        public PublicKey(string eBuff, string nBuff)
        {
            Key = new RSAPublicKey(Base64.DecodeBytes(eBuff), Base64.DecodeBytes(nBuff));
        }
        /// <summary>
        /// An empty private key leaves this key null as well.
        /// </summary>
        public PublicKey(PrivateKey priv)
        {
            if (!priv.IsEmpty) Key = priv.Key.PublicKey as RSAPublicKey;
        }
        public bool IsEmpty { get { return Key == null; } }
        public RSAPublicKey Key { get; private set; }
        public void Clear()
        {
            Key = null;
        }
        public void ReadKeyPair(string keyXml, string pairElement)
        {
            using (XmlStringReader xmlReader = new XmlStringReader(keyXml))
            {
                ReadKeyPair(xmlReader, pairElement);
            }
        }
        public void ReadKeyPair(System.Xml.XmlReader reader, string pairElement)
        {
            // A missing or empty element leaves Key unchanged.
            if (!reader.ReadToElement(pairElement) || reader.IsEmptyElement) return;
            string nBuff = string.Empty;
            string eBuff = string.Empty;
            while (reader.Read())
            {
                switch (reader.LocalName)
                {
                    case "nbuff":
                        nBuff = reader.ReadString();
                        continue;
                    case "ebuff":
                        eBuff = reader.ReadString();
                        continue;
                }
                if (reader.LocalName == pairElement) break;
            }
            // A key is built only when both parts are present; otherwise Key keeps its earlier
            // value.
            if (!string.IsNullOrEmpty(nBuff) && !string.IsNullOrEmpty(eBuff))
            {
                Key = new RSAPublicKey(Base64.DecodeBytes(eBuff), Base64.DecodeBytes(nBuff));
            }
        }
        public void WriteXml(System.Xml.XmlWriter writer, string pairElement)
        {
            writer.WriteStartElement(pairElement);
            if (Key != null)
            {
                writer.WriteElementString("ebuff", Base64.Encode(Key.Exponent));
                writer.WriteElementString("nbuff", Base64.Encode(Key.Modulus));
            }
            writer.WriteEndElement();
        }
        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Records the depth of the current element so the reader can later be moved to that
            // element's end tag.
            int depth = reader.Depth;
            if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            ReadKeyPair(reader, "publicKey");
            // After ReadKeyPair, skips whatever is left up to the end tag at the starting depth,
            // then steps past it, leaving the reader on the next node.
            while (!(reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.Depth == depth) && reader.Read())
            {
            }
            reader.Read();
        }
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            WriteXml(writer, "publicKey");
        }
        #endregion
    }
}
