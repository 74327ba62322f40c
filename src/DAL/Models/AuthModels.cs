/*
 * Request bodies for admin and client login, two-factor codes, password reset and change, and
 * token checks. It also holds audit-trail and notification requests, and the payload that is
 * encrypted into an invitation link's p parameter.
 */
using E_KYC.DAL.Enum;
using System.IdentityModel.Tokens.Jwt;

namespace E_KYC.DAL.Models;

public class LoginRequestModel : BaseRequestModel
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class Auth2FAVerifyRequestModel : BaseRequestModel
{
    public string verify_code { get; set; } = string.Empty;
}

public class ClientLoginRequestModel : BaseRequestModel
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class ResetPassReqModel : BaseRequestModel
{
    public string Email { get; set; } = string.Empty;
    public string ChangePassUrl { get; set; } = string.Empty;
}

public class ChangePassReqModel : BaseRequestModel
{
    public string Param { get; set; } = string.Empty;
    public string NewPass { get; set; } = string.Empty;
}

public class TokenRequestModel : BaseRequestModel
{
    public string Id { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
}

/// <summary>
/// What an invitation link's p parameter carries, encrypted.
/// </summary>
public class LinkEncryptModel : BaseModel
{
    /// <summary>
    /// With no parameterless constructor, deserializing this model has to match the expDate and
    /// urlCode parameters by name.
    /// </summary>
    public LinkEncryptModel(long expDate, string urlCode)
    {
        ExpDate = expDate;
        UrlCode = urlCode;
    }

    public long ExpDate { get; set; }
    public string UrlCode { get; set; }
}

public class AddAuditTrailRequestModel : BaseRequestModel
{
    public ActionTypeEnum ActionType { get; set; }
    /// <summary>
    /// Action and Role are plain enums, so an omitted value binds as zero. Zero is no ActionEnum
    /// member, since those start at 1, and it is guest for UserTypeEnum.
    /// </summary>
    public ActionEnum Action { get; set; }
    public UserTypeEnum Role { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Both System.Text.Json and Newtonsoft.Json skip this token, so ToJson output never contains
    /// it and a request body can't set it.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public JwtSecurityToken? SecurityToken { get; set; }
}

public class GetAuditTrailsRequestModel : ListRequestModel
{
}

public class GetNotificationList : ListRequestModel
{
}

public class AddNotificationRequestModel : BaseRequestModel
{
    public Guid ClientId { get; set; }
    public string Message { get; set; } = string.Empty;
}
