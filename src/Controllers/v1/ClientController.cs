/*
 * Serves the HTTP endpoints under api/v1/Client, split into administrator actions (list, detail,
 * add and update clients and shareholders, submit reports, view stored documents and reports) and
 * client actions (register, OTP, profile, documents, shareholders, dashboard). Most POST actions
 * take the same path: log the request, run CheckValidation, call the matching IClientService
 * method only when the validation Status is OK, log the result and return it through
 * EncryptResponseString. Upload-style actions first unwrap a FileTransferRequestModel with
 * ProcessFileTransferAsync into a typed model and only then validate it. The GET viewers take an
 * id and a JWT in the URL, check the token's expiry, ask the service for the record, then read the
 * stored file under the content root, run it through AESUtil.DecryptBase64Byte and stream it back.
 * Several client actions take the client id from the authenticated user instead of the request
 * body.
 */
using E_KYC.API.Authorization;
using E_KYC.API.Services;
using E_KYC.API.ViewModel;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using Engine;
using FluentValidation;
using Google.Authenticator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using E_KYC.API.Filters;
using E_KYC.API.Extensions;

namespace E_KYC.API.Controllers.v1
{
    /// <summary>
    /// Every action is routed under api/v1/Client. The DecryptionFilter is resolved from dependency
    /// injection through ServiceFilter and runs for every action here, before the model-bound
    /// request reaches the method body.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [ServiceFilter(typeof(DecryptionFilter))]
    public class ClientController : BaseController
    {
        /// <summary>
        /// All business work is delegated to this service. The controller only validates, logs,
        /// picks the role and, for client actions, supplies the caller's id.
        /// </summary>
        private readonly IClientService _clientService;
        private readonly IAuditTrailsService _auditTrailsService;
        /// <summary>
        /// Only ContentRootPath is used from it, as the root of the uploads and submisison folders
        /// that the viewer actions read from.
        /// </summary>
        private readonly IWebHostEnvironment _webHostEnvironment;
        /// <summary>
        /// Used to read the current user's claims through GetAuthorizedUserId. Client actions use
        /// this id in place of whatever client id the request body carries.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Only Register uses it, to check an invitation code before the client is created.
        /// </summary>
        private readonly IAuthService _authService;

        /// <summary>
        /// The bound BaseSetting value is handed to the base controller. The viewer actions later
        /// read EncryptionKey and EncryptionIV from it through _baseSetting.
        /// </summary>
        public ClientController(IOptions<BaseSetting> option, IClientService clientService, IAuditTrailsService auditTrailsService, IWebHostEnvironment webHostEnvironment,
            IHttpContextAccessor httpContextAccessor, IAuthService authService) 
            : base(option.Value)
        {
            _clientService = clientService;
            _auditTrailsService = auditTrailsService;
            _webHostEnvironment = webHostEnvironment;
            _httpContextAccessor = httpContextAccessor;
            _authService = authService;
        }
        #region Client

