/*
 * Implements the admin side of the KYC API: listing, viewing, creating and updating admin
 * accounts, issuing and tracking emailed registration links, checking those links when they are
 * opened, reporting the caller's access rights, building dashboard figures and writing a database
 * backup. Every method works through the SqlSugar unit of work inherited from BaseService, and
 * several identify the caller from the current HTTP user's claims. LinkGenerate, SendMail,
 * GetLinkList, UpdateLinkStatus and VerifyLink share one data path. LinkGenerate mails an
 * encrypted token and stores a row keyed by its identifier, and VerifyLink later decrypts that
 * token and moves the matching row to Scanned. The admin and link-list operations record an audit
 * entry through AddAdminLog once they succeed.
 */
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using Serilog;
using E_KYC.DAL.Entity;
using Microsoft.AspNetCore.Http;
using E_KYC.API.Extensions;
using SqlSugar;
using E_KYC.DAL.Settings;
using Microsoft.Extensions.Options;
using Engine;
using Newtonsoft.Json;
using E_KYC.API.ViewModel;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using MailKit.Net.Smtp;
using MimeKit;
using Microsoft.AspNetCore.Hosting;

namespace E_KYC.API.Services
{
    public class AdminService : BaseService, IAdminService
    {
        /// <summary>
        /// Settings read by this service: the AES key and IV in raw and Base64 form, the HMAC
        /// private key, the SMTP account, the client-side domain and the company name.
        /// </summary>
        private readonly BaseSetting _baseSetting;
        private readonly ITokenService _tokenService;
        /// <summary>
        /// Supplies ContentRootPath, which is the root folder for database backup files.
        /// </summary>
        private readonly IWebHostEnvironment _webHostEnvironment;

        /// <summary>
        /// The base constructor keeps the unit of work and HTTP context accessor; every method
        /// below uses them as _context and _httpContextAccessor.
        /// </summary>
        public AdminService(
            IOptions<BaseSetting> option,
            ISugarUnitOfWork<E_KYC.DAL.DbContext.DbContext> context,
            IHttpContextAccessor httpContextAccessor,
            ITokenService tokenService,
            IWebHostEnvironment webHostEnvironment) : base(context, httpContextAccessor)
        {
            _baseSetting = option.Value;
            _tokenService = tokenService;
            _webHostEnvironment = webHostEnvironment;
        }

        public async Task<ListResponseModel<AdminViewModel>> GetAdminList(GetAdminListRequestModel request, CancellationToken cancellationToken = default)
        {
            // Maps the requested sort field to a column expression. Any value not listed,
            // including one that is not a defined enum member, falls back to CreateDate.
            var sortBy = request.OrderBy switch
            {
                SortOrderEnum.DateCreated => (System.Linq.Expressions.Expression<Func<TblAdmin, object>>)(x => x.CreateDate),
                SortOrderEnum.DateUpdated => (System.Linq.Expressions.Expression<Func<TblAdmin, object>>)(x => x.ModifiedDate),
                SortOrderEnum.UserName => (System.Linq.Expressions.Expression<Func<TblAdmin, object>>)(x => x.Username),
                _ => (System.Linq.Expressions.Expression<Func<TblAdmin, object>>)(x => x.CreateDate),
            };

            // RefAsync lets the asynchronous paging call write the matching row count back into
            // this variable. The non-paged branch never assigns it.
            RefAsync<int> total = 0;
            // Both branches use the same filters and differ only at the end: All returns every
            // matching row, otherwise one page is returned. Includes loads each admin's group and,
            // through it, the group's access rights, so AdminViewModel can read them. WhereIF adds
            // a filter only when its condition holds, so a null Status or an empty SearchKey
            // leaves that filter off.
            var admins = request.All ? await _context.Db.Queryable<TblAdmin>()
                                            .Includes(x => x.TblAdminGroup, y => y.TblAccessRights)
                                            .WhereIF(request.Status.HasValue, x => x.Status == request.Status)
                                            .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.Username.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                                            .FilterByDate(request.FromDate, request.ToDate)
                                            .OrderBy(sortBy, request.SortType.ToOrderByType()).ToListAsync(cancellationToken) :
                                        await _context.Db.Queryable<TblAdmin>()
                                            .Includes(x => x.TblAdminGroup, y => y.TblAccessRights)
                                            .WhereIF(request.Status.HasValue, x => x.Status == request.Status)
                                            .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.Username.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                                            .FilterByDate(request.FromDate, request.ToDate)
                                            .OrderBy(sortBy, request.SortType.ToOrderByType()).ToPageListAsync(request.Page, request.PageSize, total, cancellationToken);

            await this.AddAdminLog(ActionEnum.ViewAdminList, "View Admin List", request);
            // A null result becomes an empty list, so Data is never null on success.
            return new ListResponseModel<AdminViewModel>
            {
                Status = ResponseStatusEnum.Success,
                Message = ResponseMessage.Success,
                Data = admins != null ? admins.Select(x => new AdminViewModel(x)).ToList() : new(),
                Total = total
            };
        }

