/*
 * Exposes HTTP POST endpoints for admin and client sign-in, self-info lookup, two-factor
 * authentication and password reset and change, and every action follows the same pipeline. An
 * action logs the incoming call, runs CheckValidation from BaseController on the bound model, and
 * calls the matching IAuthService method only when the returned status is SUCCESS. The service
 * result, or the failed validation result, is then logged and passed through
 * EncryptResponseString, so every action returns a string rather than a model. The only state the
 * actions share is the injected service and the settings handed to the base class.
 */
using E_KYC.API.Filters;
using E_KYC.API.Services;
using E_KYC.API.ViewModel;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Serilog;

namespace E_KYC.API.Controllers.v1
{
    /// <summary>
    /// The route resolves to api/v1/Auth. The class-level Authorize applies to every action not
    /// marked AllowAnonymous, and ServiceFilter resolves DecryptionFilter from the dependency
    /// injection container, so that filter must be registered as a service for any action here to
    /// run.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [ServiceFilter(typeof(DecryptionFilter))]
    public class AuthController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and used by every action; all of the business work for these
        /// endpoints sits behind this interface.
        /// </summary>
        private readonly IAuthService _authService;

        /// <summary>
        /// The options value is unwrapped here and handed to BaseController, which supplies
        /// CheckValidation and EncryptResponseString.
        /// </summary>
        public AuthController(IOptions<BaseSetting> option, IAuthService authService)
            : base(option.Value)
        {
            _authService = authService;
        }

        #region Admin