        /// <summary>
        /// Needs the Administrator policy and the ClientList permission. It reads and writes plain
        /// text, because requests and responses travel in the filtered or encrypted string form,
        /// not as JSON objects.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [Authorize(Policy = "Administrator")]
        [HttpPost("List")]
        [WithPermission(DAL.Enum.AdminPermission.ClientList)]
        public async Task<string> GetClientList(GetClientListRequestModel request,CancellationToken cancellationToken)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(GetClientList), request);
            // CheckValidation gives back a response object, not a bool. Only a Status of OK lets
            // the call through. Any other status is itself encrypted and returned as the action's
            // answer, so the caller gets the validation errors in the same envelope as a normal
            // result.
            var validationRes = CheckValidation(request, nameof(GetClientList));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                // This is the one action that passes the request's CancellationToken down to the
                // service, so an aborted list query can stop early.
                var res = await _clientService.GetList(request, cancellationToken);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(GetClientList), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(GetClientList), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Uses the same ClientList permission as the list. The client is looked up by whatever
        /// identifies it in the request model.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [Authorize(Policy = "Administrator")]
        [HttpPost("Detail")]
        [WithPermission(DAL.Enum.AdminPermission.ClientList)]
        public async Task<string> GetClientDetail(GetClientDetailRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(GetClientDetail), request);
            var validationRes = CheckValidation(request, nameof(GetClientDetail));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var res = await _clientService.GetClientDetail(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(GetClientDetail), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(GetClientDetail), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Declares 201 Created, but the method still returns the encrypted string body like the
        /// other actions.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status201Created)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [Authorize(Policy = "Administrator")]
        [HttpPost("Add")]
        [WithPermission(DAL.Enum.AdminPermission.ClientAdd)]
        public async Task<string> AddClient(AddClientRequestModel request, [FromServices] IValidator<AddClientRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(AddClient), request);
            // The injected FluentValidation validator is passed to CheckValidation here, so the
            // rules for AddClientRequestModel apply on top of the basic check.
            var validationRes = CheckValidation(request, nameof(AddClient), validator);
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var res = await _clientService.AddClient(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(AddClient), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(AddClient), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Administrator version of the client update. Whatever client the request body names is
        /// the one the service changes.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [Authorize(Policy = "Administrator")]
        [HttpPost("Update")]
        [WithPermission(DAL.Enum.AdminPermission.ClientModify)]
        public async Task<string> UpdateClient(UpdateClientRequestModel request, [FromServices] IValidator<UpdateClientRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(UpdateClient), request);
            var validationRes = CheckValidation(request, nameof(UpdateClient));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                // RoleTypeEnum.Administrator tells the shared UpdateClient method that the call
                // comes from an admin. UpdateProfile calls the same method with
                // RoleTypeEnum.Client after overwriting ClientId.
                var res = await _clientService.UpdateClient(request,RoleTypeEnum.Administrator);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateClient), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateClient), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Administrator shareholder update that takes a directly bound ShareHolderUpdateReqModel.
        /// The client-side UpdateShareHolder receives the same model wrapped in a
        /// FileTransferRequestModel.
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Authorize(Policy = "Administrator")]
        [HttpPost("UpdateSH")]
        [WithPermission(DAL.Enum.AdminPermission.ClientModify)]
        public async Task<string> UpdateSH(ShareHolderUpdateReqModel request, [FromServices] IValidator<ShareHolderUpdateReqModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(UpdateSH), request);
            var validationRes = CheckValidation(request, nameof(UpdateSH));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                // The ClientId in the request is used as sent, unlike the client route, which
                // replaces it with the caller's own id.
                var res = await _clientService.UpdateShareHolder(request, RoleTypeEnum.Administrator);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateSH), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateSH), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Needs the ReportSubmit permission. The body arrives as a FileTransferRequestModel, so it
        /// must be turned into a SubmitReportRequestModel before it can be validated.
        /// </summary>
        [Authorize(Policy = "Administrator")]
        [HttpPost("SubmitReport")]
        [WithPermission(DAL.Enum.AdminPermission.ReportSubmit)]
        public async Task<string> SubmitDocument(FileTransferRequestModel request)
        {
            // ProcessFileTransferAsync gives back a response wrapper whose Data holds the typed
            // model. The request is logged only after this step succeeds, so a failed unwrap
            // leaves no request log entry.
            var decripted = await ProcessFileTransferAsync<SubmitReportRequestModel>(request);
            // Both conditions are needed. An OK status with null Data still skips to the fallback
            // below, which returns the wrapper as it is.
            if (decripted.Status == ResponseStatusEnum.OK && decripted.Data != null)
            {
                Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(SubmitDocument), request);
                var validationRes = CheckValidation(decripted.Data, nameof(SubmitDocument));
                if (validationRes.Status == ResponseStatusEnum.OK)
                {
                    // Validation runs on the unwrapped model, not on the transfer wrapper, so the
                    // report's own fields are what get checked.
                    var res = await _clientService.SubmitReport(decripted.Data);
                    Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(SubmitDocument), res);
                    return EncryptResponseString(res);
                }
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(SubmitDocument), validationRes);
                return EncryptResponseString(validationRes);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(CompleteDoc), decripted);
            // On a failed unwrap the wrapper itself, with its status and any message, is encrypted
            // and sent back as the answer.
            return EncryptResponseString(decripted);
        }

        /// <summary>
        /// AllowAnonymous lets the request in without an Authorization header. The JWT in the last
        /// path segment is the only credential this method looks at, and the parsed token is passed
        /// to the service along with the Administrator role.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("ViewDocument/{DocumentId}/{token}")]
        [WithPermission(DAL.Enum.AdminPermission.DocumentView)]
        public async Task<IResult> ViewDocument(string DocumentId = "",string token = "")
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(ViewDocument), DocumentId);

            try
            {
                // An empty token skips every check and ends at Forbid at the bottom of the method.
                if (!string.IsNullOrEmpty(token))
                {
                    // The JwtSecurityToken string constructor throws on a malformed token. That
                    // exception lands in the catch below and becomes a Problem result, not a
                    // Forbid.
                    var jwtToken = new JwtSecurityToken(token);
                    if (jwtToken == null)
                    {
                        return Results.Forbid();
                    }
                    // Here only expiry is compared. Example: ValidTo is 10:00 UTC and the request
                    // comes at 10:05, so this block is skipped and the method returns Forbid. At
                    // 09:59 it goes on to the lookup.
                    if (DateTime.UtcNow <= jwtToken.ValidTo)
                    {
                        // new Guid throws FormatException for text that is not a GUID, for example
                        // "abc". The catch then turns that into a Problem result.
                        var documentId = new Guid(DocumentId);
                        // The service decides from the role and token whether a record comes back.
                        // A null result gives 404 without touching the file system.
                        var doc = await _clientService.ViewDocument(documentId, RoleTypeEnum.Administrator, jwtToken);
                        if (doc != null)
                        {
                            // The stored Filename is run through AESUtil.DecryptBase64 with the
                            // configured key and IV to get the name actually used on disk.
                            var filename = AESUtil.DecryptBase64(doc.Filename, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                            // The file is read from
                            // ContentRootPath/uploads/client/{ClientId}/{filename}. For client
                            // 1234 and name a.pdf that is uploads/client/1234/a.pdf under the
                            // content root.
                            var filePath = Path.Combine(_webHostEnvironment.ContentRootPath, "uploads", "client", doc.ClientId.ToString(), filename);
                            // If the file is missing, ReadAllBytes throws FileNotFoundException,
                            // which the catch reports as a Problem result.
                            var imageBytes = System.IO.File.ReadAllBytes(filePath);
                            if (imageBytes == null)
                            {
                                return Results.NotFound();
                            }
                            // The file bytes on disk go through AESUtil.DecryptBase64Byte before
                            // being sent. They are streamed with the stored ContentType and no
                            // download name, so the browser decides how to show them.
                            var decrypt = AESUtil.DecryptBase64Byte(imageBytes, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                            return Results.File(decrypt, doc.ContentType);

                        }
                        else
                        {
                            return Results.NotFound();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Here, unlike in the other viewers, failures are logged at Error and answered
                // with a 500 Problem result.
                Log.Error(ex, "[{@Controller}][{@Method}][Response][ERROR] {@Request}", nameof(ClientController), nameof(ViewDocument), DocumentId);
                return Results.Problem();
            }

            // Reached only when the token is empty or expired, since every other path returns
            // inside the try.
            return Results.Forbid();
        }

        /// <summary>
        /// Same token flow as ViewDocument, but for submitted reports and with the ReportView
        /// permission. A thrown exception ends in Forbid rather than Problem.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("ViewReport/{ReportId}/{token}")]
        [WithPermission(DAL.Enum.AdminPermission.ReportView)]
        public async Task<IResult> ViewReport(string ReportId = "", string token = "")
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(ViewReport), ReportId);
            try
            {
                if (!string.IsNullOrEmpty(token))
                {
                    var jwtToken = new JwtSecurityToken(token);
                    if (jwtToken == null)
                    {
                        return Results.Forbid();
                    }
                    if (DateTime.UtcNow <= jwtToken.ValidTo)
                    {
                        var reportId = new Guid(ReportId);
                        // The Administrator role and the parsed token go to the service, which
                        // returns the report record or null.
                        var doc = await _clientService.ViewReport(reportId, RoleTypeEnum.Administrator, jwtToken);
                        if (doc != null)
                        {
                            var filename = AESUtil.DecryptBase64(doc.Filename, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                            // The path is ContentRootPath/submisison/{ClientId}/report/{filename},
                            // and the client id comes from the linked submission. If TblSubmission
                            // is null, the null path segment makes Path.Combine throw, and the
                            // catch turns that into Forbid.
                            var filePath = Path.Combine(_webHostEnvironment.ContentRootPath, "submisison", 
                                doc.TblSubmission?.ClientId.ToString(), "report", filename);
                            var imageBytes = System.IO.File.ReadAllBytes(filePath);
                            if (imageBytes == null)
                            {
                                return Results.NotFound();
                            }
                            var decrypt = AESUtil.DecryptBase64Byte(imageBytes, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);

                            // Word content types get a download filename so they save with the
                            // right extension. For a report with Id 42 and the .docx type, the
                            // name is report-42.docx. Any other type is streamed without a name.
                            switch (doc.ContentType)
                            {
                                case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
                                    return Results.File(decrypt, doc.ContentType,$"report-{doc.Id}.docx");
                                case "application/msword":
                                    return Results.File(decrypt, doc.ContentType, $"report-{doc.Id}.doc");
                                default:
                                    return Results.File(decrypt, doc.ContentType);
                            }
                        }
                        else
                        {
                            return Results.NotFound();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged at Information, and the method then falls through to
                // Forbid, so a bad id, a missing file or a parse error all reach the caller as
                // 403.
                Log.Information("[{@Controller}][{@Method}][Response][ERROR] {@Request}", nameof(ClientController), nameof(ViewReport), ReportId);
            }

            return Results.Forbid();
        }

        #endregion

        #region Client Service
        /// <summary>
        /// Available to the Client policy. The request is only validated, and the service call
        /// takes no arguments from it.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("Dashboard")]
        public async Task<string> Dashboard(BaseRequestModel request, [FromServices] IValidator<BaseRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(Dashboard), request);
            var validationRes = CheckValidation(request, nameof(Dashboard));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var res = await _clientService.Dashboard();
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(Dashboard), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(Dashboard), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Anonymous, because the caller has no account yet. An optional invitation code in param
        /// can tie the new client to an existing link.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("register")]
        public async Task<string> Register(ClientRegisterRequestModel request, [FromServices] IValidator<ClientRegisterRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(Register), request);
            var validationRes = CheckValidation(request, nameof(Register));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                // Stays null unless a valid invitation code is given, so a plain sign-up registers
                // with no link.
                Guid? linkId = null;

                //Client invitation Code
                if (!string.IsNullOrEmpty(request.param))
                {
                    // The code is checked against the email being registered. Any non-OK result is
                    // returned at once, and ClientRegister is never called.
                    var InvitationCodeRes = await _authService.VerifyRegisterCode(request.Email, request.param);
                    if(InvitationCodeRes.Status != ResponseStatusEnum.OK)
                    {
                        Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(Register), InvitationCodeRes);
                        return EncryptResponseString(InvitationCodeRes);
                    }
                    // On success the verification's Data, a Guid, becomes the link passed into
                    // registration.
                    linkId = InvitationCodeRes.Data;
                }



                // Runs only after the request has passed validation and any invitation code has
                // been accepted.
                var res = await _clientService.ClientRegister(request, linkId);

                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(Register), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(Register), validationRes);
            return EncryptResponseString(validationRes);
        }


        /// <summary>
        /// Client-only. The request carries the email the service works with when it sends the
        /// one-time code.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("SendOTP")]
        public async Task<string> SendOTP(ClientEmailRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(SendOTP), request);
            var validationRes = CheckValidation(request, nameof(SendOTP));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var res = await _clientService.SendOTP(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(SendOTP), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(SendOTP), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Pairs with SendOTP. The service checks the submitted code for the email in the request.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("VerifyOTP")]
        public async Task<string> VerifyOTP(ClientEmailVerifyRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(VerifyOTP), request);
            var validationRes = CheckValidation(request, nameof(VerifyOTP));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var res = await _clientService.VerifyOTP(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(VerifyOTP), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(VerifyOTP), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Lets a signed-in client change its client type. The injected validator is not handed to
        /// CheckValidation in this action.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("UpdateClientType")]
        public async Task<string> UpdateClientType(ClientTypeUpdateRequestModel request, [FromServices] IValidator<ClientTypeUpdateRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(UpdateClientType), request);
            var validationRes = CheckValidation(request, nameof(UpdateClientType));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var res = await _clientService.ClientTypeUpdate(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateClientType), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateClientType), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Fills in the client's remaining profile details. The service result is returned as it
        /// comes back, encrypted like every other answer.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("CompleteInfo")]
        public async Task<string> CompleteInfo(ClientCompleteInfoRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(CompleteInfo), request);
            var validationRes = CheckValidation(request, nameof(CompleteInfo));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var client = await _clientService.InfoCompleting(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(CompleteInfo), client);
                return EncryptResponseString(client);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(CompleteInfo), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// Document completion arrives as a file transfer and is unwrapped into
        /// ClientCompleteDocRequestModel before validation, the same way SubmitDocument works.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("CompleteDoc")]
        public async Task<string> CompleteDoc(FileTransferRequestModel request)
        {
            var decripted = await ProcessFileTransferAsync<ClientCompleteDocRequestModel>(request);
            if (decripted.Status == ResponseStatusEnum.OK && decripted.Data != null)
            {
                Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(CompleteDoc), request);
                var validationRes = CheckValidation(decripted.Data, nameof(CompleteDoc));
                if (validationRes.Status == ResponseStatusEnum.OK)
                {
                    // The unwrapped and validated model goes to DocComplete. The client id is not
                    // set here, so what the model carries is what the service sees.
                    var client = await _clientService.DocComplete(decripted.Data);
                    Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(CompleteDoc), client);
                    return EncryptResponseString(client);
                }
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(CompleteDoc), validationRes);
                return EncryptResponseString(validationRes);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(CompleteDoc), decripted);
            return EncryptResponseString(decripted);
        }

        /// <summary>
        /// The client version of UpdateAdmin's update. It shares UpdateClientRequestModel and the
        /// service method with the administrator route.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("UpdateProfile")]
        public async Task<string> UpdateProfile(UpdateClientRequestModel request, [FromServices] IValidator<UpdateClientRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(UpdateProfile), request);
            var validationRes = CheckValidation(request, nameof(UpdateProfile));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                // Set after validation, so the validator sees the body's ClientId, but the service
                // always gets the caller's own id. With no HttpContext or no id claim it falls
                // back to Guid.Empty.
                request.ClientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
                var res = await _clientService.UpdateClient(request, RoleTypeEnum.Client);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateProfile), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateProfile), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// The document to remove is named in the body, while the owning client id comes from the
        /// caller's claims and is passed separately, so the service can tie the removal to that
        /// client.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("Document/Remove")]
        public async Task<string> RemoveDocument(RemoveClientDocRequestModel request, [FromServices] IValidator<RemoveClientDocRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(RemoveDocument), request);
            var validationRes = CheckValidation(request, nameof(RemoveDocument));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                Guid _clientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
                var res = await _clientService.ClientRemoveDocment(request,_clientId);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(RemoveDocument), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(RemoveDocument), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// The FluentValidation validator is typed for the unwrapped AddClientDocRequestModel, not
        /// for the transfer wrapper, and is applied only after a successful unwrap.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("Document/Add")]
        public async Task<string> AddDocument(FileTransferRequestModel request, [FromServices] IValidator<AddClientDocRequestModel> validator)
        {
            var decripted = await ProcessFileTransferAsync<AddClientDocRequestModel>(request);
            if (decripted.Status == ResponseStatusEnum.OK && decripted.Data != null)
            {
                Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(AddDocument), request);
                var validationRes = CheckValidation(decripted.Data, nameof(AddDocument), validator);

                if (validationRes.Status == ResponseStatusEnum.OK)
                {
                    // The caller's id goes in as a separate argument, as with RemoveDocument,
                    // instead of being written into the model.
                    Guid _clientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
                    var res = await _clientService.ClientAddDocment(decripted.Data, _clientId);
                    Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(AddDocument), res);
                    return EncryptResponseString(res);
                }
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(AddDocument), validationRes);
                return EncryptResponseString(validationRes);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(AddDocument), decripted);
            return EncryptResponseString(decripted);
        }

        /// <summary>
        /// The client version of ViewDocument. It has no WithPermission attribute, passes
        /// RoleTypeEnum.Client to the service, and on an exception logs at Information and returns
        /// Forbid instead of Problem.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("ClientViewDocument/{DocumentId}/{token}")]
        public async Task<IResult> ClientViewDocument(string DocumentId = "", string token = "")
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(ClientViewDocument), DocumentId);

            try
            {
                if (!string.IsNullOrEmpty(token))
                {
                    var jwtToken = new JwtSecurityToken(token);
                    if (jwtToken == null)
                    {
                        return Results.Forbid();
                    }
                    if (DateTime.UtcNow <= jwtToken.ValidTo)
                    {
                        var documentId = new Guid(DocumentId);
                        // The same ViewDocument service method is used, but the Client role lets
                        // the service apply the client's own visibility to the token.
                        var doc = await _clientService.ViewDocument(documentId, RoleTypeEnum.Client, jwtToken);
                        if (doc != null)
                        {
                            var filename = AESUtil.DecryptBase64(doc.Filename, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                            // The path layout matches ViewDocument,
                            // uploads/client/{ClientId}/{filename}, with ClientId taken from the
                            // returned record.
                            var filePath = Path.Combine(_webHostEnvironment.ContentRootPath, "uploads", "client", doc.ClientId.ToString(), filename);
                            var imageBytes = System.IO.File.ReadAllBytes(filePath);
                            if (imageBytes == null)
                            {
                                return Results.NotFound();
                            }
                            var decrypt = AESUtil.DecryptBase64Byte(imageBytes, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                            return Results.File(decrypt, doc.ContentType);

                        }
                        else
                        {
                            return Results.NotFound();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Information("[{@Controller}][{@Method}][Response][ERROR] {@Request}", nameof(ClientController), nameof(ViewDocument), DocumentId);
            }

            return Results.Forbid();
        }

        /// <summary>
        /// The client version of ViewReport. Its content-type switch uses the ApplicationType
        /// constants instead of literal strings, with the same report-{Id}.docx and .doc naming.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("ClientViewReport/{ReportId}/{token}")]
        public async Task<IResult> ClientViewReport(string ReportId = "", string token = "")
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(ClientViewReport), ReportId);
            try
            {
                if (!string.IsNullOrEmpty(token))
                {
                    var jwtToken = new JwtSecurityToken(token);
                    if (jwtToken == null)
                    {
                        return Results.Forbid();
                    }
                    if (DateTime.UtcNow <= jwtToken.ValidTo)
                    {
                        var reportId = new Guid(ReportId);
                        // The Client role is passed so the service can tell client access apart
                        // from the administrator route that shares this method.
                        var doc = await _clientService.ViewReport(reportId, RoleTypeEnum.Client, jwtToken);
                        if (doc != null)
                        {
                            var filename = AESUtil.DecryptBase64(doc.Filename, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                            var filePath = Path.Combine(_webHostEnvironment.ContentRootPath, "submisison",
                                doc.TblSubmission?.ClientId.ToString(), "report", filename);
                            var imageBytes = System.IO.File.ReadAllBytes(filePath);
                            if (imageBytes == null)
                            {
                                return Results.NotFound();
                            }
                            var decrypt = AESUtil.DecryptBase64Byte(imageBytes, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);

                            // Matching a Word type attaches a download filename. Any other content
                            // type streams with no name.
                            switch (doc.ContentType)
                            {
                                case ApplicationType.WORD_X:
                                    return Results.File(decrypt, doc.ContentType, $"report-{doc.Id}.docx");
                                case ApplicationType.WORD:
                                    return Results.File(decrypt, doc.ContentType, $"report-{doc.Id}.doc");
                                default:
                                    return Results.File(decrypt, doc.ContentType);
                            }
                        }
                        else
                        {
                            return Results.NotFound();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Information("[{@Controller}][{@Method}][Response][ERROR] {@Request}", nameof(ClientController), nameof(ViewReport), ReportId);
            }

            return Results.Forbid();
        }

        /// <summary>
        /// Calls the same GetClientDetail used by the administrator Detail route, with the request
        /// as sent. Unlike UpdateProfile, no client id from the claims is put in.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("GetProfile")]
        public async Task<string> GetProfile(GetClientDetailRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(GetProfile), request);
            var validationRes = CheckValidation(request, nameof(GetProfile));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                var res = await _clientService.GetClientDetail(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(GetProfile), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(GetProfile), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// The caller's id from the claims goes to the service beside the validated request,
        /// falling back to Guid.Empty when none is found.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("RefreshSubmission")]
        public async Task<string> RefreshSubmission(BaseRequestModel request)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(RefreshSubmission), request);
            var validationRes = CheckValidation(request, nameof(RefreshSubmission));
            if (validationRes.Status == ResponseStatusEnum.OK)
            {
                Guid _clientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
                var res = await _clientService.RefreshSubmission(request,_clientId);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(RefreshSubmission), res);
                return EncryptResponseString(res);
            }
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(RefreshSubmission), validationRes);
            return EncryptResponseString(validationRes);
        }

        /// <summary>
        /// The client version of the shareholder update. It arrives as a file transfer and is
        /// unwrapped into ShareHolderUpdateReqModel, the model that UpdateSH binds directly.
        /// </summary>
        [Authorize(Policy = "Client")]
        [HttpPost("UpdateShareHolder")]
        public async Task<string> UpdateShareHolder(FileTransferRequestModel request)
        {
            var decripted = await ProcessFileTransferAsync<ShareHolderUpdateReqModel>(request);
            if (decripted.Status == ResponseStatusEnum.OK && decripted.Data != null)
            {
                Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(ClientController), nameof(UpdateShareHolder), request);
                var validationRes = CheckValidation(decripted.Data, nameof(UpdateShareHolder));
                if (validationRes.Status == ResponseStatusEnum.OK)
                {
                    // Written after validation and before the service call, so a client can only
                    // update shareholders under its own id whatever the body said.
                    decripted.Data.ClientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;


                    // RoleTypeEnum.Client lets the shared UpdateShareHolder tell this route apart
                    // from the administrator UpdateSH.
                    var client = await _clientService.UpdateShareHolder(decripted.Data, RoleTypeEnum.Client);
                    Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateShareHolder), client);
                    return EncryptResponseString(client);
                }
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(UpdateShareHolder), validationRes);
                return EncryptResponseString(validationRes);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(ClientController), nameof(CompleteDoc), decripted);
            // A failed or empty unwrap is sent back as its own encrypted wrapper, as in
            // CompleteDoc and AddDocument.
            return EncryptResponseString(decripted);
        }
        #endregion
    }
}
