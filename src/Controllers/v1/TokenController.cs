/*
 * Exposes a text endpoint that validates a token request, asks ITokenService for a token and
 * returns the outcome as an encrypted string. When validation fails, the service is skipped and
 * the validation response is returned instead. Both paths log the response before encrypting it.
 */
using E_KYC.API.Filters;
using E_KYC.API.Services;
using E_KYC.DAL.Commons;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;

using FluentValidation;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

using Newtonsoft.Json;

using Serilog;

using System.Text.Json;

namespace E_KYC.API.Controllers.v1;

/// <summary>
/// DecryptionFilter is resolved from dependency injection and runs around every action on this
/// controller.
/// </summary>
[Route("api/v1/[controller]")]
[ApiController]
[ServiceFilter(typeof(DecryptionFilter))]
public class TokenController : BaseController
{
    private readonly ITokenService _tokenService;
    public TokenController(IOptions<BaseSetting> option,
        ITokenService tokenService)
        : base(option.Value)
    {
        _tokenService = tokenService;
    }

    /// <summary>
    /// For client login if verify is passed before.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [Consumes("text/plain")]
    [Produces("text/plain")]
    [HttpPost("authorize")]
    public async Task<string> GetAuthorizeToken(TokenRequestModel request,
        [FromServices] IValidator<TokenRequestModel> validator)
    {
        Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(TokenController), nameof(GetAuthorizeToken), request);

        // The injected FluentValidation validator goes to the base check, and only a Successful
        // status reaches the service.
        var responseValidation = CheckValidation(request, nameof(GetAuthorizeToken), validator);
        if (responseValidation.Status == ResponseStatusModel.Successful)
        {
            #region Business

            var response = await _tokenService.RequestToken(request);

            #endregion

            // Only the status, message and error code are logged, which keeps the issued token
            // content out of the log.
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(TokenController), nameof(GetAuthorizeToken), new { response.Status, response.Message, response.ErrorCode });
            return EncryptResponseString(response);
        }
        else
        {
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(TokenController), nameof(GetAuthorizeToken), responseValidation);
            return EncryptResponseString(responseValidation);
        }
    }
}
