/*
 * Handles sign-in, session tokens, two-factor setup and checking, and password reset for two kinds
 * of account: admins (TblAdmin) and clients (TblClient). Passwords are checked by encrypting the
 * submitted value with the configured AES key and IV and matching it against the stored column.
 * Session tokens are AES-encrypted JSON built by GetSessionToken. Two-factor setup takes two calls
 * from a signed-in user: Auth2FA creates a secret through AuthUpdate when none exists and returns
 * setup data while the account is unbound, then VerifyAuthenticate checks a PIN against the
 * decrypted AuthPublic and marks the account bound. Password reset also takes two calls: ResetPass
 * stores an encrypted parameter in Redis for 30 minutes and mails a link carrying it, and
 * ChangePass accepts a new password only while that exact parameter is still stored.
 */
using Engine;
using E_KYC.API.ViewModel;
using E_KYC.API.Extensions;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using Google.Authenticator;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Serilog;
using SqlSugar;
using E_KYC.DAL.Settings;
using MimeKit;
using MailKit.Net.Smtp;
using StackExchange.Redis;

namespace E_KYC.API.Services
{
    /// <summary>
    /// Uses the database unit of work and HTTP context accessor held by BaseService. Every public
    /// entry point reports its outcome through a response model's Status and ErrorCode, not through
    /// exceptions.
    /// </summary>
    public class AuthService : BaseService, IAuthService
    {
        /// <summary>
        /// Settings read once at construction. They supply the AES keys and IVs, the client-side
        /// domain that reset links must sit under, and the SMTP account used for reset mail.
        /// </summary>
        private readonly BaseSetting _baseSetting;
        /// <summary>
        /// Holds the pending password-reset parameters, keyed per client id, in the EKYC Redis
        /// database.
        /// </summary>
        private readonly IRedisRepository _redisRepository;

