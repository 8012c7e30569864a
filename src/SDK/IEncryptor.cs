/*
 * Contract for encrypting and decrypting strings under a string key; EcryptString is the
 * encrypting method.
 */
namespace Valvavan.SDK
{
    public interface IEncryptor
    {
        string DecryptString(string key, string value);
        string EcryptString(string key, string value);
    }
}
