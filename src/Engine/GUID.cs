using System.Security.Cryptography;

namespace Engine;

public static class GUID
{
    private const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// A random code of letters and digits.
    /// </summary>
    public static string GetRandomCode(int length) => RandomNumberGenerator.GetString(Alphanumeric, length);

    /// <summary>
    /// The first characters of a new Guid, without dashes.
    /// </summary>
    public static string GetGUID(int length) => Guid.NewGuid().ToString("N")[..length];
}
