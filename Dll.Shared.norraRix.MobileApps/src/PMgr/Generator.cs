using System;
using System.Security.Cryptography;
using System.Text;

namespace PMgr
{
    public static class Generator
    {
        /// <summary>
        /// Codigo de soporte de 6 numeros: derivado de la clave y del minuto dado, asi quien tenga el mismo generador lo puede calcular.
        /// </summary>
        public static string GTP4A(string key, DateTime moment)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(moment.ToString("yyyyMMddHHmm")));
                int offset = hash[hash.Length - 1] & 0x0F;
                int code = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
                return (code % 1000000).ToString("D6");
            }
        }
    }
}
