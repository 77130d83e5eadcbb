using System;
using System.Security.Cryptography;
using System.Text;

namespace QuariRel.Windows
{
    /// <summary>Şifre diskte düz yazı durmaz; aynı Windows hesabında çözülebilecek şekilde (DPAPI) saklanır.</summary>
    public static class Secrets
    {
        /// <summary>
        /// Extra entropy means other programs under the same account need this value as well to
        /// decrypt.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuariRel/1");

        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText)) return string.Empty;
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception) { return string.Empty; }   // farklı Windows hesabı ya da bozuk değer: yeniden giriş gerekir
        }
    }
}
