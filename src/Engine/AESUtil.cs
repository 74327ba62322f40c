using System.Security.Cryptography;
using System.Text;

namespace Engine;

/// <summary>
/// AES-256-CBC with PKCS7: the key is the SHA-256 of the key text, the IV the MD5 of the IV text,
/// so any setting value serves. Decrypting what does not decrypt gives "" rather than throwing.
/// </summary>
public static class AESUtil
{
    public static string EncryptBase64(this string plainText, string key, string iv)
        => Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plainText), key, iv));

    public static string DecryptBase64(this string cipherText, string key, string iv)
    {
        try
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(cipherText), key, iv));
        }
        catch (Exception)
        {
            return "";
        }
    }

    public static string EncryptHexa(string plainText, string key, string iv)
        => Convert.ToHexString(Encrypt(Encoding.UTF8.GetBytes(plainText), key, iv));

    public static string DecryptHexa(string cipherText, string key, string iv)
    {
        try
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromHexString(cipherText), key, iv));
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// File bytes to the Base64 text of their ciphertext, as stored on disk.
    /// </summary>
    public static byte[] EncryptBase64Byte(byte[] plainBytes, string key, string iv)
        => Encoding.ASCII.GetBytes(Convert.ToBase64String(Encrypt(plainBytes, key, iv)));

    public static byte[] DecryptBase64Byte(byte[] cipherBase64, string key, string iv)
    {
        try
        {
            return Decrypt(Convert.FromBase64String(Encoding.ASCII.GetString(cipherBase64)), key, iv);
        }
        catch (Exception)
        {
            return [];
        }
    }

    private static byte[] Encrypt(byte[] plain, string key, string iv)
    {
        using var aes = Create(key, iv);
        return aes.EncryptCbc(plain, aes.IV, PaddingMode.PKCS7);
    }

    private static byte[] Decrypt(byte[] cipher, string key, string iv)
    {
        using var aes = Create(key, iv);
        return aes.DecryptCbc(cipher, aes.IV, PaddingMode.PKCS7);
    }

    private static Aes Create(string key, string iv)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        aes.IV = MD5.HashData(Encoding.UTF8.GetBytes(iv));
        return aes;
    }
}