        /// <summary>
        /// API đăng Admin đăng nhập hệ thống
        /// </summary>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost("Admin/Login")]
        [Produces("text/plain")]
        [Consumes("text/plain")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<string> AdminLogin(LoginRequestModel request, [FromServices] IValidator<LoginRequestModel> validator)
        {
            // Only the controller and method names are logged on entry; the login model itself is
            // not written, unlike in the self-info and 2FA actions below.
            Log.Information("[{@Controller}][{@Method}][Request]", nameof(AuthController), nameof(AdminLogin));

            // The injected FluentValidation validator is passed through so the login model's rules
            // are applied, and the returned result doubles as the response body when validation
            // fails.
            var validationRessult = this.CheckValidation<LoginRequestModel>(request, nameof(AdminLogin), validator);
            // Any status other than SUCCESS takes the else branch, so the service is never called
            // after a failed check.
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                // The validated model goes to the service unchanged. The returned model is logged
                // with Serilog's @ destructuring, so its properties reach the log before the
                // response is encrypted.
                var result = await this._authService.AdminLogin(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(AdminLogin), result);
                // Encryption happens here inside the action, which is why the return type is
                // string; the Produces and Consumes attributes above declare text/plain for this
                // endpoint only.
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(AdminLogin), validationRessult);
                // A failed validation goes through the same encryption as a success, so callers
                // decode one format whatever the outcome.
                return this.EncryptResponseString(validationRessult);
            }
        }

        /// <summary>
        /// API get thông tin self Admin đang đăng nhập hệ thống
        /// </summary>
        /// <returns></returns>
        [HttpPost("Admin/GetSelfInfo")]
        public async Task<string> GetSelfInfo(BaseRequestModel request, [FromServices] IValidator<BaseRequestModel> validator)
        {
            // Unlike the login actions, the whole request model is destructured into the entry log
            // line here.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AuthController), nameof(GetSelfInfo), request);

            var validationRessult = this.CheckValidation<BaseRequestModel>(request, nameof(GetSelfInfo));
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                // The service method takes no arguments, so nothing from the request model reaches
                // it; validation only decides whether the call happens.
                var result = await this._authService.GetSelfInfo();
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(GetSelfInfo), result);
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(GetSelfInfo), validationRessult);
                return this.EncryptResponseString(validationRessult);
            }
        }

        /// <summary>
        /// API gửi các thông tin admin đăng nhập 2FA
        /// </summary>
        /// <returns></returns>
        [HttpPost("Admin/Auth2FA")]
        public async Task<string> Auth2FA(BaseRequestModel request, [FromServices] IValidator<BaseRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AuthController), nameof(Auth2FA), request);

            var validationRessult = this.CheckValidation<BaseRequestModel>(request, nameof(Auth2FA));
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                // As with GetSelfInfo, the request model is checked but not passed on, and the
                // service call takes no arguments.
                var result = await this._authService.Auth2FA();
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(Auth2FA), result);
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(Auth2FA), validationRessult);
                return this.EncryptResponseString(validationRessult);
            }
        }

        /// <summary>
        /// API Verify 2AF
        /// </summary>
        /// <param name="request"></param>
        /// <param name="validator"></param>
        /// <returns></returns>
        [HttpPost("Admin/Auth2FA/Verify")]
        public async Task<string> Auth2FAVerify(Auth2FAVerifyRequestModel request, [FromServices] IValidator<Auth2FAVerifyRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AuthController), nameof(Auth2FAVerify), request);

            var validationRessult = this.CheckValidation<Auth2FAVerifyRequestModel>(request, nameof(Auth2FAVerify));
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                // Among the admin 2FA actions, this is the only one that hands its request model
                // to the service.
                var result = await this._authService.VerifyAuthenticate(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(Auth2FAVerify), result);
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(Auth2FAVerify), validationRessult);
                return this.EncryptResponseString(validationRessult);
            }
        }


        #endregion Admin

        #region Client

        /// <summary>
        /// API đăng Client đăng nhập hệ thống
        /// </summary>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost("Client/Login")]
        public async Task<string> ClientLogin(ClientLoginRequestModel request, [FromServices] IValidator<ClientLoginRequestModel> validator)
        {
            // As with AdminLogin, the login model is kept out of the entry log line, but this
            // action declares no Produces or Consumes attributes.
            Log.Information("[{@Controller}][{@Method}][Request]", nameof(AuthController), nameof(ClientLogin));

            var validationRessult = this.CheckValidation<ClientLoginRequestModel>(request, nameof(ClientLogin), validator);
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                var result = await this._authService.ClientLogin(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ClientLogin), result);
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ClientLogin), validationRessult);
                return this.EncryptResponseString(validationRessult);
            }
        }

        /// <summary>
        /// API get thông tin self Client đang đăng nhập hệ thống
        /// </summary>
        /// <returns></returns>
        [HttpPost("Client/GetSelfInfo")]
        public async Task<string> ClientGetSelfInfo(BaseRequestModel request, [FromServices] IValidator<BaseRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AuthController), nameof(ClientGetSelfInfo), request);

            var validationRessult = this.CheckValidation<BaseRequestModel>(request, nameof(ClientGetSelfInfo));
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                // This is the client counterpart of GetSelfInfo and calls ClientGetSelfInfo with
                // no arguments. Because the action has no AllowAnonymous, the class-level
                // Authorize still applies.
                var result = await this._authService.ClientGetSelfInfo();
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ClientGetSelfInfo), result);
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ClientGetSelfInfo), validationRessult);
                return this.EncryptResponseString(validationRessult);
            }
        }

        /// <summary>
        /// API get, đổi mật khẩu client đang đăng nhập hệ thống
        /// </summary>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost("Client/ResetPass")]
        public async Task<string> ResetPass(ResetPassReqModel request, [FromServices] IValidator<ResetPassReqModel> validator)
        {
            // AllowAnonymous lets this run without an authenticated user, and the full reset model
            // is logged here, unlike in the login actions and ChangePass.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AuthController), nameof(ResetPass), request);

            var validationRessult = this.CheckValidation<ResetPassReqModel>(request, nameof(ResetPass), validator);
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                var result = await this._authService.ResetPass(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ResetPass), result);
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ResetPass), validationRessult);
                return this.EncryptResponseString(validationRessult);
            }
        }

        /// <summary>
        /// Also anonymous. Attribute routing exposes this action at Client/ChangePass/Verify, not
        /// at a path built from the method name ChangePass.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("Client/ChangePass/Verify")]
        public async Task<string> ChangePass(ChangePassReqModel request, [FromServices] IValidator<ChangePassReqModel> validator)
        {
            // Only names are logged on entry, keeping the ChangePassReqModel out of the request
            // log line; the response line below still logs the service result.
            Log.Information("[{@Controller}][{@Method}][Request]", nameof(AuthController), nameof(ChangePass));

            var validationRessult = this.CheckValidation<ChangePassReqModel>(request, nameof(ChangePass), validator);
            if (validationRessult.Status == BaseResponseModel.BaseStatus.SUCCESS)
            {
                // The validated model goes to IAuthService.ChangePass unchanged, and its result is
                // logged and encrypted just like the other actions.
                var result = await this._authService.ChangePass(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ChangePass), result);
                return this.EncryptResponseString(result);
            }
            else
            {
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AuthController), nameof(ChangePass), validationRessult);
                // Validation failures for the password change return the encrypted validation
                // result, the same format as every other action in this controller.
                return this.EncryptResponseString(validationRessult);
            }
        }

        #endregion Client
    }
}
