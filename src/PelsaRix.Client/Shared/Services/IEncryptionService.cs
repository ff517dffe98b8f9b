/*
 * Contract with one string-to-string method each for encrypting and decrypting.
 */
namespace PelsaRix.Client.Shared.Services
{
    public interface IEncryptionService
    {
        string Decrypt(string toDecrypt);

        string Encrypt(string toEncrypt);
    }
}
