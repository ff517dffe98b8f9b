using System;
using System.Security.Cryptography;
using System.Text;

namespace PelsaRix.Client.Shared.Services
{
    /// <summary>
    /// AES with a key and IV fixed for the program, so the same text always encrypts to the same
    /// Base64 string: the hardware hash of a machine stays the same from one sign-in to the next.
    /// It disguises the hardware details; it is not meant to keep a secret.
    /// </summary>
    public class EncryptionService : IEncryptionService
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("PelsaRix.Client.HardwareIdentity"));
        private static readonly byte[] IV = MD5.HashData(Encoding.UTF8.GetBytes("PelsaRix.Client.HardwareIdentity"));

        public string Encrypt(string toEncrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                var data = Encoding.UTF8.GetBytes(toEncrypt ?? string.Empty);
                return Convert.ToBase64String(aes.EncryptCbc(data, IV));
            }
        }

        public string Decrypt(string toDecrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                var data = Convert.FromBase64String(toDecrypt);
                return Encoding.UTF8.GetString(aes.DecryptCbc(data, IV));
            }
        }
    }
}
