/*
 * Encrypts and decrypts strings with Rijndael in CBC mode and a 256-bit key derived from a
 * passphrase, with Base64 text as the cipher form. XE and XD build the passphrase from KeyPrefix
 * plus the caller's key or, when none is given, the instance's default key. They then call the
 * private Encrypt or DeCrypt, which share the same derivation, so text from XE reverses only under
 * the same passphrase in XD. Both public methods turn any exception into an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dll.Shared.norraRix.MobileApps.Helpers
{
    public class EncriptionHelper
    {
        public EncriptionHelper() { }

        /// <summary>
        /// Salt and IV are fixed, so equal text under an equal passphrase always gives equal cipher
        /// text.
        /// </summary>
        private const string KeyPrefix = "KEY_PREFIX_PLACEHOLDER";
        private const string SaltValue = "SALT_PLACEHOLDER";
        /// <summary>
        /// Encoded as ASCII this must be 16 bytes, the Rijndael block size used here, or creating
        /// the transform throws.
        /// </summary>
        private const string InitVector = "IV_PLACEHOLDER16";

        /// <summary>
        /// Passphrase suffix used when XE or XD receive no key.
        /// </summary>
        private string key = Constants.KeyConstants.internalProductsIdentifierV2;

        public string XE(string Txt, string eK = "")
        {
            try
            {
                // Null or empty input returns "" without encrypting; when the text ends with
                // Environment.NewLine, only its last character is dropped.
                if (String.IsNullOrEmpty(Txt)) return "";
                if (Txt.EndsWith(Environment.NewLine)) Txt = Txt.Remove(Txt.Length - 1);
                string pK = string.Format("{0}{1}", KeyPrefix, key);

                // A null eK also takes this branch and formats as empty, leaving KeyPrefix alone
                // as the passphrase.
                if (eK != "")
                    pK = string.Format("{0}{1}", KeyPrefix, eK);

                return Encrypt(Txt, pK);
            }
            catch
            {
                // Any failure returns "", which callers cannot tell apart from the result for
                // empty input.
                return string.Empty;
            }
        }

        public string XD(string Txt, string eK = "")
        {
            try
            {
                if (String.IsNullOrEmpty(Txt)) return "";
                if (Txt.EndsWith(Environment.NewLine)) Txt = Txt.Remove(Txt.Length - 1);
                string pK = string.Format("{0}{1}", KeyPrefix, key);

                if (eK != "")
                    pK = string.Format("{0}{1}", KeyPrefix, eK);

                // Invalid Base64 makes Convert.FromBase64String throw, which is returned as "".
                return DeCrypt(Txt, pK);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string Encrypt(string OrgTxt, string Key = "CRYPTER")
        {
            // A passphrase without KeyPrefix returns "" instead of encrypting.
            if (!Key.StartsWith(KeyPrefix))
            {
                return string.Empty;
            }

            string hashAlgorithm = "SHA1";
            int passwordIterations = 2;
            int keySize = 256;

            var initVectorBytes = Encoding.ASCII.GetBytes(InitVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(SaltValue);
            var plainTextBytes = Encoding.UTF8.GetBytes(OrgTxt);

            // SHA1, 2 iterations and the fixed salt; requesting 256 / 8 = 32 bytes gives the
            // 256-bit key.
            var password = new PasswordDeriveBytes(Key, saltValueBytes, hashAlgorithm, passwordIterations);
            var keyBytes = password.GetBytes(keySize / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // FlushFinalBlock writes the final padded block, so ToArray must come after it
                    // or the cipher text would lack its last block.
                    cryptoStream.FlushFinalBlock();
                    var cipherTextBytes = memoryStream.ToArray();
                    memoryStream.Close();
                    cryptoStream.Close();
                    var cipherText = Convert.ToBase64String(cipherTextBytes);
                    encryptor.Dispose();
                    memoryStream.Dispose();
                    cryptoStream.Dispose();
                    return cipherText;
                }
            }
        }

        private static string DeCrypt(string CryptoTxt, string Key = "DECRYPTER")
        {
            if (!Key.StartsWith(KeyPrefix))
            {
                return string.Empty;
            }
            string hashAlgorithm = "SHA1";
            int passwordIterations = 2;
            int keySize = 256;

            var initVectorBytes = Encoding.ASCII.GetBytes(InitVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(SaltValue);
            var cipherTextBytes = Convert.FromBase64String(CryptoTxt);
            var password = new PasswordDeriveBytes(Key, saltValueBytes, hashAlgorithm, passwordIterations);
            var keyBytes = password.GetBytes(keySize / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC };
            var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

            using (var memoryStream = new MemoryStream(cipherTextBytes))
            {
                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    // Padding only adds bytes, so the plaintext never exceeds the cipher text
                    // length and this buffer is large enough. The loop reads until the stream
                    // returns 0, and only the bytes read are decoded.
                    var plainTextBytes = new byte[cipherTextBytes.Length];
                    int decryptedByteCount = 0, read;
                    while ((read = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0) decryptedByteCount += read;
                    memoryStream.Close();
                    cryptoStream.Close();
                    var plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                    decryptor.Dispose();
                    memoryStream.Dispose();
                    cryptoStream.Dispose();
                    return plainText;
                }
            }
        }
    }
}
