namespace E_KYC.DAL.Settings;

public class BaseSetting
{
    public string EncryptionKey { get; set; } = string.Empty;
    public string EncryptionIV { get; set; } = string.Empty;
    public string EncryptionKeyBase64 { get; set; } = string.Empty;
    public string EncryptionIVBase64 { get; set; } = string.Empty;
    public string PrivateKey { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// The front end's address; invitation links redirect to its sign-up page, and password reset links must lie under it.
    /// </summary>
    public string ClientSideDomain { get; set; } = string.Empty;
    public string OTPEmail { get; set; } = string.Empty;
    public string OTPEmailPass { get; set; } = string.Empty;
    public string OTPEmailHost { get; set; } = string.Empty;
    public int OTPEmailPort { get; set; }
    public bool OTPEmailSSL { get; set; }
}

public class JwtSetting
{
    public string Key { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
}
