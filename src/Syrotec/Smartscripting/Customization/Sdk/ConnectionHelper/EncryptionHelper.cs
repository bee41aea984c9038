/*
 * Encrypts and decrypts strings with Rijndael using a 128-bit key and block, CBC and PKCS7, which
 * makes it AES-compatible, and carries ciphertext as an uppercase hex string. The static
 * constructor derives the key once from the configured TokenSecret, so output round-trips only
 * between processes sharing that secret. Decrypt expects exactly the hex form that Encrypt
 * produces.
 */
#region Using directives
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    public static class EncryptionHelper
    {
        #region Private Members

        private static readonly byte[] _keyAndIvBytes;
        private static readonly RijndaelManaged _cryptoAlgorithm;

        #endregion

        #region Constructors

        static EncryptionHelper()
        {
            // Takes the first 16 characters of TokenSecret, so a shorter secret throws here and
            // the type fails to initialize. For ASCII characters this gives 16 bytes, matching the
            // 128-bit key, and the same array also serves as the IV in both directions.
            _keyAndIvBytes = Encoding.UTF8.GetBytes(ConfigurationManager.ServerConfiguration.TokenSecret.Substring(0, 16));
            _cryptoAlgorithm = new RijndaelManaged
            {
                Padding = PaddingMode.PKCS7,
                Mode = CipherMode.CBC,
                KeySize = 128,
                BlockSize = 128
            };
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Encrypts the given <c>inputText</c> using a Rijndael crypto algorithm
        /// <para>A <c>KeySize</c> and <c>BlockSize</c> of 128 is the only supported value between 128, 192 and 256 to be in sync with "Syrotec.SmartScripting.WebDialogBridge".
        /// </para>
        ///  </summary>
        /// <param name="inputText">Input text to be encrypted.</param>
        /// <returns>Encrypted text.</returns>
        /// 
        public static string Encrypt(string inputText)
        {
            var inputBytes = Encoding.UTF8.GetBytes(inputText);

            byte[] encryptedBytes;
            using (var ms = new MemoryStream())
            using (var cs = new CryptoStream(ms, _cryptoAlgorithm.CreateEncryptor(_keyAndIvBytes, _keyAndIvBytes), CryptoStreamMode.Write))
            {
                cs.Write(inputBytes, 0, inputBytes.Length);
                // Writes the PKCS7-padded final block, without which ms would lack the last block.
                // Output is always a multiple of 16 bytes: 5 input bytes give 16, and 16 give 32
                // because a full padding block is added.
                cs.FlushFinalBlock();

                encryptedBytes = ms.ToArray();
            }

            return ByteArrayToHexString(encryptedBytes);
        }

        /// <summary>
        /// Decrypts the given <c>text</c> using a Rijndael crypto algorithm
        /// <para>A <c>KeySize</c> and <c>BlockSize</c> of 128 is the only supported value between 128, 192 and 256 to be in sync with "Syrotec.SmartScripting.WebDialogBridge".
        /// </para>
        ///  </summary>
        /// <param name="text">Input text to be decrypted.</param>
        /// <returns>Decrypted text.</returns>
        /// 
        public static string Decrypt(string text)
        {
            var inputBytes = StringToByteArray(text);

            string outputString;
            using (var ms = new MemoryStream(inputBytes))
            using (var cs = new CryptoStream(ms, _cryptoAlgorithm.CreateDecryptor(_keyAndIvBytes, _keyAndIvBytes), CryptoStreamMode.Read))
            using (var sr = new StreamReader(cs))
            {
                // StreamReader decodes as UTF-8 by default, matching Encrypt. A wrong key or
                // altered ciphertext normally fails the padding check and throws
                // CryptographicException.
                outputString = sr.ReadToEnd();
            }

            return outputString;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Converts a byte-array into an hex string.
        /// </summary>
        ///
        /// <param name="ba">
        /// the byte array
        /// </param>
        ///
        /// <returns>
        /// the converted string
        /// </returns>
        private static string ByteArrayToHexString(byte[] ba)
        {
            // BitConverter produces pairs such as "1A-2B"; removing the dashes yields "1A2B", two
            // uppercase digits per byte.
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// Converts a string into a byte-array.
        /// </summary>
        ///
        /// <param name="hex">
        /// the string to be converted
        /// </param>
        ///
        /// <returns>
        /// the corresponding byte array
        /// </returns>
        private static byte[] StringToByteArray(string hex)
        {
            // Parses each pair that starts at an even index in base 16, so "1A2B" becomes {0x1A,
            // 0x2B}, and either letter case is accepted. An odd-length string throws because the
            // last Substring runs past the end.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }
        #endregion
    }
}