        public async Task<ContentResponseModel<AdminViewModel>> GetAdminDetail(GetAdminDetailRequestModel request)
        {
            // The group and its access rights are loaded together. A missing id gives null here
            // rather than an exception, which is handled below.
            var admin = await _context.Db.Queryable<TblAdmin>().Includes(x => x.TblAdminGroup, y => y.TblAccessRights).FirstAsync(x => x.Id == request.AdminId);
            if (admin == null)
            {
                return new ContentResponseModel<AdminViewModel>()
                {
                    Status = ResponseStatusEnum.NotFound,
                    ErrorCode = APIErrorCode.USR_NOT_FOUND,
                    Message = $"Admin with {request.AdminId} were not found."
                };
            }

            // The audit entry is written only after the admin has been found, so failed lookups
            // leave no log.
            await this.AddAdminLog(ActionEnum.ViewAdminDetail, "View Admin Detail - " + admin.Name, request);
            return new ContentResponseModel<AdminViewModel>()
            {
                Status = ResponseStatusEnum.Success,
                Message = ResponseMessage.Success,
                Data = new AdminViewModel(admin)
            };
        }

        /// <summary>
        /// Order of checks: username uniqueness first, then group existence, then the insert. An
        /// early return at either check writes nothing.
        /// </summary>
        public async Task<ContentResponseModel<AdminViewModel>> AddAdmin(AddAdminRequestModel request)
        {
            // Usernames are compared by exact equality. Any existing row with the same name,
            // enabled or not, blocks creation.
            var chkAdmin = await _context.Db.Queryable<TblAdmin>().Where(x => x.Username == request.Username).FirstAsync();
            if (chkAdmin == null)
            {
                // The password is stored AES-encrypted as Base64, using the key and IV from
                // settings, and not hashed. UpdateAdmin encrypts with the same call, so both paths
                // store passwords in one format.
                var pwd = Engine.AESUtil.EncryptBase64(request.Password, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                // New accounts always start enabled and never as super admin, whatever the request
                // holds. CreatedBy comes from the caller's claims and is null when there is no
                // HTTP context.
                var newAdmin = new TblAdmin()
                {
                    ContactNo = request.ContactNo,
                    Email = request.Email,
                    Name = request.Name,
                    Password = pwd,
                    Username = request.Username,
                    CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                    CreateDate = DateTime.UtcNow,
                    IsSuperAdmin = false,
                    Status = true
                };

                // The group is looked up only after the admin object is built. An unknown GroupId
                // returns before any insert happens.
                var Group = await _context.Db.Queryable<TblAdminGroup>().Includes(x => x.TblAccessRights).Where(x => x.Id == request.GroupId).FirstAsync();
                if (Group == null)
                {
                    return new ContentResponseModel<AdminViewModel>(ResponseStatusEnum.BadRequest, "Admin Group Not Found", null, APIErrorCode.INVALID_ADM_GROUP);
                }
                newAdmin.GroupId = Group.Id;
                var result = await _context.Db.Insertable(newAdmin).ExecuteReturnEntityAsync();
                if (result != null)
                {
                    // The group already loaded above is attached to the inserted entity, so the
                    // view model shows group data without a second query.
                    result.TblAdminGroup = Group;

                    await this.AddAdminLog(ActionEnum.CreateNewAdmin, "Create new Admin - " + result.Name, request);
                    return new ContentResponseModel<AdminViewModel>(ResponseStatusEnum.Created, ResponseMessage.Created, new AdminViewModel(result));
                }
                else
                {
                    return new ContentResponseModel<AdminViewModel>(ResponseStatusEnum.InternalError, "Internal Error", null, APIErrorCode.SYS_INTERNAL_ERR);
                }
            }
            else
            {
                return new ContentResponseModel<AdminViewModel>()
                {
                    Status = ResponseStatusEnum.BadRequest,
                    Message = ResponseMessage.UsernameHasUsed,
                    ErrorCode = APIErrorCode.USER_INUSE,
                };
            }
        }

        /// <summary>
        /// Status is always applied. StatusOnly decides whether the profile, group and password
        /// fields are also replaced.
        /// </summary>
        public async Task<ContentResponseModel<AdminViewModel>> UpdateAdmin(UpdateAdminRequestModel request)
        {
            // This loads only the admin row, without its group.
            var admin = await _context.Db.Queryable<TblAdmin>().FirstAsync(x => x.Id == request.AdminId);
            if (admin != null)
            {
                admin.Status = request.Status;
                if (!request.StatusOnly)
                {
                    // An unknown GroupId returns BadRequest before the update runs, so the status
                    // change in the same request is discarded as well.
                    var Group = await _context.Db.Queryable<TblAdminGroup>().Includes(x => x.TblAccessRights).Where(x => x.Id == request.GroupId).FirstAsync();
                    if (Group != null)
                    {
                        admin.Name = request.Name;
                        admin.ContactNo = request.ContactNo;
                        admin.Email = request.Email;
                        admin.GroupId = Group.Id;
                        admin.TblAdminGroup = Group;
                        admin.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                        admin.ModifiedDate = DateTime.UtcNow;
                        // The password is replaced only when ChangePass is set. Otherwise the
                        // stored ciphertext is kept as it is.
                        if (request.ChangePass)
                        {
                            var pwd = Engine.AESUtil.EncryptBase64(request.Password, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
                            admin.Password = pwd;
                        }
                    }
                    else
                    {
                        return new ContentResponseModel<AdminViewModel>(ResponseStatusEnum.BadRequest, "Invalid GroupID", null, APIErrorCode.INVALID_ADM_GROUP);
                    }
                }

                // ExecuteCommandHasChangeAsync returns true only when at least one row was
                // affected. Any other outcome is reported as an internal error.
                var result = await _context.Db.Updateable(admin).ExecuteCommandHasChangeAsync();

                if (result)
                {
                    // A status-only update logs one Enable or Disable entry. A full update logs
                    // one entry, plus a second one when the password changed.
                    if (request.StatusOnly)
                        await this.AddAdminLog(ActionEnum.UpdateAdmin, (request.Status ? "Enable" : "Disable") + " Admin - " + admin.Name, request);
                    else
                    {
                        await this.AddAdminLog(ActionEnum.UpdateAdmin, "Update Admin - " + admin.Name, request);
                        if (request.ChangePass)
                            await this.AddAdminLog(ActionEnum.UpdateAdmin, "Update Admin Password - " + admin.Name, request);
                    }
                    return new ContentResponseModel<AdminViewModel>(ResponseStatusEnum.Success, "success", new AdminViewModel(admin));
                }
                else
                {
                    return new ContentResponseModel<AdminViewModel>(ResponseStatusEnum.InternalError, "System internal error", null, APIErrorCode.SYS_INTERNAL_ERR);
                }
            }
            else
            {
                return new ContentResponseModel<AdminViewModel>(ResponseStatusEnum.NotFound, "User Not Found", null, APIErrorCode.USR_NOT_FOUND);
            }
        }

        /// <summary>
        /// The link expires seven days from now (UTC) unless the request supplies ExpireDate, which
        /// is then used unchanged.
        /// </summary>
        public async Task<ContentResponseModel<RegisterLinkViewModel>> LinkGenerate(LinkGenerateRequestModel request)
        {
            var expDate = DateTime.UtcNow;
            if (request.ExpireDate.HasValue)
            {
                expDate = request.ExpireDate.Value;
            }
            else
            {
                expDate = expDate.AddDays(7);
            }

            // The identifier is an HMAC-SHA256 of the expiry Unix timestamp joined to a random
            // code from GUID.GetRandomCode(8), keyed with PrivateKey and lowercased. It is what
            // ties the mailed token to the stored row.
            var uniqueIdentifier = ShaUtil.HMACSHA256Encrypt(expDate.toUnixTimeStamp().ToString() + GUID.GetRandomCode(8), _baseSetting.PrivateKey, DataType.STRING).ToLower();
            var linkEncrypt = new LinkEncryptModel(expDate.toUnixTimeStamp(), uniqueIdentifier);
            // The expiry and identifier are serialised to JSON and AES-encrypted to lowercase hex
            // with the Base64 key and IV. VerifyLink decrypts with the same pair, so changing
            // either setting invalidates every outstanding link.
            var encryptedData = Engine.AESUtil.EncryptHexa(linkEncrypt.ToJson(), _baseSetting.EncryptionKeyBase64, _baseSetting.EncryptionIVBase64).ToLower();

            // The link points at /verify on the same scheme and host that served this request.
            var linkUrl = $"{_httpContextAccessor.HttpContext.Request.Scheme}://{_httpContextAccessor.HttpContext.Request.Host}/verify?p={encryptedData}";

            // URLCode and RegisterLink start empty. VerifyLink fills RegisterLink once the link is
            // opened.
            var newGnerateLink = new TblGenerateLink
            {
                ExpiredDate = expDate,
                CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                CreateDate = DateTime.UtcNow,
                AdminId = _httpContextAccessor.HttpContext.User.GetAuthorizedUserId(),
                Email = request.Email,
                UniqueIdentifier = uniqueIdentifier,
                VerifyLink = linkUrl,
                URLCode = "",
                RegisterLink = "",
                Status = LinkStatus.Generated
            };

            // The mail is sent before the row is inserted. If sending fails, nothing is stored and
            // the method falls through to the internal-error response.
            var sendMail = await this.SendMail(newGnerateLink, linkUrl);
            if (sendMail)
            {
                var result = await _context.Db.Insertable(newGnerateLink).ExecuteReturnEntityAsync();
                if (result != null)
                {
                    await this.AddAdminLog(ActionEnum.AdminGenerateLink, "Admin Generate Register Link - " + request.Email, request);
                    return new ContentResponseModel<RegisterLinkViewModel>
                    {
                        Status = ResponseStatusEnum.Created,
                        Message = ResponseMessage.Created,
                        Data = new RegisterLinkViewModel()
                        {
                            Id = result.Id,
                            CreateDate = result.CreateDate,
                            CreatedBy = result.CreatedBy,
                            Email = result.Email,
                            ExpiredDate = result.ExpiredDate,
                            LinkStatus = result.Status,
                            LinkURL = result.VerifyLink
                        }
                    };
                }
            }
            return new ContentResponseModel<RegisterLinkViewModel>
            {
                Status = ResponseStatusEnum.InternalError,
                Message = "Internal Server Error",
                ErrorCode = APIErrorCode.SYS_INTERNAL_ERR
            };
        }

        public async Task<ListResponseModel<RegisterLinkViewModel>> GetLinkList(LinkGeneratorListRequestModel request)
        {
            // Unlike the admin list, there is no username option here. UserName and any other
            // value sort by CreateDate.
            var sortBy = request.OrderBy switch
            {
                SortOrderEnum.DateCreated => (System.Linq.Expressions.Expression<Func<TblGenerateLink, object>>)(x => x.CreateDate),
                SortOrderEnum.DateUpdated => (System.Linq.Expressions.Expression<Func<TblGenerateLink, object>>)(x => x.ModifiedDate),
                _ => (System.Linq.Expressions.Expression<Func<TblGenerateLink, object>>)(x => x.CreateDate),
            };

            RefAsync<int> total = 0;
            // Same pattern as GetAdminList, filtering on Email instead of Username. All skips
            // paging, and only the paged branch fills total.
            var registerLinks = request.All ? await _context.Db.Queryable<TblGenerateLink>()
                                        .WhereIF(request.Status.HasValue, x => x.Status == request.Status)
                                        .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.Email.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                                        .FilterByDate(request.FromDate, request.ToDate)
                                        .OrderBy(sortBy, request.SortType.ToOrderByType())
                                        .ToListAsync() :
                                    await _context.Db.Queryable<TblGenerateLink>()
                                        .WhereIF(request.Status.HasValue, x => x.Status == request.Status)
                                        .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.Email.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                                        .FilterByDate(request.FromDate, request.ToDate)
                                        .OrderBy(sortBy, request.SortType.ToOrderByType())
                                        .ToPageListAsync(request.Page, request.PageSize, total);

            await this.AddAdminLog(ActionEnum.ViewLinkGeneratorList, "View Register Link List", request);
            return new ListResponseModel<RegisterLinkViewModel>
            {
                Status = ResponseStatusEnum.Success,
                Message = ResponseMessage.Success,
                Data = registerLinks != null ? registerLinks.Select(x => new RegisterLinkViewModel()
                {
                    Email = x.Email,
                    LinkStatus = x.Status,
                    LinkURL = x.VerifyLink,
                    CreateDate = x.CreateDate,
                    CreatedBy = x.CreatedBy,
                    ExpiredDate = x.ExpiredDate,
                    Id = x.Id,
                    ModifiedBy = x.ModifiedBy,
                    ModifiedDate = x.ModifiedDate
                }).ToList() : new(),
                Total = total
            };
        }
        
        /// <summary>
        /// Sets whatever status the request gives, without checking the current one, so any state
        /// can be moved to any other.
        /// </summary>
        public async Task<BaseResponseModel> UpdateLinkStatus(LinkGeneratorUpdateRequestModel request)
        {
            BaseResponseModel resp = new BaseResponseModel();
            var genLink = await _context.Db.Queryable<TblGenerateLink>().Where(x => x.Id == request.LinkId).FirstAsync();
            if (genLink != null)
            {
                genLink.Status = request.Status;
                var result = await _context.Db.Updateable(genLink).ExecuteCommandHasChangeAsync();
                if (result)
                {
                    resp.Status = ResponseStatusEnum.Success;
                    resp.Message = ResponseMessage.Success;
                }
                else
                {
                    resp.Status = ResponseStatusEnum.InternalError;
                    resp.ErrorCode = APIErrorCode.SYS_INTERNAL_ERR;
                }
            }
            else
            {
                // A missing link is reported with the USR_NOT_FOUND code, the same code used for
                // missing admins.
                resp.Status = ResponseStatusEnum.NotFound;
                resp.ErrorCode = APIErrorCode.USR_NOT_FOUND;
            }
            return resp;
        }

        /// <summary>
        /// Reverses LinkGenerate's encoding: hex AES decryption with the Base64 key and IV, then
        /// JSON deserialisation.
        /// </summary>
        public async Task<ContentResponseModel<string>> VerifyLink(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                try
                {
                    // A malformed param makes decryption or parsing throw, and the catch below
                    // turns that into PARAM_INVALID. A null result instead skips this block and
                    // reaches the final BadRequest.
                    var linkEncryptModel = JsonConvert.DeserializeObject<LinkEncryptModel>(Engine.AESUtil.DecryptHexa(param, _baseSetting.EncryptionKeyBase64, _baseSetting.EncryptionIVBase64));
                    if (linkEncryptModel != null)
                    {
                        // A link is expired only when the current Unix timestamp is strictly
                        // greater than ExpDate. At exactly ExpDate it still passes. The stored
                        // row's status is not changed here.
                        if (DateTime.UtcNow.toUnixTimeStamp() > linkEncryptModel.ExpDate)
                        {
                            return new ContentResponseModel<string>
                            {
                                Status = ResponseStatusEnum.BadRequest,
                                ErrorCode = APIErrorCode.SYS_LINK_EXPIRED
                            };
                        }

                        // Matches the row whose UniqueIdentifier equals the decoded UrlCode and
                        // excludes Revoked, Registered and Expired rows. Generated and Scanned
                        // rows both match, so one link can be verified again while it is in
                        // Scanned.
                        var TblLink = await _context.Db.Queryable<TblGenerateLink>().Where(x => x.UniqueIdentifier == linkEncryptModel.UrlCode && (x.Status != LinkStatus.Revoked && x.Status != LinkStatus.Registered && x.Status != LinkStatus.Expired)).FirstAsync();
                        if (TblLink != null)
                        {
                            TblLink.Status = LinkStatus.Scanned;
                            TblLink.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                            TblLink.ModifiedDate = DateTime.UtcNow;
                            // The sign-up URL reuses the same encrypted param, so the client-side
                            // page receives the identical token.
                            TblLink.RegisterLink = _baseSetting.ClientSideDomain + "/auth/sign-up?p=" + param;

                            var result = await _context.Db.Updateable(TblLink).ExecuteCommandHasChangeAsync();
                            if (result)
                            {
                                return new ContentResponseModel<string>
                                {
                                    Status = ResponseStatusEnum.Success,
                                    Data = TblLink.RegisterLink
                                };
                            }
                            else
                            {
                                return new ContentResponseModel<string>
                                {
                                    Status = ResponseStatusEnum.InternalError
                                };
                            }
                        }
                        else
                        {
                            return new ContentResponseModel<string>
                            {
                                Status = ResponseStatusEnum.NotFound
                            };
                        }
                    }
                }
                catch (Exception)
                {
                    return new ContentResponseModel<string>
                    {
                        Status = ResponseStatusEnum.BadRequest,
                        ErrorCode = APIErrorCode.PARAM_INVALID
                    };
                }
            }
            return new ContentResponseModel<string>
            {
                Status = ResponseStatusEnum.BadRequest,
                ErrorCode = APIErrorCode.PARAM_INVALID
            };
        }

        public async Task<ListResponseModel<TblAccessRight>> GetAccessRight()
        {
            var resp = new ListResponseModel<TblAccessRight>()
            {
                Status = ResponseStatusEnum.InternalError,
                Message = "Internel System Error",
            };

            // A missing context or group claim becomes Guid.Empty, which is answered as an invalid
            // token.
            var groupId = _httpContextAccessor.HttpContext?.User.GetGroupId() ?? Guid.Empty;
            if (groupId != Guid.Empty)
            {
                // The group's access rights are loaded sorted by Permission.
                var group = await _context.Db.Queryable<TblAdminGroup>()
                                                                        .Includes(x => x.TblAccessRights.OrderBy(y => y.Permission).ToList())
                                                                        .Where(x => x.Id == groupId).FirstAsync();
                if (group != null)
                {
                    resp.Status = ResponseStatusEnum.Success;
                    resp.Message = ResponseMessage.Success;

                    // A master group is given every access right in the table, also sorted by
                    // Permission, instead of only the rights linked to it.
                    if (group.IsMasterGroup)
                    {
                        resp.Data = await _context.Db.Queryable<TblAccessRight>().OrderBy(y => y.Permission).ToListAsync();
                    }
                    else
                    {
                        resp.Data = group.TblAccessRights;
                    }
                }
                else
                {
                    resp.Status = ResponseStatusEnum.NotFound;
                    resp.Message = ResponseMessage.AccessRightNotFound;
                }
            }
            else
            {
                resp.Status = ResponseStatusEnum.BadRequest;
                resp.Message = ResponseMessage.InvalidToken;
            }

            return resp;
        }

        public async Task<ContentResponseModel<AdminDashboardRespModel>> GetDashboard()
        {
            // Data stays null and the status becomes InternalError if any query below throws. The
            // exception message is logged.
            var resp = new ContentResponseModel<AdminDashboardRespModel>();
            try
            {
                // The pending count covers only current submissions with status Pending. OnHold
                // ones are not counted here.
                var pendingCount = await _context.Db.Queryable<TblSubmission>().Where(x => x.isCurrent && x.Status == SubmissionStatusEnum.Pending).CountAsync();
                // A single query takes the five newest current submissions that are Pending or
                // OnHold, and they are split by status further down. The two lists therefore share
                // five slots, for example 3 pending and 2 on hold. Id is the client's id, not the
                // submission's.
                var pendingSubmissions = await _context.Db.Queryable<TblSubmission>().Includes(x => x.TblClient).Where(x => x.isCurrent && (x.Status == SubmissionStatusEnum.Pending || x.Status == SubmissionStatusEnum.OnHold)).OrderByDescending(x => x.CreateDate).Take(5)
                                            .Select(x => new AdminDashboardSubmissionModel()
                                            {
                                                Id = x.TblClient.Id,
                                                CreateDate = x.CreateDate,
                                                ClientName = x.TblClient.FullName,
                                                Status = x.Status
                                            }).ToListAsync();
                var notifications = await _context.Db.Queryable<TblNotification>().OrderByDescending(x => x.CreateDate).Take(5)
                                            .Select(x => new AdminDashboardNotificationModel()
                                            {
                                                CreateDate = x.CreateDate,
                                                CreatedBy = x.CreatedBy,
                                                Id = x.Id,
                                                Message = x.Message,
                                                ModifiedBy = x.ModifiedBy,
                                                ModifiedDate = x.ModifiedDate,
                                            }).ToListAsync();
                var totalClientCount = await _context.Db.Queryable<TblClient>().CountAsync();
                // Today starts at UTC midnight; adding a zero TimeSpan leaves it unchanged. The
                // comparison is strictly greater, so a record created exactly at midnight is not
                // counted. The OrderByDescending has no effect on a count.
                var todayNotificationCount = await _context.Db.Queryable<TblNotification>().OrderByDescending(x => x.CreateDate).Where(x => x.CreateDate > DateTime.UtcNow.Date.Add(new TimeSpan(0, 0, 0))).CountAsync();
                // SplitTable makes the query span the action log's split tables, so the count is
                // not limited to a single physical table.
                var todayAuditTrailCount = await _context.Db.Queryable<TblActionLog>().SplitTable().OrderByDescending(x => x.CreateDate).Where(x => x.CreateDate > DateTime.UtcNow.Date.Add(new TimeSpan(0, 0, 0))).CountAsync();
                var auditTrails = await _context.Db.Queryable<TblActionLog>().SplitTable().OrderByDescending(x => x.CreateDate).Take(5)
                                            .Select(x => new AdminDashboardAuditTrailModel()
                                            {
                                                CreateDate = x.CreateDate,
                                                CreatedBy = x.CreatedBy,
                                                Id = x.Id,
                                                ModifiedBy = x.ModifiedBy,
                                                ModifiedDate = x.ModifiedDate,
                                                Description = x.Description,
                                                IpAddress = x.IpAddress,
                                                Username = x.Username,
                                                Action = x.Action,
                                                ActionName = x.ActionName
                                            }).ToListAsync();

                resp.Data = new AdminDashboardRespModel()
                {
                    TotalPendingSubmissionsCount = pendingCount,
                    notifications = notifications,
                    pendingSubmissions = pendingSubmissions.Where(x => x.Status == SubmissionStatusEnum.Pending).ToList(),
                    TotalClientCount = totalClientCount,
                    TodayNotificationCount = todayNotificationCount,
                    TodayAuditTrailCount = todayAuditTrailCount,
                    auditTrails = auditTrails,
                    holdSubmissions = pendingSubmissions.Where(x => x.Status == SubmissionStatusEnum.OnHold).ToList()
                };

                resp.Status = ResponseStatusEnum.Success;
                resp.Message = ResponseMessage.Success;
            }
            catch (Exception ex)
            {
                Log.Error("[AdminService][GetDashboard][ERROR] Exception: " + ex.Message);
                resp.Status = ResponseStatusEnum.InternalError;
                resp.ErrorCode = APIErrorCode.SYS_INTERNAL_ERR;
            }

            return resp;
        }

        /// <summary>
        /// The caller's identity comes from the passed token, not from the HTTP context. The "jti"
        /// claim is read as the admin Guid, and "given_name" is used as the name in the log.
        /// </summary>
        public async Task<(bool, string)> DatabaseBackup(JwtSecurityToken jToken)
        {
            try
            {
                // This query is synchronous. If no admin matches, or a claim is missing or not a
                // Guid, the exception goes to the catch and the method returns false with an empty
                // path.
                var accessRight = _context.Db.Queryable<TblAdmin>()
                    .Includes(x => x.TblAdminGroup, y => y.TblAccessRights)
                    .Where(x => x.Id == new Guid(jToken.Claims.First(claim => claim.Type == "jti").Value))
                    .First().TblAdminGroup?.TblAccessRights
                    .Select(y => y.Permission)
                    .ToArray();

                if (accessRight != null && accessRight.Contains(AdminPermission.SystemOption_CreateBackupofDatabase))
                {
                    var root = _webHostEnvironment.ContentRootPath;

                    // The file goes under the content root's backup folder. Its name uses local
                    // time down to the minute, so two backups in the same minute share one path.
                    var filePath = Path.Combine(root, "backup", "EKYCDB_" + DateTime.Now.ToString("yyyyMMddHHmm") + ".sql");
                    // Backs up the database named by the current connection to filePath. The audit
                    // entry is written only when this reports success.
                    var success = _context.Db.DbMaintenance.BackupDataBase(_context.Db.Ado.Connection.Database, filePath);
                    if (success)
                    {
                        await this.AddAdminLog(ActionEnum.BackupDatabase, UserTypeEnum.Admin, "Backup & Download Database File", jToken.Claims.First(claim => claim.Type == "given_name").Value, new Guid(jToken.Claims.First(claim => claim.Type == "jti").Value), null);
                    }

                    Log.Error("[AdminService][DatabaseBackup] Database Backup Finish; Success = " + success);
                    // The path is returned even when the backup failed, so callers must check the
                    // flag first.
                    return (success, filePath);
                }
                else
                {
                    //no permission
                    return (false, "");
                }
            }
            catch (Exception ex)
            {
                Log.Error("[AdminService][DatabaseBackup][ERROR] Exception: " + ex.Message);
                return (false, "");
            }
        }

        /// <summary>
        /// Returns false on any failure instead of throwing, so LinkGenerate can choose not to
        /// store the link.
        /// </summary>
        private async Task<bool> SendMail(TblGenerateLink mailInfo, string redirectLink)
        {
            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress("Sample Solutions", _baseSetting.OTPEmail));
                // The recipient's address is also used as the display name.
                message.To.Add(new MailboxAddress(mailInfo.Email, mailInfo.Email));
                message.Subject = "Register Link";

                var builder = new BodyBuilder();
                // Both bodies show only the date part of the expiry, through ToLongDateString,
                // with no time of day.
                builder.HtmlBody = $"<p>Hi, <br>" +
                    $"This Mail is from Sample Solutions." +
                    $"<br>" +
                    $"Below is your registration link and its expired data:<br>" +
                    $"<br>" +
                    $"Link: <a href=\"{redirectLink}\">{redirectLink}</a><br>" +
                    $"Expired At: (UTC+0) {mailInfo.ExpiredDate.ToLongDateString()}</p>";
                builder.TextBody = "Hi, This Mail is from " + _baseSetting.CompanyName + ". Below is your registration link and its expired data: " + redirectLink + "; Expired At: " + mailInfo.ExpiredDate.ToLongDateString() + "";

                message.Body = builder.ToMessageBody();

                // Connect, Authenticate and Send run synchronously inside this async method.
                // Disposing the client closes the connection even when a step throws.
                using (var client = new SmtpClient())
                {
                    client.CheckCertificateRevocation = false;
                    client.Connect(_baseSetting.OTPEmailHost, _baseSetting.OTPEmailPort, _baseSetting.OTPEmailSSL);
                    client.Authenticate(_baseSetting.OTPEmail, _baseSetting.OTPEmailPass);
                    client.Send(message);
                    client.Disconnect(true);

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only the inner exception's message is logged. When there is no inner exception,
                // the entry contains just the prefix.
                Log.Error("[AdminService][SendMail] " + ex.InnerException?.Message);
                return false;
            }
        }
    }
}
