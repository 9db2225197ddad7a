using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Renvetec.Core
{
    /// <summary>
    /// Encryption helper class. 
    /// Simplifies headache <see cref="SymmetricAlgorithm"/> classes.
    /// </summary>
    public class Encryption
    {

        #region Type member
        private readonly SymmetricAlgorithm _algorithm;
        /// <summary>
        /// Default encryption implementation.
        /// </summary>
        public static readonly Encryption Default = new Encryption("Default", "Default");
        #endregion

        #region C-tor
        /// <summary>
        /// Creates new instance of the <see cref="Encryption"/> class.
        /// </summary>
        /// <param name="key">The key to create <see cref="Key"/></param>
        /// <param name="iv">The initialization vector to create <see cref="IV"/></param>
        public Encryption(string key, string iv)
        {
            ArgHelper.AssertNotNullOrEmpty(key, "key");
            ArgHelper.AssertNotNullOrEmpty(iv, "iv");

            // The same MD5 instance hashes both strings; ComputeHash starts fresh on each call.
            // With Rijndael's default 128-bit block and 256-bit key, the IV is the 16-byte hash of
            // iv and the key is the hash of key right-aligned after 16 zero bytes.
            using(MD5 md5 = MD5.Create())
            {
                this._algorithm = Rijndael.Create();
                this._algorithm.IV = Encryption.MakeKey(iv, this.Algorithm.BlockSize / 8, md5);
                this._algorithm.Key = Encryption.MakeKey(key, this.Algorithm.KeySize / 8, md5);
            }
        }

        /// <summary>
        /// Creates new instance of the <see cref="Encryption"/> class.
        /// </summary>
        /// <param name="algorithm">The cryptographic service provider to perform encryption and decryption.</param>
        public Encryption(SymmetricAlgorithm algorithm)
        {
            // The caller's instance is used as given, including its current Key and IV.
            ArgHelper.AssertNotNull(algorithm, "algorithm");
            this._algorithm = algorithm;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Encrypts specified plain text.
        /// </summary>
        /// <param name="text">Plain text to encrypt.</param>
        /// <returns>Returns the encrypted text.</returns>
        public string Encrypt(string text)
        {
            //convert the text data to byte array
            byte[] data = Encoding.Default.GetBytes(text);
            // Encrypt, Decrypt and MakeKey all use Encoding.Default, so text and keys round-trip
            // only where that encoding is the same, and characters it cannot represent are lost.
            // FlushFinalBlock must run before ToArray or the padded last block is missing. The
            // output is standard Base64 without the extra '=' that the Base64 class adds, and
            // Decrypt expects exactly that.
            using (ICryptoTransform trans = this.Algorithm.CreateEncryptor())
                //create a memory stream
                using (MemoryStream memStream = new MemoryStream())
                    //create a crypto stream using the memory stream and crypto provider
                    using (CryptoStream cryStream = new CryptoStream(memStream, trans, CryptoStreamMode.Write))
                    {
                        //write the encrypted data to the memory stream
                        cryStream.Write(data, 0, data.Length);
                        //flush the final block of data and start a new block
                        cryStream.FlushFinalBlock();
                        
                        //return the converted memory stream data as a string 
                        return Convert.ToBase64String(memStream.ToArray());
                    }
        }

        /// <summary>
        /// Decrypts specified crypted string.
        /// </summary>
        /// <param name="text">Encrypted text to decrypt.</param>
        /// <returns>Returns the decrypted text.</returns>
        public string Decrypt(string text)
        {
            //convert the data string to an array of data
            byte[] data = Convert.FromBase64String(text);
            // A wrong key or IV, or altered data, usually surfaces as CryptographicException while
            // ReadToEnd checks the padding; malformed Base64 fails earlier with FormatException.
            using (ICryptoTransform trans = this.Algorithm.CreateDecryptor())
                //create the memory stream to store the encrypted data
                using (MemoryStream memStream = new MemoryStream(data, 0, data.Length))
                    //create crypto stream 
                    using (CryptoStream cryStream = new CryptoStream(memStream, trans, CryptoStreamMode.Read))
                        //read the decrypted data out of the crypto stream 
                        using (StreamReader reader = new StreamReader(cryStream, Encoding.Default))
                            return reader.ReadToEnd();
        }

        /// <summary>
        /// Creates a key of specified size using specified hash algorithm.
        /// </summary>
        /// <param name="text">Seed value for the key.</param>
        /// <param name="size">Size of the key.</param>
        /// <param name="hash">Hash algorithm to use.</param>
        /// <returns>Generated key value.</returns>
        public static byte[] MakeKey(string text, int size, HashAlgorithm hash)
        {
            //use the hash algorithm to compute the hash of the string
            byte[] data = hash.ComputeHash(Encoding.Default.GetBytes(text));
            if (size == data.Length)
                return data;

            // Hash fitted to size: a larger size right-aligns the hash after leading zeros (a
            // 16-byte MD5 into 32 bytes fills 16..31); a smaller size keeps only the last size
            // bytes. A negative size throws when the buffer is allocated.
            byte[] key = new byte[size];
            //clear the buffer
            Array.Clear(key, 0, key.Length);
            //copy the computed hash into the buffer
            if (size > data.Length)
                Array.Copy(data, 0, key, size - data.Length, data.Length);
            else
                Array.Copy(data, data.Length - size, key, 0, size);
            return key;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Gets the cryptographic service provider to perform cryptography operations.
        /// </summary>
        public SymmetricAlgorithm Algorithm { get { return this._algorithm; } }
        #endregion
    }
}
