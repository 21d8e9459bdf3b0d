using System;
using System.Security.Cryptography;
using System.Text;

namespace jalmeRo
{
    public static class _Constantes
    {
        /// <summary>
        /// Clave de token de un producto: derivada de la clave del producto y del producto, siempre la misma para ambos.
        /// </summary>
        public static string GetATFT(string productKey, _Tipos.Product_Data product)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{productKey}|{(int)product}"));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "");
            }
        }
    }
}