        /// <summary>
        /// option.Value is read here and stored, so later calls in this instance reuse this
        /// snapshot of BaseSetting.
        /// </summary>
        public AuthService(IOptions<BaseSetting> option, IHttpContextAccessor httpContextAccessor, ISugarUnitOfWork<DbContext> context, IRedisRepository redisRepository) : base(context, httpContextAccessor)
        {
            this._baseSetting = option.Value;
            _redisRepository = redisRepository;
        }
        /// <summary>
        /// Returns ServerError unless every step succeeds. Bad credentials give BadRequest, and any
        /// exception is logged and leaves the ServerError default in place with no ErrorCode.
        /// </summary>
        public async Task<ContentResponseModel<AdminViewModel>> AdminLogin(LoginRequestModel request)
        {
            var resp = new ContentResponseModel<AdminViewModel>() { Status = ResponseStatusEnum.ServerError };

            try
            {
                // Matching works only because encryption with a fixed key and IV is deterministic:
                // the same plain password always yields the same Base64 text that was stored.
                var encryptedPassword = AESUtil.EncryptBase64(request.Password, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                // Besides the username and encrypted password, the account's Status flag must be
                // true, so disabled admins get the same "Invalid email or password" reply as a
                // wrong password.
                var admin = await _context.Db.Queryable<TblAdmin>()
                    .Includes(x => x.TblAdminGroup, y => y.TblAccessRights)
                    .FirstAsync(x => x.Username == request.Username && x.Password == encryptedPassword && x.Status);

                if (admin == null)
                {
                    resp.Status = ResponseStatusEnum.BadRequest;
                    resp.ErrorCode = APIErrorCode.InvalidRequest;
                    resp.Message = "Invalid email or password";

                    return resp;
                }

                // Builds the view model and session token from the admin and the admin group
                // loaded by Includes.
                var response = CreateAdminSession(admin);

                // Replaces the Permissions list that CreateAdminSession mapped. The list is
                // rebuilt from the access-right map rows for the admin's GroupId, each projected
                // to its access right's Permission.
                response.Permissions = await _context.Db.Queryable<TblAdminAccessRightMap>()
                    .Includes(x => x.TblAccessRight)
                    .Where(x => x.GroupId == admin.GroupId)
                    .ToListAsync(x => x.TblAccessRight.Permission);

                // Writes the audit entry only after the session is built. An exception here
                // reaches the catch, and the caller gets ServerError even though a token was
                // produced.
                await AddAdminLog(ActionEnum.Login, UserTypeEnum.Admin, $"{admin.Username} Login System", admin.Username, admin.Id, request);

                resp.Status = ResponseStatusEnum.OK;
                resp.Data = response;
            }
            catch (Exception e)
            {
                // Only the inner exception's message is logged. An exception with no inner
                // exception logs "-".
                Log.Error($"[AuthService][AdminLogin][ERROR] {e.InnerException?.Message ?? "-"}");
            }

            return resp;
        }

        /// <summary>
        /// Token payload is the id, a fresh random Salt, the current UTC time from toUnixTimeStamp,
        /// and the role. Two tokens for the same user created in the same instant therefore still
        /// differ in their ciphertext.
        /// </summary>
        public string GetSessionToken(Guid id, RoleTypeEnum type)
        {
            var token = new SessionTokenModel
            {
                Id = id.ToString(),
                Salt = Guid.NewGuid().ToString(),
                dt = DateTime.UtcNow.toUnixTimeStamp(),
                RoleType = type,
            };

            // The JSON is encrypted with the same key and IV as passwords and returned as Base64.
            return AESUtil.EncryptBase64(token.ToJson(), _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
        }

        /// <summary>
        /// Uses the caller's claims, not a request parameter, so an admin can only read their own
        /// record.
        /// </summary>
        public async Task<ContentResponseModel<AdminViewModel>> GetSelfInfo()
        {
            // Guid.Empty stands for "no user" when there is no HTTP context or no usable id claim,
            // and leads to Unauthorized below.
            var selfId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;

            if (selfId != Guid.Empty)
            {
                var result = await _context.Db.Queryable<TblAdmin>()
                    .Includes(x => x.TblAdminGroup, y => y.TblAccessRights)
                    .Where(x => x.Id == selfId)
                    .FirstAsync();

                if (result != null)
                {
                    return new ContentResponseModel<AdminViewModel>
                    {
                        Status = ResponseStatusEnum.OK,
                        Data = new AdminViewModel(result)
                    };
                }
                
                // Reached when the token's id no longer matches a row, for example a deleted
                // admin.
                return new ContentResponseModel<AdminViewModel>
                {
                    Status = ResponseStatusEnum.NotFound,
                    ErrorCode = APIErrorCode.DataNotFound
                };
            }

            return new ContentResponseModel<AdminViewModel>
            {
                Status = ResponseStatusEnum.Unauthorized,
                ErrorCode = APIErrorCode.InvalidUser
            };
        }

        /// <summary>
        /// Works for both admins and clients by switching on the role claim. A role other than
        /// "Administrator" or "Client", or a missing user row, falls through to NotFound.
        /// </summary>
        public async Task<ContentResponseModel<Request2FAViewModel>> Auth2FA()
        {
            // Data starts as an empty view model. An account that is already bound therefore gets
            // OK with no QR code or manual key.
            var resp = new ContentResponseModel<Request2FAViewModel>()
            {
                Status = ResponseStatusEnum.ServerError,
                ErrorCode = APIErrorCode.ServerError,
                Data = new Request2FAViewModel()
            };
            
            var userId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
            // The role claim string picks which table to query. The same userId is used for both
            // branches.
            switch (_httpContextAccessor.HttpContext?.User.GetAuthorizedUserRole())
            {
                case "Administrator":
                    var user = await _context.Db.Queryable<TblAdmin>().Where(x => x.Id == userId).FirstAsync();
                    if (user != null)
                    {
                        // A secret is created lazily on first request. If AuthUpdate fails, the
                        // loaded user is kept unchanged and setup goes ahead with whatever
                        // AuthCode it has.
                        if (string.IsNullOrEmpty(user.AuthCode))
                        {
                            var result = await AuthUpdate(user, AuthUpdateTypeEnum.New);
                            if (result.Status == ResponseStatusEnum.OK)
                            {
                                user = result.Data!;
                            }
                        }

                        // Setup data is shown only until VerifyAuthenticate sets BindAuth. After
                        // that the secret is never sent again.
                        if (!user.BindAuth)
                        {
                            var tfa = new TwoFactorAuthenticator();
                            // The raw AuthCode is the shared secret. The false argument tells the
                            // library it is plain text rather than Base32, and 3 is the QR image's
                            // pixels per module. The issuer label "E-KYC" appears in the
                            // authenticator app.
                            var setupInfo = tfa.GenerateSetupCode("E-KYC", user.Name, user.AuthCode, false, 3);

                            if (setupInfo != null)
                            {
                                resp.Data = new Request2FAViewModel()
                                {
                                    QrCode = setupInfo.QrCodeSetupImageUrl,
                                    ManualKey = setupInfo.ManualEntryKey
                                };
                            }
                        }

                        // Status is OK whether or not GenerateSetupCode returned setup info.
                        resp.Status = ResponseStatusEnum.OK;
                        resp.Message = "Success";
                        resp.ErrorCode = null;

                        return resp;
                    }
                    // A missing admin row breaks out to the NotFound reply after the switch.
                    break;
                // Same steps as the admin branch, but against TblClient, using FullName as the
                // account label.
                case "Client":
                    var client = await _context.Db.Queryable<TblClient>().Where(x => x.Id == userId).FirstAsync();
                    if (client != null)
                    {
                        if (string.IsNullOrEmpty(client.AuthCode))
                        {
                            var result = await AuthUpdate(client, AuthUpdateTypeEnum.New);
                            if (result.Status == ResponseStatusEnum.OK)
                            {
                                client = result.Data!;
                            }
                        }

                        if (!client.BindAuth)
                        {
                            var tfa = new TwoFactorAuthenticator();
                            var setupInfo = tfa.GenerateSetupCode("E-KYC", client.FullName, client.AuthCode, false, 3);

                            if (setupInfo != null)
                            {
                                resp.Data = new Request2FAViewModel()
                                {
                                    QrCode = setupInfo.QrCodeSetupImageUrl,
                                    ManualKey = setupInfo.ManualEntryKey
                                };
                            }
                        }

                        resp.Status = ResponseStatusEnum.OK;
                        resp.Message = "Success";
                        resp.ErrorCode = null;

                        return resp;
                    }
                    break;
            }

            // Shared fallback for an unknown role or a user id with no row.
            resp.Status = ResponseStatusEnum.NotFound;
            resp.ErrorCode = APIErrorCode.DataNotFound;
            
            return resp;
        }

        /// <summary>
        /// Returns Forbidden for every failure case alike: unknown role, missing user, or wrong
        /// PIN. The caller cannot tell them apart.
        /// </summary>
        public async Task<BaseResponseModel> VerifyAuthenticate(Auth2FAVerifyRequestModel model)
        {
            var userId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
            
            switch (_httpContextAccessor.HttpContext?.User.GetAuthorizedUserRole())
            {
                case "Administrator":
                    var admin = await _context.Db.Queryable<TblAdmin>().Where(x => x.Id == userId).FirstAsync();
                    if (admin != null)
                    {
                        var tfa = new TwoFactorAuthenticator();
                        // AuthPublic holds the encrypted copy of AuthCode written by AuthUpdate's
                        // New case. Decrypting it recovers the same secret that Auth2FA put in the
                        // QR code. A null AuthPublic is passed as an empty string.
                        var authPublic = AESUtil.DecryptBase64(admin.AuthPublic ?? "", _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                        // The secret is again treated as plain text (false), matching how
                        // GenerateSetupCode received it.
                        var isValid = tfa.ValidateTwoFactorPIN(authPublic, model.verify_code, false);

                        if (isValid)
                        {
                            // The first successful PIN binds the account and stamps BindingDate.
                            // Later successful PINs return OK without another database write.
                            if (!admin.BindAuth)
                            {
                                admin.BindAuth = true;
                                admin.BindingDate = DateTime.UtcNow;
                                
                                await _context.Db.Updateable(admin).ExecuteCommandAsync();
                            }
                            
                            return new BaseResponseModel
                            {
                                Status = ResponseStatusEnum.OK,
                                Message = "2FA Verification Success",
                            };
                        }
                    }
                    // A wrong PIN or missing admin leaves the switch and reaches the Forbidden
                    // reply.
                    break;
                case "Client":
                    // Same check as the admin branch, against the client's AuthPublic.
                    var client = await _context.Db.Queryable<TblClient>().Where(x => x.Id == userId).FirstAsync();
                    if (client != null)
                    {
                        var tfa = new TwoFactorAuthenticator();
                        var authPublic = AESUtil.DecryptBase64(client.AuthPublic ?? "", _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                        var isValid = tfa.ValidateTwoFactorPIN(authPublic, model.verify_code, false);

                        if (isValid)
                        {
                            if (!client.BindAuth)
                            {
                                client.BindAuth = true;
                                client.BindingDate = DateTime.UtcNow;
                                
                                await _context.Db.Updateable(client).ExecuteCommandAsync();
                            }

                            return new BaseResponseModel
                            {
                                Status = ResponseStatusEnum.OK,
                                Message = "2FA Verification Success",
                            };
                        }
                    }
                    break;
            }

            // Also reached when there is no HTTP context, because the null role matches no case.
            return new BaseResponseModel
            {
                Status = ResponseStatusEnum.Forbidden,
                Message = "2FA Verification Failed",
            };
        }

        /// <summary>
        /// Unlike AdminLogin, the catch here also sets ErrorCode to ServerError.
        /// </summary>
        public async Task<ContentResponseModel<ClientBaseViewModel>> ClientLogin(ClientLoginRequestModel request)
        {
            var resp = new ContentResponseModel<ClientBaseViewModel>() { Status = ResponseStatusEnum.ServerError };

            try
            {
                // Same deterministic encryption as AdminLogin, so the stored client password must
                // have been written with the same key and IV.
                var encryptedPassword = AESUtil.EncryptBase64(request.Password, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                // Only clients whose status is Active can sign in. Documents are loaded so
                // CreateClientSession can set IsUploadDocument and mrzField.
                var client = await _context.Db.Queryable<TblClient>()
                    .Includes(x => x.TblDocuments)
                    .FirstAsync(x => x.Email == request.Email && x.Password == encryptedPassword && x.Status == ClientStatusEnum.Active);

                if (client == null)
                {
                    resp.Status = ResponseStatusEnum.BadRequest;
                    resp.ErrorCode = APIErrorCode.InvalidRequest;
                    resp.Message = "Invalid email or password";

                    return resp;
                }
                
                // LastLogin is updated with a targeted column update before the session is built.
                // The result of the update is not checked, so a failed update still lets the login
                // succeed.
                await _context.Db.Updateable<TblClient>()
                    .SetColumns(x => new TblClient() { LastLogin = DateTime.UtcNow })
                    .Where(x => x.Id == client.Id)
                    .ExecuteCommandHasChangeAsync();

                // Passing true adds a session token. ClientGetSelfInfo calls the same builder
                // without one.
                var response = CreateClientSession(client, true);
                
                resp.Status = ResponseStatusEnum.OK;
                resp.Data = response;
                
            }
            catch (Exception e)
            {
                resp.ErrorCode = APIErrorCode.ServerError;
                Log.Error($"[AuthService][ClientLogin][ERROR] {e.InnerException?.Message ?? "-"}");
            }

            return resp;
        }

        /// <summary>
        /// Same Guid.Empty and NotFound rules as GetSelfInfo, but for clients. The reply uses the
        /// client session builder so its shape matches the login reply, minus the token.
        /// </summary>
        public async Task<ContentResponseModel<ClientBaseViewModel>> ClientGetSelfInfo()
        {
            var selfId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
            
            if (selfId != Guid.Empty)
            {
                var result = await _context.Db.Queryable<TblClient>()
                    .Includes(x => x.TblDocuments)
                    .Where(x => x.Id == selfId).FirstAsync();

                if (result != null)
                {
                    // Token is left unset because generateSession defaults to false.
                    return new ContentResponseModel<ClientBaseViewModel>
                    {
                        Status = ResponseStatusEnum.OK,
                        Data = CreateClientSession(result)
                    };
                }
                
                return new ContentResponseModel<ClientBaseViewModel>
                {
                    Status = ResponseStatusEnum.NotFound,
                    ErrorCode = APIErrorCode.DataNotFound
                };
            }

            return new ContentResponseModel<ClientBaseViewModel>
            {
                Status = ResponseStatusEnum.Unauthorized,
                ErrorCode = APIErrorCode.InvalidUser
            };
        }

        /// <summary>
        /// Public so other services can build the same client view. The reply's document-related
        /// fields depend on TblDocuments having been loaded by the caller's Includes; without it
        /// they stay at their defaults.
        /// </summary>
        public ClientBaseViewModel CreateClientSession(TblClient client, bool generateSession = false)
        {
            // A fresh Mapster config is built on every call. Fields with matching names map by
            // convention, and only BindAuth to IsBind2fa is mapped explicitly.
            var config = new TypeAdapterConfig();
            
            config.NewConfig<TblClient, ClientBaseViewModel>()
                .Map(dest => dest.IsBind2fa, src => src.BindAuth)
                ;

            var response = client.Adapt<ClientBaseViewModel>(config);

            // IsUploadDocument becomes true only when at least one document is loaded. A null or
            // empty list leaves it at its default.
            if (client.TblDocuments != null && client.TblDocuments.Count > 0)
            {
                response.IsUploadDocument = true;
                
                // The OCR extra info is returned only while the profile is still incomplete, so
                // the client can pre-fill fields. Once IsInfoCompleted is true, mrzField stays
                // unset.
                if (!client.IsInfoCompleted && client.TblDocuments != null)
                {
                    if (client.TblDocuments.Any(x => x.DocumentType == DocumentTypeEnum.OCRAddInfo))
                    {
                        var ocrInfo = client.TblDocuments.FirstOrDefault(x => x.DocumentType == DocumentTypeEnum.OCRAddInfo);
                        if (ocrInfo != null && !string.IsNullOrEmpty(ocrInfo.ExtraInfo))
                        {
                            // ExtraInfo must be JSON for mrzField. Malformed JSON throws here, and
                            // during ClientLogin that is caught and reported as ServerError.
                            response.mrzField = Newtonsoft.Json.JsonConvert.DeserializeObject<mrzField>(ocrInfo.ExtraInfo);
                        }
                    }
                }
            }

            // A token is generated only when asked for, so profile reads do not issue new
            // sessions.
            if (generateSession)
            {
                response.Token = GetSessionToken(client.Id, RoleTypeEnum.Client);
            }

            return response;
        }

        /// <summary>
        /// Returns the link row's Id when the encrypted parameter, email and link state all check
        /// out. Expired links give VerificationLinkExpired, and everything else invalid gives
        /// InvalidInput.
        /// </summary>
        public async Task<ContentResponseModel<Guid>> VerifyRegisterCode(string email, string param)
        {
            var resp = new ContentResponseModel<Guid>();
            
            try
            {
                // This parameter uses the Base64-form key and IV and hexadecimal text, unlike
                // passwords and tokens, so it must have been produced with that same pair.
                var decryptedParam = AESUtil.DecryptHexa(param, _baseSetting.EncryptionKeyBase64, _baseSetting.EncryptionIVBase64);
                if (!string.IsNullOrEmpty(decryptedParam))
                {
                    var model = Newtonsoft.Json.JsonConvert.DeserializeObject<LinkEncryptModel>(decryptedParam);
                    // The link must match both the decrypted UrlCode and the given email, and must
                    // not already be Verified or Disabled, so a used link cannot be verified
                    // again. A null deserialized model makes the model! access throw, which the
                    // catch reports as ServerError.
                    var link = await _context.Db.Queryable<TblGenerateLink>().Where(x =>
                        x.UniqueIdentifier == model!.UrlCode &&
                        x.Email == email &&
                        x.Status != EmailVerifyStatusEnum.Verified &&
                        x.Status != EmailVerifyStatusEnum.Disabled
                    ).FirstAsync();

                    if (link != null)
                    {
                        // The expiry test is inclusive: a request at exactly ExpiredDate still
                        // succeeds.
                        if (DateTime.UtcNow <= link.ExpiredDate)
                        {
                            resp.Status = ResponseStatusEnum.OK;
                            resp.Message = "Success";
                            resp.Data = link.Id;
                        }
                        else
                        {
                            resp.Status = ResponseStatusEnum.BadRequest;
                            resp.ErrorCode = APIErrorCode.VerificationLinkExpired;
                        }
                    }
                    else
                    {
                        // Covers a wrong code, an email that does not match, or a link already
                        // verified or disabled.
                        resp.Status = ResponseStatusEnum.BadRequest;
                        resp.ErrorCode = APIErrorCode.InvalidInput;
                    }
                }
                else
                {
                    resp.Status = ResponseStatusEnum.BadRequest;
                    resp.ErrorCode = APIErrorCode.InvalidInput;
                }
            }
            catch (Exception e)
            {
                // Decryption or JSON failures land here as ServerError rather than BadRequest.
                Log.Error($"[AuthService][VerifyRegisterCode] Verify Failed; Exception: {e.InnerException?.Message ?? "-"}");
                resp.Status = ResponseStatusEnum.ServerError;
                resp.ErrorCode = APIErrorCode.ServerError;
            }

            return resp;
        }

        /// <summary>
        /// Always requires the reset page URL to sit under the configured client domain, so the
        /// mailed link can only point there.
        /// </summary>
        public async Task<BaseResponseModel> ResetPass(ResetPassReqModel request)
        {
            // Both sides are given a trailing slash before the prefix test. With domain D, a URL
            // equal to D becomes "D/" and passes, "D/reset" passes, but a host that merely starts
            // with the same characters, such as "Dx", becomes "Dx/" and fails.
            if (!(request.ChangePassUrl + "/").StartsWith(_baseSetting.ClientSideDomain.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
            {
                return new BaseResponseModel
                {
                    Status = ResponseStatusEnum.BadRequest,
                    ErrorCode = APIErrorCode.InvalidInput,
                };
            }

            // Only email-verified clients can reset. When several rows share the email, the most
            // recently created one is chosen.
            var client = await _context.Db.Queryable<TblClient>()
                .OrderByDescending(x => x.CreateDate)
                .FirstAsync(x => x.Email == request.Email && x.IsEmailVerify);

            if (client != null)
            {
                // The payload binds the client id and email to the current time and a 10-character
                // random code, so each request yields a different parameter.
                var shaParam = new ResetPassShaParamModel(client.Id.ToString(), client.Email, DateTime.UtcNow.toUnixTimeStamp(),
                    GUID.GetRandomCode(10));

                // Hex text is used here instead of Base64, so the parameter can be appended to the
                // URL as a path segment.
                var param = AESUtil.EncryptHexa(shaParam.ToJson(), _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                
                // The parameter is stored under the client's id for 30 minutes. ChangePass accepts
                // only this exact stored value, so it sets both the link's lifetime and which link
                // is current.
                var store = await _redisRepository.SetStringAsync(key: $"ResetPass-{client.Id}", value: param,
                    expiry: TimeSpan.FromMinutes(30),
                    redisDb: RedisDbEnum.EKYC);

                // If Redis did not store the value, no mail is sent and the caller gets
                // ServerError.
                if (store)
                {
                    // The link is the caller-supplied page URL plus "/" and the hex parameter.
                    // Mail failure is reported as ServerError, but the Redis entry stays until it
                    // expires.
                    var sendMail = SendMail(client.Email, $"{request.ChangePassUrl}/{param}");
                    if (sendMail)
                    {
                        return new BaseResponseModel
                        {
                            Status = ResponseStatusEnum.OK,
                            Message = "Success",
                        };
                    }
                }

                // Reached when either storing the parameter or sending the mail failed.
                return new BaseResponseModel
                {
                    Status = ResponseStatusEnum.ServerError,
                    ErrorCode = APIErrorCode.ServerError,
                };
            }

            return new BaseResponseModel
            {
                Status = ResponseStatusEnum.NotFound,
                ErrorCode = APIErrorCode.AccountNotFoundOrVerify,
            };
        }

        /// <summary>
        /// Any decryption, JSON or GUID parsing error is caught and returned as ServerError.
        /// </summary>
        public async Task<BaseResponseModel> ChangePass(ChangePassReqModel request)
        {
            try
            {
                // Reverses ResetPass's step: hex decryption with the same key and IV, then JSON
                // into the same payload model.
                var shaParam = Newtonsoft.Json.JsonConvert.DeserializeObject<ResetPassShaParamModel>(AESUtil.DecryptHexa(request.Param, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV));
                if (shaParam != null)
                {
                    string? stored = await _redisRepository.GetStringAsync(key: $"ResetPass-{shaParam.ClientId}", redisDb: RedisDbEnum.EKYC);
                    // The stored value must equal the submitted parameter exactly. A missing key
                    // (expired after 30 minutes or already used) or an older parameter is rejected
                    // as VerificationLinkExpired.
                    if (!string.IsNullOrEmpty(stored) && stored == request.Param)
                    {
                        var client = await _context.Db.Queryable<TblClient>()
                            .OrderByDescending(x => x.CreateDate)
                            .FirstAsync(x => x.Id == new Guid(shaParam.ClientId) && x.Email == shaParam.Email && x.IsEmailVerify);

                        if (client != null)
                        {
                            // Stored with the same deterministic encryption that ClientLogin uses
                            // to compare passwords.
                            var encryptedNewPass = AESUtil.EncryptBase64(request.NewPass, _baseSetting.EncryptionKey,
                                _baseSetting.EncryptionIV);
                            client.Password = encryptedNewPass;

                            // The whole loaded entity is written back, not just the password
                            // column.
                            var update = await _context.Db.Updateable<TblClient>(client).ExecuteCommandHasChangeAsync();
                            if (update)
                            {
                                // The key is deleted only after a successful update, which makes
                                // the link single-use. A failed update leaves it usable until
                                // expiry.
                                await _redisRepository.DeleteKeyAsync(key: $"ResetPass-{shaParam.ClientId}", redisDb: RedisDbEnum.EKYC);
                                return new BaseResponseModel
                                {
                                    Status = ResponseStatusEnum.OK,
                                    Message = "Success",
                                };
                            }

                            return new BaseResponseModel
                            {
                                Status = ResponseStatusEnum.ServerError,
                                ErrorCode = APIErrorCode.ServerError,
                            };
                        }

                        return new BaseResponseModel
                        {
                            Status = ResponseStatusEnum.NotFound,
                            ErrorCode = APIErrorCode.AccountNotFoundOrVerify,
                        };
                    }
                    
                    // Unauthorized here means no matching stored parameter, not a failed sign-in.
                    return new BaseResponseModel
                    {
                        Status = ResponseStatusEnum.Unauthorized,
                        ErrorCode = APIErrorCode.VerificationLinkExpired,
                    };
                }

                // Reached when the decrypted text deserializes to null.
                return new BaseResponseModel
                {
                    Status = ResponseStatusEnum.BadRequest,
                    ErrorCode = APIErrorCode.InvalidVerifyOrToken,
                };
            }
            catch (Exception e)
            {
                // Unlike the other catch blocks here, this one logs the outer exception's message.
                Log.Error($"[AuthService][ChangePass] Exception: {e.Message}");
                return new BaseResponseModel
                {
                    Status = ResponseStatusEnum.ServerError,
                    ErrorCode = APIErrorCode.ServerError,
                };;
            }
        }

        /// <summary>
        /// Changes the admin's 2FA fields according to type, saves the whole row, and returns the
        /// changed entity so the caller can use the new AuthCode. A null admin gives NotFound
        /// without touching the database.
        /// </summary>
        private async Task<ContentResponseModel<TblAdmin>> AuthUpdate(TblAdmin admin, AuthUpdateTypeEnum type)
        {
            if (admin != null)
            {
                switch (type)
                {
                    // New sets a fresh secret and an encrypted copy of it, but leaves BindAuth as
                    // it was.
                    case AuthUpdateTypeEnum.New: 
                        admin.BindingDate = DateTime.UtcNow;
                        // Secret taken from GUID.GetGUID with argument 10, stored as plain text in
                        // AuthCode.
                        admin.AuthCode = GUID.GetGUID(10);
                        admin.BindingResetDate = null;
                        admin.BindingResetBy = null;
                        // AuthPublic is the AES/Base64 form of AuthCode that VerifyAuthenticate
                        // decrypts to check PINs. The two must be written together or PINs from
                        // the QR secret will not match.
                        admin.AuthPublic = AESUtil.EncryptBase64(admin.AuthCode, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                        break;
                    // Regenerate replaces the secret, unbinds the account and clears AuthPublic.
                    // Until AuthPublic is set again, VerifyAuthenticate decrypts an empty string.
                    case AuthUpdateTypeEnum.Regenerate: 
                        admin.BindingDate = DateTime.UtcNow;
                        admin.AuthCode = GUID.GetGUID(10);
                        admin.BindingResetDate = null;
                        admin.BindingResetBy = null;
                        admin.BindAuth = false;
                        admin.AuthPublic = null;
                        break;
                    // BindSuccess only flips the flag and leaves the secret and dates untouched.
                    case AuthUpdateTypeEnum.BindSuccess: 
                        admin.BindAuth = true;
                        break;
                }

                // Zero affected rows, for example when the row no longer exists, is reported as
                // ServerError.
                var rows = await _context.Db.Updateable(admin).ExecuteCommandAsync();

                if (rows <= 0)
                {
                    return new ContentResponseModel<TblAdmin>
                    {
                        Status = ResponseStatusEnum.ServerError,
                        ErrorCode = APIErrorCode.ServerError,
                    };
                }
                
                // The returned Data is the same instance that was passed in and changed above.
                return new ContentResponseModel<TblAdmin>
                {
                    Status = ResponseStatusEnum.OK,
                    Data = admin
                };
            }
            
            return new ContentResponseModel<TblAdmin>
            {
                Status = ResponseStatusEnum.NotFound,
                ErrorCode = APIErrorCode.DataNotFound
            };
        }

        /// <summary>
        /// Same rules as the admin overload, applied to TblClient.
        /// </summary>
        private async Task<ContentResponseModel<TblClient>> AuthUpdate(TblClient client, AuthUpdateTypeEnum type)
        {
            if (client != null)
            {
                switch (type)
                {
                    case AuthUpdateTypeEnum.New: 
                        client.BindingDate = DateTime.UtcNow;
                        client.AuthCode = GUID.GetGUID(10);
                        client.BindingResetDate = null;
                        client.BindingResetBy = null;
                        client.AuthPublic = AESUtil.EncryptBase64(client.AuthCode, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                        break;
                    case AuthUpdateTypeEnum.Regenerate: 
                        client.BindingDate = DateTime.UtcNow;
                        client.AuthCode = GUID.GetGUID(10);
                        client.BindingResetDate = null;
                        client.BindingResetBy = null;
                        client.BindAuth = false;
                        client.AuthPublic = null;
                        break;
                    case AuthUpdateTypeEnum.BindSuccess: 
                        client.BindAuth = true;
                        break;
                }

                var rows = await _context.Db.Updateable(client).ExecuteCommandAsync();

                if (rows <= 0)
                {
                    return new ContentResponseModel<TblClient>
                    {
                        Status = ResponseStatusEnum.ServerError,
                        ErrorCode = APIErrorCode.ServerError,
                    };
                }
                
                return new ContentResponseModel<TblClient>
                {
                    Status = ResponseStatusEnum.OK,
                    Data = client
                };
            }
            
            return new ContentResponseModel<TblClient>
            {
                Status = ResponseStatusEnum.NotFound,
                ErrorCode = APIErrorCode.DataNotFound
            };
        }

        /// <summary>
        /// Needs TblAdminGroup and its TblAccessRights loaded. GroupName and Permissions read
        /// through them, and AdminLogin loads both with Includes.
        /// </summary>
        private AdminViewModel CreateAdminSession(TblAdmin admin)
        {
            var config = new TypeAdapterConfig();
            
            // Role is always Admin and the Token is made during mapping, so each call issues a new
            // session token.
            config.NewConfig<TblAdmin, AdminViewModel>()
                .Map(dest => dest.Role, src => RoleTypeEnum.Admin)
                .Map(dest => dest.Token, src => GetSessionToken(src.Id, RoleTypeEnum.Admin))
                .Map(dest => dest.GroupName, src => src.TblAdminGroup.GroupName)
                .Map(dest => dest.Permissions, src => src.TblAdminGroup.TblAccessRights.Select(x => x.Permission).ToList());

            return admin.Adapt<AdminViewModel>(config);
        }

        /// <summary>
        /// Sends the reset link using the SMTP settings. Returns false instead of throwing on any
        /// failure.
        /// </summary>
        private bool SendMail(string toEmail, string link)
        {
            try
            {
                MimeMessage message = new MimeMessage();
                // The sender address is also the SMTP login account.
                message.From.Add(new MailboxAddress("Dradaza Tech", _baseSetting.OTPEmail));
                message.To.Add(new MailboxAddress(toEmail, toEmail));
                message.Subject = "Reset Password";
                BodyBuilder bodyBuilder = new BodyBuilder()
                {
                    HtmlBody = $"<p>Hi, <br>This Mail is from Dradaza Tech." +
                               $"<br>Below are your account password reset link:<br>" +
                               $"<br><a href=\"{System.Net.WebUtility.HtmlEncode(link)}\">{System.Net.WebUtility.HtmlEncode(link)}</a></p>" +
                               $"<br><br><strong>* Please take note, if above request isn't request by you. Please contact us for assist.</strong>"
                    ,
                    TextBody = "Hi, This Mail is from Dradaza Tech. Below is your account password reset link: " +
                               link
                };

                message.Body = bodyBuilder.ToMessageBody();
                using (var smtpClient = new SmtpClient())
                {
                    // The server certificate is accepted only when validation reported no policy
                    // errors.
                    smtpClient.ServerCertificateValidationCallback = (mysender, certificate, chain, sslPolicyErrors) =>
                    {
                        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    };

                    smtpClient.CheckCertificateRevocation = false;
                    // Connect, Authenticate, Send and Disconnect are blocking calls, so the
                    // awaiting ResetPass is held for the whole SMTP exchange.
                    smtpClient.Connect(_baseSetting.OTPEmailHost, _baseSetting.OTPEmailPort, _baseSetting.OTPEmailSSL);
                    smtpClient.Authenticate(_baseSetting.OTPEmail, _baseSetting.OTPEmailPass);
                    smtpClient.Send(message);
                    smtpClient.Disconnect(true);
                }

                return true;
            }
            catch (Exception e)
            {
                // Only the inner exception's message is logged, which is empty when the exception
                // has no inner exception.
                Log.Error($"[AdminService][SendMail] {e.InnerException?.Message}");
                return false;
            }
        }
    }
}
