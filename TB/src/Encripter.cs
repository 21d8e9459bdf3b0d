using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TB
{
    /// <summary>
    /// Encriptador del toolbox: Rijndael CBC con la clave derivada de la licencia o de la clave dada.
    /// </summary>
    public class Encripter
    {
        private const string SaltValue = "TB_SALT";
        private const string InitVector = "TB_IV_0123456789";
        private readonly string _lps;

        /// <summary>
        /// With an empty x the second constructor falls back to lps, so this overload always keys
        /// by lps.
        /// </summary>
        public Encripter(string lps) : this(lps, "") { }

        public Encripter(string lps, string x)
        {
            _lps = string.IsNullOrEmpty(x) ? lps : x;
        }

        /// <summary>
        /// Null or empty text returns "" without encrypting. Otherwise the output is Base64 of the
        /// CBC ciphertext, padded to whole 16-byte blocks.
        /// </summary>
        public string XE(string Txt, string eK = "")
        {
            if (string.IsNullOrEmpty(Txt)) return "";
            using (var transform = GetCipher(eK).CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(Txt);
                return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// Any failure (bad Base64, wrong key, bad padding) returns string.Empty, the same as empty
        /// input. Callers cannot tell a failure from empty text.
        /// </summary>
        public string XD(string Txt, string eK = "")
        {
            try
            {
                if (string.IsNullOrEmpty(Txt)) return "";
                using (var transform = GetCipher(eK).CreateDecryptor())
                {
                    var bytes = Convert.FromBase64String(Txt);
                    return Encoding.UTF8.GetString(transform.TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A non-empty eK overrides the instance key. Encrypt and decrypt must use the same eK,
        /// salt and IV. The 32 derived bytes give a 256-bit key.
        /// </summary>
        private RijndaelManaged GetCipher(string eK)
        {
            var password = new PasswordDeriveBytes(string.IsNullOrEmpty(eK) ? _lps ?? "" : eK, Encoding.ASCII.GetBytes(SaltValue), "SHA1", 2);
            return new RijndaelManaged() { Mode = CipherMode.CBC, Key = password.GetBytes(32), IV = Encoding.ASCII.GetBytes(InitVector) };
        }
    }
}
