using System.Security.Cryptography;
using System.Text;

namespace Engine;

/// <summary>
/// How a hash is written out.
/// </summary>
public enum DataType
{
    STRING,
    BASE64,
}

public static class ShaUtil
{
    /// <summary>
    /// HMAC-SHA256 of the text under the key, as hex (STRING) or Base64.
    /// </summary>
    public static string HMACSHA256Encrypt(string text, string key, DataType type)
    {
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text));
        return type == DataType.BASE64 ? Convert.ToBase64String(hash) : Convert.ToHexString(hash);
    }
}
