using System;
using System.Security.Cryptography;
using System.Text;

namespace PelsaRix.Client.Shared.Helpers
{
    /// <summary>
    /// Encrypts text with Windows data protection for the current user, so only this user on this
    /// machine can read it back. The result is Base64 text.
    /// </summary>
    public static class DataProtectionHelper
    {
        public static string Encrypt(string plainText)
        {
            var data = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string encryptedText)
        {
            var data = Convert.FromBase64String(encryptedText);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
        }
    }
}
