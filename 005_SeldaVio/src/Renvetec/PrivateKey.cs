/*
 * Holds an RSA key pair and stores it as a PrivateKey element with six base64 child elements. The
 * parameterless constructor, which XML deserialization uses, already generates a fresh key.
 * ReadXml replaces that key only when all six parts are present; otherwise the generated key
 * stays. Keys are generated from a Random subclass backed by a cryptographic random number
 * generator.
 */
using Renvetec.Core;
using static Renvetec.Core.Xml;
using Renvetec.Security;
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec
{
    public class PrivateKey : IXmlSerializable
    {
        public PrivateKey() : this(null)
        {
        }
        public PrivateKey(RSAKeyPair key)
        {
            if(key != null) Key = key;
            else GenerateNew();
        }
        public bool IsEmpty { get { return Key == null; } }
        public RSAKeyPair Key { get; private set; }
        public void Clear()
        {
            Key = null;
        }
        public void GenerateNew()
        {
            GenerateNew(256);
        }
        public void GenerateNew(int bits)
        {
            GenerateNew(bits, new CryptoRandom());
        }
        public void GenerateNew(int bits, Random rand)
        {
            Key = RSAKeyPair.GenerateNew(bits, rand);
        }
        /// <summary>
        /// Routes Random's members through RandomNumberGenerator so that key generation gets
        /// cryptographic random values.
        /// </summary>
        private sealed class CryptoRandom : Random
        {
            readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
            protected override double Sample()
            {
                byte[] buf = new byte[8];
                _rng.GetBytes(buf);
                // Keeps the top 53 bits of a random 64-bit value and divides by 2^53, which gives
                // a value in [0, 1). If all bits are ones the result is (2^53 - 1) / 2^53, just
                // below 1.
                return (BitConverter.ToUInt64(buf, 0) >> 11) / (double)(1UL << 53);
            }
            public override int Next()
            {
                // Because Sample stays below 1, the result ranges from 0 to int.MaxValue - 1.
                return (int)(Sample() * int.MaxValue);
            }
            public override int Next(int minValue, int maxValue)
            {
                if (minValue > maxValue) throw new ArgumentOutOfRangeException("minValue");
                // The upper bound is exclusive, and the range is computed as a long so it cannot
                // overflow. For example, Next(5, 10) with a sample of 0.99 gives 5 + 4 = 9, and
                // Next(int.MinValue, int.MaxValue) spans 2^32 - 1 without wrapping. Equal bounds
                // return minValue.
                return (int)(minValue + (long)(Sample() * ((long)maxValue - minValue)));
            }
            public override void NextBytes(byte[] buffer)
            {
                _rng.GetBytes(buffer);
            }
        }
        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // A missing or empty PrivateKey element leaves Key as it was.
            if (!reader.ReadToElement("PrivateKey") || reader.IsEmptyElement) return;
            string nBuff = string.Empty;
            string eBuff = string.Empty;
            string dBuff = string.Empty;
            string pBuff = string.Empty;
            string qBuff = string.Empty;
            string uBuff = string.Empty;
            // Children may come in any order. ReadString leaves the reader on each child's end
            // tag, and the next node named PrivateKey, normally the end tag, stops the loop.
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
                    case "dbuff":
                        dBuff = reader.ReadString();
                        continue;
                    case "pbuff":
                        pBuff = reader.ReadString();
                        continue;
                    case "qbuff":
                        qBuff = reader.ReadString();
                        continue;
                    case "ubuff":
                        uBuff = reader.ReadString();
                        continue;
                }
                if (reader.LocalName == "PrivateKey") break;
            }
            if (!string.IsNullOrEmpty(nBuff) && !string.IsNullOrEmpty(eBuff) &&
                !string.IsNullOrEmpty(dBuff) &&
                !string.IsNullOrEmpty(pBuff) &&
                !string.IsNullOrEmpty(qBuff) &&
                !string.IsNullOrEmpty(uBuff)
                )
            {
                // The constructor takes the parts in the order e, d, n, u, p, q, which differs
                // from the element order written below.
                Key = new RSAKeyPair(
                    Base64.DecodeBytes(eBuff),
                    Base64.DecodeBytes(dBuff),
                    Base64.DecodeBytes(nBuff),
                    Base64.DecodeBytes(uBuff),
                    Base64.DecodeBytes(pBuff),
                    Base64.DecodeBytes(qBuff));
            }
        }
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("PrivateKey");
            // With no key, an empty PrivateKey element is written, and ReadXml treats that as no
            // data.
            if (Key != null)
            {
                writer.WriteElementString("ebuff", Base64.Encode((Key.PublicKey as RSAPublicKey).Exponent));
                writer.WriteElementString("nbuff", Base64.Encode((Key.PublicKey as RSAPublicKey).Modulus));
                writer.WriteElementString("dbuff", Base64.Encode(Key.D));
                writer.WriteElementString("pbuff", Base64.Encode(Key.P));
                writer.WriteElementString("qbuff", Base64.Encode(Key.Q));
                writer.WriteElementString("ubuff", Base64.Encode(Key.U));
            }
            writer.WriteEndElement();
        }
        #endregion
    }
}
