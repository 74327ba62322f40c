/*
 * Supplies the helpers the v1 controllers call around their service calls. CheckValidation decides
 * whether an action may proceed, and EncryptResponseString turns any response into the encrypted
 * text the actions return. ProcessFileTransferAsync unpacks a typed request from the JSON carried
 * in a file transfer's Data. VerifyToken checks a JWT that arrives outside the Authorization
 * header. The only state is the BaseSetting passed in by each subclass constructor, whose key and
 * IV encrypt every response.
 */
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using Engine;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Text.Json;

namespace E_KYC.API.Controllers.v1;

/// <summary>
/// Validation, the encrypted answers and the token checks that every controller shares.
/// </summary>
public abstract class BaseController : ControllerBase
{
    protected readonly BaseSetting _baseSetting;

    protected BaseController(BaseSetting baseSetting)
    {
        _baseSetting = baseSetting;
    }

    /// <summary>
    /// 200 when the request is there and passes the validator (when one is given), else 400 with the messages.
    /// </summary>
    protected BaseResponseModel CheckValidation<T>(T request, string methodName, IValidator<T>? validator = null)
    {
        // A missing body is reported as InvalidRequest, distinct from the InvalidInput used for
        // validator failures.
        if (request == null)
        {
            return new BaseResponseModel { Status = ResponseStatusEnum.BadRequest, ErrorCode = APIErrorCode.InvalidRequest, Message = $"{methodName}: request is required" };
        }

        // With no validator, result stays null and the request passes; with one, two failures "A"
        // and "B" become the message "A; B".
        var result = validator?.Validate(request);
        if (result != null && !result.IsValid)
        {
            return new BaseResponseModel
            {
                Status = ResponseStatusEnum.BadRequest,
                ErrorCode = APIErrorCode.InvalidInput,
                Message = string.Join("; ", result.Errors.Select(x => x.ErrorMessage))
            };
        }

        return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
    }

    /// <summary>
    /// Serializing by the runtime type keeps the properties of derived response types; response
    /// must not be null, since GetType is called on it.
    /// </summary>
    protected string EncryptResponseString(object response)
        => AESUtil.EncryptBase64(JsonSerializer.Serialize(response, response.GetType(), JsonSerializerOptions.Web), _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);

    /// <summary>
    /// The inner request that a file transfer's Data holds.
    /// </summary>
    protected Task<ContentResponseModel<T>> ProcessFileTransferAsync<T>(FileTransferRequestModel request)
    {
        try
        {
            // A null request or null Data becomes an empty string, which fails to parse and lands
            // in the catch; the JSON text null parses to null for reference types and also ends in
            // 400.
            var data = JsonSerializer.Deserialize<T>(request?.Data ?? "", JsonSerializerOptions.Web);
            if (data != null)
            {
                return Task.FromResult(new ContentResponseModel<T>(ResponseStatusEnum.OK, ResponseMessage.Success, data));
            }
        }
        catch (JsonException)
        {
        }

        // Only JsonException is swallowed; other exceptions propagate. Both results are
        // already-completed tasks, as no asynchronous work is done.
        return Task.FromResult(new ContentResponseModel<T>(ResponseStatusEnum.BadRequest, "Invalid data", default, APIErrorCode.InvalidInput));
    }

    /// <summary>
    /// Validates a JWT passed outside the Authorization header (signature, issuer, audience, lifetime).
    /// </summary>
    protected (bool, JwtSecurityToken?) VerifyToken(string token)
    {
        // JwtSetting is resolved per call from the request's services, because the constructor
        // receives only BaseSetting.
        var jwtSetting = HttpContext.RequestServices.GetRequiredService<IOptions<JwtSetting>>().Value;
        try
        {
            // MapInboundClaims = false keeps claim types as written in the token; the default
            // parameters also check lifetime, and the audience must be exactly "fe".
            new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = jwtSetting.Issuer,
                ValidAudience = "fe",
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwtSetting.Key)),
            }, out var validated);
            // The as-cast yields null if the handler produced another token type, so callers test
            // Item2 as well.
            return (true, validated as JwtSecurityToken);
        }
        catch (Exception)
        {
            // Any validation failure, such as an expired token, a bad signature or a malformed
            // string, gives (false, null).
            return (false, null);
        }
    }
}
