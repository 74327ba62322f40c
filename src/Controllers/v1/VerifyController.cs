/*
 * Exposes an identity verification endpoint for client sessions. It validates the request,
 * forwards it to IVerifyService and returns the encrypted result, logging both the request and the
 * response.
 */
using E_KYC.API.Authorization;
using E_KYC.API.Services;
using E_KYC.DAL.Commons;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;

using FluentValidation;

using Mapster;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace E_KYC.API.Controllers.v1;

[Route("api/v1/[controller]")]
[ApiController]
public class VerifyController : BaseController
{
    private readonly IVerifyService _verifyService;
    public VerifyController(IOptions<BaseSetting> option,
        IVerifyService verifyService)
        : base(option.Value)
    {
        _verifyService = verifyService;
    }

    /// <summary>
    /// Unless a policy named Client is registered, the policy provider builds a requirement from
    /// this name; because the name is non-numeric, the handler grants it to the Client and Register
    /// roles.
    /// </summary>
    [Authorize(Policy = $"{AuthRoleName.Client}")]
    [HttpPost("IdentityVerify")]
    public async Task<string> IdentityVerify(IdentityVerifyReqModel request,
        CancellationToken cancellationToken)
    {
        Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(VerifyController), nameof(IdentityVerify), request);

        #region CheckValidation
        // No FluentValidation validator is supplied here, unlike in TokenController.
        var responseValidation = CheckValidation(request, nameof(IdentityVerify), null);
        #endregion

        if (responseValidation.Status == ResponseStatusModel.Successful)
        {
            #region Business
            var response = await _verifyService.IdentityVerify(request);
            // Unlike TokenController, this logs the whole service response, not just its status
            // fields.
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(VerifyController), nameof(IdentityVerify), response);

            return EncryptResponseString(response);
            #endregion
        }
        else
        {
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(VerifyController), nameof(IdentityVerify), responseValidation);
            return EncryptResponseString(responseValidation);
        }
    }
}
