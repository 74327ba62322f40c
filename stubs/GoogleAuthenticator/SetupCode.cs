// Stand-in for the GoogleAuthenticator package's SetupCode, written from its callers in src/.
namespace Google.Authenticator;

/// <summary>What an authenticator app needs to add an account: the key to type in and a QR code of the otpauth URI.</summary>
public class SetupCode
{
    internal SetupCode(string manualEntryKey, string qrCodeSetupImageUrl)
    {
        ManualEntryKey = manualEntryKey;
        QrCodeSetupImageUrl = qrCodeSetupImageUrl;
    }

    /// <summary>The secret in Base32, without padding.</summary>
    public string ManualEntryKey { get; }

    /// <summary>A <c>data:image/png;base64,...</c> QR code of the otpauth URI.</summary>
    public string QrCodeSetupImageUrl { get; }
}
