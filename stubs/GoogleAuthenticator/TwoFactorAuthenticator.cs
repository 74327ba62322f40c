// Stand-in for the GoogleAuthenticator package's TwoFactorAuthenticator, written from its callers in src/.
using System.Text;
using OtpNet;
using QRCoder;

namespace Google.Authenticator;

/// <summary>TOTP (RFC 6238: SHA-1, 6 digits, 30 s) setup codes and PIN checks; the secret is UTF-8 text (the callers pass secretIsBase32 false).</summary>
public class TwoFactorAuthenticator
{
    /// <summary>
    /// The setup code for <paramref name="accountSecretKey"/>: its Base32 form and a PNG QR code of
    /// <c>otpauth://totp/{issuer}:{account}?secret={base32}&amp;issuer={issuer}</c>.
    /// </summary>
    public SetupCode GenerateSetupCode(string issuer, string accountTitleNoSpaces, string accountSecretKey,
        bool secretIsBase32, int qrPixelsPerModule)
    {
        var base32 = Base32Encoding.ToString(Encoding.UTF8.GetBytes(accountSecretKey ?? "")).TrimEnd('=');

        var account = Uri.EscapeDataString((accountTitleNoSpaces ?? "").Replace(" ", ""));
        var issuerEscaped = Uri.EscapeDataString(issuer ?? "");
        var uri = $"otpauth://totp/{issuerEscaped}:{account}?secret={base32}&issuer={issuerEscaped}";

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(Math.Max(1, qrPixelsPerModule));

        return new SetupCode(base32, "data:image/png;base64," + Convert.ToBase64String(png));
    }

    /// <summary>True when <paramref name="twoFactorCodeFromClient"/> is the 6-digit TOTP of the secret for now, or one step before or after.</summary>
    public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, bool secretIsBase32)
    {
        var pin = (twoFactorCodeFromClient ?? "").Trim();
        if (pin.Length != 6 || !pin.All(char.IsAsciiDigit) || string.IsNullOrEmpty(accountSecretKey))
            return false;

        var totp = new Totp(Encoding.UTF8.GetBytes(accountSecretKey), step: 30, mode: OtpHashMode.Sha1, totpSize: 6);
        return totp.VerifyTotp(pin, out _, new VerificationWindow(previous: 1, future: 1));
    }
}
