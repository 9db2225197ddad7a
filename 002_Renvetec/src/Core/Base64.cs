using System;
using System.Text;
using System.Security.Cryptography;

namespace Renvetec.Core
{
    /// <summary>
    /// Base64 helper methods.
    /// </summary>
    public static class Base64
    {

        #region Public methods

        /// <summary>
        /// Encodes specified string as Base64 string with padding.
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <returns>Returns Base64 encoded data with padding.</returns>
        public static string Encode(string value)
        {
            // ASCII encoding turns every non-ASCII character into '?', so Decode cannot restore
            // it.
            return Base64.Encode(Encoding.ASCII.GetBytes(value));
        }

        /// <summary>
        /// Encodes the specified array of bytes as Base64 string with padding.
        /// </summary>
        /// <param name="value">Value to encode.</param>
        /// <returns>Returns Base64 encoded array of bytes with padding.</returns>
        public static string Encode(byte[] value)
        {
            return Base64.Encode(value, 0, value.Length);
        }

        /// <summary>
        /// Encodes specfied array of the bytes in specified range
        /// as Base64 string.
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <param name="offset">Offset of the value.</param>
        /// <param name="length">Length of the value.</param>
        /// <returns>Returns encoded Base64 array of bytes with padding.</returns>
        public static string Encode(byte[] value, int offset, int length)
        {
            string encoded = Convert.ToBase64String(value, offset, length);
            // An unpadded result (input length a multiple of 3) gets one extra '=': "abc" encodes
            // to "YWJj", returned as "YWJj=". Empty input yields "=".
            if (false == encoded.EndsWith("="))
                return encoded + "=";
            return encoded;
        }

        /// <summary>
        /// Decodes specified Base64 string into regular string.
        /// </summary>
        /// <param name="value">Value to decode.</param>
        /// <returns>Decoded string.</returns>
        public static string Decode(string value)
        {
            return Encoding.ASCII.GetString(Base64.DecodeBytes(value));
        }

        /// <summary>
        /// Decodes specified array of Base64 bytes into regular array of bytes.
        /// </summary>
        /// <param name="value">Encoded value.</param>
        /// <returns>Decoded array of bytes.</returns>
        public static byte[] DecodeBytes(string value)
        {
            // Strips that extra '=': a length of 5 gives 30 bits, not a whole number of bytes, so
            // "YWJj=" becomes "YWJj"; standard lengths such as 4 or 8 are left intact.
            if (value.Length * 6 % 8 != 0)
                value = value.Substring(0, value.Length - 1);
            return Convert.FromBase64String(value);
        }
        #endregion
    }
}
