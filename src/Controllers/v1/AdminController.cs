/*
 * Exposes the admin back-office endpoints under api/v1/Admin: admin accounts, registration links,
 * access rights, the dashboard, a database dump download and the /verify redirect. Each POST
 * action follows the same path. It logs the request and runs BaseController's CheckValidation,
 * which is a null check plus an optional FluentValidation validator injected per action. It calls
 * the matching IAdminService method only when that check yields status 200, then logs the result
 * and returns it as encrypted text from EncryptResponseString. DecryptionFilter applies to every
 * action, and the Administrator policy applies to every action except the two GET actions marked
 * AllowAnonymous, which check credentials themselves or not at all.
 */
using E_KYC.DAL.Enum;
using E_KYC.API.Authorization;
using E_KYC.API.Filters;
using E_KYC.API.Services;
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
    /// 系統管理 - 管理者, 註冊連結, 權限, 儀表板與資料庫備份
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize(Policy = "Administrator")]
    [ServiceFilter(typeof(DecryptionFilter))]
    public class AdminController : BaseController
    {
        /// <summary>
        /// The one service every action delegates to; apart from the settings kept by
        /// BaseController, the controller holds no other state.
        /// </summary>
        private readonly IAdminService _adminService;
        /// <summary>
        /// Unwraps the BaseSetting options once so BaseController has the encryption key and IV it
        /// needs for every response.
        /// </summary>
        public AdminController(IOptions<BaseSetting> option, IAdminService adminService) : base(option.Value)
        {
            _adminService = adminService;
        }

        /// <summary>
        /// 管理者列表 (paged, searched by username, filtered by status and date)
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("List")]
        [WithPermission(AdminPermission.AdminList)]
        public async Task<string> GetAdminList(GetAdminListRequestModel request, CancellationToken cancellationToken)
        {
            // The whole request object is logged as structured data here; AddAdmin and UpdateAdmin
            // log a chosen projection instead.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(GetAdminList), request);

            // No validator is passed, so only a null request fails, giving 400 with
            // InvalidRequest; any non-null list request reaches the service.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetAdminList));
            // Any status other than 200 skips the service and returns the validation answer below.
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // Only this action forwards the request's cancellation token to the service; the
                // others call without one.
                var response = await _adminService.GetAdminList(request, cancellationToken);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetAdminList), response);

                // Both branches return encrypted JSON text rather than an object, which is why the
                // action consumes and produces text/plain.
                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetAdminList), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 管理者詳細資訊
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Detail")]
        [WithPermission(AdminPermission.AdminList)]
        public async Task<string> GetAdminDetail(GetAdminDetailRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(GetAdminDetail), request);

            // Like the list, the detail action has no validator, so only a missing body is
            // rejected.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetAdminDetail));
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.GetAdminDetail(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetAdminDetail), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetAdminDetail), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 新增管理者
        /// </summary>
        [ProducesResponseType(StatusCodes.Status201Created)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Add")]
        [WithPermission(AdminPermission.AdminCreate)]
        public async Task<string> AddAdmin(AddAdminRequestModel request, [FromServices] IValidator<AddAdminRequestModel> validator)
        {
            // The request carries the new admin's password: log it without the body, as the logins do.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(AddAdmin), new { request?.Username, request?.Name, request?.Email, request?.GroupId });

            // The validator is resolved from DI for this call; CheckValidation joins its error
            // messages into the 400 answer.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(AddAdmin), validator);
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.AddAdmin(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(AddAdmin), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(AddAdmin), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 修改管理者 (status only, or the details, optionally with a new password)
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Update")]
        [WithPermission(AdminPermission.AdminUpdate)]
        public async Task<string> UpdateAdmin(UpdateAdminRequestModel request, [FromServices] IValidator<UpdateAdminRequestModel> validator)
        {
            // Only the properties listed in this anonymous object reach the log; the rest of the
            // request body is left out.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(UpdateAdmin), new { request?.AdminId, request?.Status, request?.StatusOnly, request?.Name, request?.Email, request?.GroupId, request?.ChangePass });

            // A failing validator stops here, before the service sees the change.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(UpdateAdmin), validator);
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.UpdateAdmin(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(UpdateAdmin), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(UpdateAdmin), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 產生註冊連結, mailed to the invitee as the /verify address
        /// </summary>
        [ProducesResponseType(StatusCodes.Status201Created)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Link/Generate")]
        [WithPermission(AdminPermission.RegisterLinkGenerate)]
        public async Task<string> LinkGenerate(LinkGenerateRequestModel request, [FromServices] IValidator<LinkGenerateRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(LinkGenerate), request);

            // The link request must pass its validator before the service builds and mails
            // anything.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(LinkGenerate), validator);
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.LinkGenerate(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(LinkGenerate), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(LinkGenerate), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 註冊連結列表
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Link/List")]
        [WithPermission(AdminPermission.RegisterLinkList)]
        public async Task<string> GetLinkList(LinkGeneratorListRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(GetLinkList), request);

            // No validator runs, so paging and filter values reach the service as received.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetLinkList));
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.GetLinkList(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetLinkList), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetLinkList), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 修改註冊連結狀態 (e.g. revoke)
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Link/Update")]
        [WithPermission(AdminPermission.RegisterLinkUpdate)]
        public async Task<string> UpdateLinkStatus(LinkGeneratorUpdateRequestModel request, [FromServices] IValidator<LinkGeneratorUpdateRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(UpdateLinkStatus), request);

            // The status change is validated first; an invalid request never reaches
            // UpdateLinkStatus.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(UpdateLinkStatus), validator);
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.UpdateLinkStatus(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(UpdateLinkStatus), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(UpdateLinkStatus), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 權限列表: the caller's group's access rights (every one for the master group), from which groups are composed
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("AccessRight")]
        [WithPermission(AdminPermission.AdminGroupList)]
        public async Task<string> GetAccessRight(BaseRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(GetAccessRight), request);

            // The body only has to exist; its contents are not forwarded, since GetAccessRight
            // takes no arguments.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetAccessRight));
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.GetAccessRight();
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetAccessRight), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetAccessRight), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 儀表板
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Dashboard")]
        [WithPermission(AdminPermission.AdminDashboard)]
        public async Task<string> GetDashboard(BaseRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(GetDashboard), request);

            // As with access rights, the request is checked for null only and then discarded.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetDashboard));
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                var response = await _adminService.GetDashboard();
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetDashboard), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(GetDashboard), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 資料庫備份: the .sql dump as a download; the JWT comes in the query, as for the audit export.
        /// The service checks the backup permission of the token's admin.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("Backup")]
        [WithPermission(AdminPermission.SystemOption_CreateBackupofDatabase)]
        public async Task<IActionResult> DatabaseBackup(string token)
        {
            // Unlike the other actions, nothing from the request is logged, so the query token
            // never reaches the log.
            Log.Information("[{@Controller}][{@Method}][Request]", nameof(AdminController), nameof(DatabaseBackup));

            // AllowAnonymous lifts the class-level policy, so VerifyToken is this action's own
            // credential check: signature, issuer, audience "fe" and lifetime.
            var check = VerifyToken(token);
            // Item2 can be null even when validation succeeds, if the token is not a
            // JwtSecurityToken, so both parts are tested before the service gets it.
            if (check.Item1 && check.Item2 != null)
            {
                // The service receives the parsed token and reports whether the dump succeeded and
                // the path of the file it wrote.
                var (success, path) = await _adminService.DatabaseBackup(check.Item2);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(DatabaseBackup), new { success, path });

                // A reported success still needs the file to exist on disk; otherwise control
                // falls through to Forbid.
                if (success && System.IO.File.Exists(path))
                {
                    // The whole dump is read into memory and sent with the file's own name as the
                    // download name.
                    return File(await System.IO.File.ReadAllBytesAsync(path), "application/sql", Path.GetFileName(path));
                }
            }

            // Every failure, whether an invalid token, a failed dump or a missing file, ends in
            // the same Forbid result, so the caller cannot tell them apart.
            return Forbid();
        }

        /// <summary>
        /// The address that Link/Generate mails: marks the link Scanned and redirects to the sign-up page on the
        /// client-side domain; a link that is expired, revoked, used or unknown gets its failing status.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("/verify")]
        public async Task<IActionResult> VerifyLink(string p)
        {
            // The leading slash in the route makes /verify absolute, outside api/v1/Admin; p is
            // logged wrapped in an anonymous object.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(VerifyLink), new { p });

            // No CheckValidation runs here; p goes to the service as received, even when it is
            // missing.
            var response = await _adminService.VerifyLink(p);
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(VerifyLink), response);

            // Only a 200 with a non-empty Data redirects; a 200 with empty Data falls through to
            // the content result below with status 200.
            if (response.Status == StatusCodes.Status200OK && !string.IsNullOrEmpty(response.Data))
            {
                // Redirect answers with a 302 to whatever address the service put in Data.
                return Redirect(response.Data);
            }

            // The service's failing status becomes the HTTP status code, and the body is the same
            // encrypted JSON the POST actions return.
            return new ContentResult
            {
                StatusCode = response.Status,
                Content = EncryptResponseString(response),
                ContentType = "text/plain",
            };
        }
    }
}
