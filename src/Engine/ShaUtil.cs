using System.Security.Cryptography;
using System.Text;

namespace Engine;

/// <summary>
/// How a hash is written out.
/// </summary>
public enum DataType
{
    STRING,
}

public static class ShaUtil
{
    /// <summary>
    /// HMAC-SHA256 of the text under the key, written as hex.
    /// </summary>
    public static string HMACSHA256Encrypt(string text, string key, DataType type)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text)));
}
