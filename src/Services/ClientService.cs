/*
 * Manages client KYC records in a SqlSugar database: admins edit a client's sections, list and add
 * clients, file reports against the current submission and view documents, while signed-in clients
 * verify their email by OTP, complete their details and upload documents. Uploaded files arrive as
 * data-URI strings, are checked by TryParseFile and IsAllowedFile, written AES-encrypted under the
 * content root by StoreEncryptedFile, and recorded as rows that hold the full path and an
 * encrypted file name. Calls that change a client's data may start a new submission through the
 * private RefreshSubmission, which retires the current one and inserts a Pending one. Between
 * calls, state lives only in the database, the files on disk and the per-client OTP key in Redis,
 * so SendOTP has to run before VerifyOTP. Most public methods catch exceptions, log them and
 * return a generic internal-error response, and those that write files delete them again on that
 * path.
 */
#region

using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using E_KYC.API.Authorization;
using E_KYC.API.Extensions;
using E_KYC.API.ViewModel;
using E_KYC.API.ViewModel.Model;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Settings;
using Microsoft.Extensions.Options;
using MapsterMapper;
using Serilog;
using SqlSugar;
using System;
using Engine;
using MailKit.Net.Smtp;
using Microsoft.IdentityModel.Tokens;
using MimeKit;
using Newtonsoft.Json;

#endregion

namespace E_KYC.API.Services;

public partial class ClientService : BaseService, IClientService
{
    /// <summary>
    /// Holds the AES key and IV used for stored files and file names, plus the company name and
    /// SMTP settings for OTP mail.
    /// </summary>
    private readonly BaseSetting _baseSetting;
    private readonly INotifyService _notifyService;
    private readonly IAuthService _authService;
    /// <summary>
    /// Holds the per-client email OTP between SendOTP and VerifyOTP.
    /// </summary>
    private readonly IRedisRepository _redisRepository;
    /// <summary>
    /// Its ContentRootPath is the base folder for every encrypted file this class writes.
    /// </summary>
    private readonly IWebHostEnvironment _webHostEnvironment;
    /// <summary>
    /// Issuer and signing key used by TryTrustedUserId to validate tokens passed to the view
    /// actions.
    /// </summary>
    private readonly JwtSetting _jwtSetting;

    public ClientService(ISugarUnitOfWork<DbContext> context, IHttpContextAccessor httpContextAccessor, IOptions<BaseSetting> option,
        INotifyService notifyService, IAuthService authService, IRedisRepository redisRepository, IWebHostEnvironment webHostEnvironment,
        IOptions<JwtSetting> jwtOption)
        : base(context, httpContextAccessor)
    {
        // Options are read once here, so setting changes after construction are not seen by this
        // instance.
        _baseSetting = option.Value;
        _jwtSetting = jwtOption.Value;
        _notifyService = notifyService;
        _authService = authService;
        _redisRepository = redisRepository;
        _webHostEnvironment = webHostEnvironment;
    }

    /// <summary>
    /// Applies one section of the request, chosen by UpdateType, to a client, saves the client and
    /// its one-to-one and director-board rows in one UpdateNav call, then moves the submission on
    /// depending on the caller's role. Sections whose request part is null are skipped, but the
    /// client's ModifiedBy and ModifiedDate are still stamped and saved.
    /// </summary>
    public async Task<ContentResponseModel<ClientViewModel>> UpdateClient(UpdateClientRequestModel request, RoleTypeEnum role)
    {
        // All six navigations are loaded so UpdateNav below can compare and write them. This query
        // runs before the try block, so an exception thrown here is not caught by this method.
        var client = await _context.Db.Queryable<TblClient>().Includes(x => x.TblPaymentDetails)
                                                             .Includes(x => x.TblSubmissions)
                                                             .Includes(x => x.TblDirectorBoards)
                                                             .Includes(x => x.TblBeneficiaryInfo)
                                                             .Includes(x => x.TblCompanyInfo)
                                                             .Includes(x => x.TblBankInfo)
                                                             .FirstAsync(x => x.Id == request.ClientId);

        try
        {
            // A missing client falls to the NotFound response at the end of this if.
            if (client != null)
            {
                switch (request.UpdateType)
                {
                    case UpdateClientType.PersonalInfo:
                        // When personalInfo is null, nothing in this section changes, although the
                        // save and the role-based steps below still run.
                        if (request.personalInfo != null)
                        {
                            client.Status = request.personalInfo.Status;
                            // Status is always written; StatusOnly limits the change to Status
                            // alone, which the admin log below also reports differently.
                            if (!request.personalInfo.StatusOnly)
                            {
                                client.NRIC = request.personalInfo.NRIC;
                                client.Nationality = request.personalInfo.Nationality;
                                client.Nationality2 = request.personalInfo.Nationality2;
                                client.Gender = request.personalInfo.Gender;
                                client.DateOfBirth = request.personalInfo.DateOfBirth;
                                client.ContactNo = request.personalInfo.ContactNo;
                                client.Address1 = request.personalInfo.Address1;
                                client.Address2 = request.personalInfo.Address2;
                                client.Address3 = request.personalInfo.Address3;
                                client.PlaceOfIssue = request.personalInfo.PlaceOfIssue;
                                client.IssueDate = request.personalInfo.DateOfIssue;
                                client.ExpiryDate = request.personalInfo.DateOfExpiry;
                                client.FullName = request.personalInfo.FullName;
                                client.RealName = request.personalInfo.RealName;
                                // Country is derived from Nationality rather than taken from the
                                // request, e.g. Singaporean gives Singapore, and a null or
                                // unmapped nationality gives null.
                                client.Country = MapCountryEnum(request.personalInfo.Nationality);
                                client.Designation = request.personalInfo.Designation;
                                client.Alias = request.personalInfo.Alias;
                            }
                        }
                        break;
                    case UpdateClientType.PaymentDetails:
                        if (request.PaymentDetails != null)
                        {
                            // An existing row is edited in place and stamped as modified;
                            // otherwise a new row is created and stamped as created.
                            if (client.TblPaymentDetails != null)
                            {
                                client.TblPaymentDetails.BeneficiaryCountry = request.PaymentDetails.BeneficiaryCountry;
                                client.TblPaymentDetails.Currency = request.PaymentDetails.Currency;
                                client.TblPaymentDetails.PurposeTransfer = request.PaymentDetails.PurposeTransfer;
                                client.TblPaymentDetails.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                                client.TblPaymentDetails.ModifiedDate = DateTime.UtcNow;
                            }
                            else
                            {
                                // This new row is saved through the TblPaymentDetails include of
                                // the UpdateNav call below.
                                client.TblPaymentDetails = new TblPaymentDetails
                                {
                                    CreateDate = DateTime.UtcNow,
                                    CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                                    BeneficiaryCountry = request.PaymentDetails.BeneficiaryCountry,
                                    Currency = request.PaymentDetails.Currency,
                                    PurposeTransfer = request.PaymentDetails.PurposeTransfer
                                };
                            }
                        }

                        break;
                    case UpdateClientType.CompanyInfo:
                        if (request.CompanyInfo != null)
                        {
                            if (client.TblCompanyInfo != null)
                            {
                                client.TblCompanyInfo.CompanyName = request.CompanyInfo.CompanyName;
                                client.TblCompanyInfo.TradingAs = request.CompanyInfo.TradingAs;
                                client.TblCompanyInfo.RegistrationNo = request.CompanyInfo.RegistrationNo;
                                client.TblCompanyInfo.IncorporateDate = request.CompanyInfo.IncorporateDate;
                                client.TblCompanyInfo.IncorporateCountry = request.CompanyInfo.IncorporateCountry;
                                client.TblCompanyInfo.ContactNo = request.CompanyInfo.ContactNo;
                                client.TblCompanyInfo.Email = request.CompanyInfo.Email;
                                client.TblCompanyInfo.Website = request.CompanyInfo.Website;
                                client.TblCompanyInfo.IndustryType = request.CompanyInfo.IndustryType;
                                client.TblCompanyInfo.Address1 = request.CompanyInfo.Address1;
                                client.TblCompanyInfo.Address2 = request.CompanyInfo.Address2;
                                client.TblCompanyInfo.Address3 = request.CompanyInfo.Address3;

                                // The operating address is all-or-nothing: if any of the three
                                // operation lines is non-empty, all three are taken from the
                                // request, empty ones included. If every line is empty, the
                                // registered address is copied, e.g. Address1 "A" with all
                                // operation lines empty gives AddressOperation1 "A".
                                if (!string.IsNullOrEmpty(request.CompanyInfo.AddressOperation1) || !string.IsNullOrEmpty(request.CompanyInfo.AddressOperation2) || !string.IsNullOrEmpty(request.CompanyInfo.AddressOperation3))
                                {
                                    client.TblCompanyInfo.AddressOperation1 = request.CompanyInfo.AddressOperation1;
                                    client.TblCompanyInfo.AddressOperation2 = request.CompanyInfo.AddressOperation2;
                                    client.TblCompanyInfo.AddressOperation3 = request.CompanyInfo.AddressOperation3;
                                }
                                else
                                {
                                    client.TblCompanyInfo.AddressOperation1 = request.CompanyInfo.Address1;
                                    client.TblCompanyInfo.AddressOperation2 = request.CompanyInfo.Address2;
                                    client.TblCompanyInfo.AddressOperation3 = request.CompanyInfo.Address3;
                                }
                                client.TblCompanyInfo.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                                client.TblCompanyInfo.ModifiedDate = DateTime.UtcNow;
                            }
                            else
                            {
                                // In this new-row branch the operation lines are copied exactly as
                                // given, with no fallback to the registered address.
                                client.TblCompanyInfo = new TblCompanyInfo()
                                {
                                    CompanyName = request.CompanyInfo.CompanyName,
                                    TradingAs = request.CompanyInfo.TradingAs,
                                    RegistrationNo = request.CompanyInfo.RegistrationNo,
                                    IncorporateDate = request.CompanyInfo.IncorporateDate,
                                    IncorporateCountry = request.CompanyInfo.IncorporateCountry,
                                    ContactNo = request.CompanyInfo.ContactNo,
                                    Email = request.CompanyInfo.Email,
                                    Website = request.CompanyInfo.Website,
                                    IndustryType = request.CompanyInfo.IndustryType,
                                    Address1 = request.CompanyInfo.Address1,
                                    Address2 = request.CompanyInfo.Address2,
                                    Address3 = request.CompanyInfo.Address3,
                                    AddressOperation1 = request.CompanyInfo.AddressOperation1,
                                    AddressOperation2 = request.CompanyInfo.AddressOperation2,
                                    AddressOperation3 = request.CompanyInfo.AddressOperation3,
                                    CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                                    CreateDate = DateTime.UtcNow,
                                };
                            }
                        }
                        break;
                    case UpdateClientType.BeneficiaryInfo:
                        if (request.BeneficiaryInfo != null)
                        {
                            if (client.TblBeneficiaryInfo != null)
                            {
                                client.TblBeneficiaryInfo.Name = request.BeneficiaryInfo.Name;
                                client.TblBeneficiaryInfo.Address1 = request.BeneficiaryInfo.Address1;
                                client.TblBeneficiaryInfo.Address2 = request.BeneficiaryInfo.Address2;
                                client.TblBeneficiaryInfo.Address3 = request.BeneficiaryInfo.Address3;
                                client.TblBeneficiaryInfo.ContactNo = request.BeneficiaryInfo.ContactNo;
                                client.TblBeneficiaryInfo.Nationality = request.BeneficiaryInfo.Nationality;
                                client.TblBeneficiaryInfo.NRIC = request.BeneficiaryInfo.NRIC;
                                client.TblBeneficiaryInfo.BusinessRegistrationNumber = request.BeneficiaryInfo.BusinessRegistrationNumber;
                                client.TblBeneficiaryInfo.UniqueId = request.BeneficiaryInfo.UniqueId;
                                client.TblBeneficiaryInfo.BusinessName = request.BeneficiaryInfo.BusinessName;
                                client.TblBeneficiaryInfo.Country = request.BeneficiaryInfo.Country;
                                client.TblBeneficiaryInfo.DateOfBirth = request.BeneficiaryInfo.DateOfBirth;
                                client.TblBeneficiaryInfo.IDType = request.BeneficiaryInfo.IDType;
                                client.TblBeneficiaryInfo.Designation = request.BeneficiaryInfo.Designation;
                                client.TblBeneficiaryInfo.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                                client.TblBeneficiaryInfo.ModifiedDate = DateTime.UtcNow;
                            }
                            else
                            {
                                // ClientId is set explicitly here, linking the new beneficiary row
                                // to this client.
                                client.TblBeneficiaryInfo = new TblBeneficiaryInfo
                                {
                                    Name = request.BeneficiaryInfo.Name,
                                    Address1 = request.BeneficiaryInfo.Address1,
                                    Address2 = request.BeneficiaryInfo.Address2,
                                    Address3 = request.BeneficiaryInfo.Address3,
                                    ContactNo = request.BeneficiaryInfo.ContactNo,
                                    Nationality = request.BeneficiaryInfo.Nationality,
                                    ClientId = client.Id,
                                    NRIC = request.BeneficiaryInfo.NRIC,
                                    BusinessRegistrationNumber = request.BeneficiaryInfo.BusinessRegistrationNumber,
                                    BusinessName = request.BeneficiaryInfo.BusinessName,
                                    Country = request.BeneficiaryInfo.Country,
                                    DateOfBirth = request.BeneficiaryInfo.DateOfBirth,
                                    UniqueId = request.BeneficiaryInfo.UniqueId,
                                    IDType = request.BeneficiaryInfo.IDType,
                                    Designation = request.BeneficiaryInfo.Designation,
                                    CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                                    CreateDate = DateTime.UtcNow,
                                };
                            }
                        }
                        break;
                    case UpdateClientType.DirectorBoards:
                        // The request list is applied only when the loaded navigation is non-null;
                        // if it is null, the director-board update is skipped silently.
                        if (request.DirectorBoards != null && client.TblDirectorBoards != null)
                        {
                            // The whole list is rebuilt from the request. An entry without Id
                            // becomes a new row with a default Id and gets CreateDate and
                            // CreatedBy stamped. An entry with an Id keeps it and gets
                            // ModifiedDate and ModifiedBy stamped instead, with CreateDate left at
                            // default. E.g. entries {Id=null} and {Id=X} give one created-stamped
                            // row and one modified-stamped row with Id X.
                            client.TblDirectorBoards = request.DirectorBoards.Select(x => new TblDirectorBoard()
                            {
                                ClientId = client.Id,
                                Id = x.Id ?? default,
                                Name = x.Name,
                                Designation = x.Designation,
                                Nationality = x.Nationality,
                                CreateDate = x.Id != null ? default : DateTime.UtcNow,
                                CreatedBy = x.Id != null ? null : _httpContextAccessor?.HttpContext?.User.GetAuthorizedName(),
                                ModifiedDate = x.Id == null ? default : DateTime.UtcNow,
                                ModifiedBy = x.Id == null ? null : _httpContextAccessor?.HttpContext?.User.GetAuthorizedName()
                            }).ToList();
                        }
                        break;
                    case UpdateClientType.BankInfo:
                        if (request.BankInfo != null)
                        {
                            if (client.TblBankInfo != null)
                            {
                                client.TblBankInfo.BankName = request.BankInfo.BankName;
                                client.TblBankInfo.BranchName = request.BankInfo.BranchName;
                                client.TblBankInfo.SwiftCode = request.BankInfo.SwiftCode;
                                client.TblBankInfo.AccountNo = request.BankInfo.AccountNo;
                                client.TblBankInfo.AccountType = request.BankInfo.AccountType;
                                client.TblBankInfo.Address1 = request.BankInfo.Address1;
                                client.TblBankInfo.Address2 = request.BankInfo.Address2;
                                client.TblBankInfo.Address3 = request.BankInfo.Address3;
                                client.TblBankInfo.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                                client.TblBankInfo.ModifiedDate = DateTime.UtcNow;
                            }
                            else
                            {
                                client.TblBankInfo = new TblBankInfo()
                                {
                                    BankName = request.BankInfo.BankName,
                                    BranchName = request.BankInfo.BranchName,
                                    SwiftCode = request.BankInfo.SwiftCode,
                                    AccountNo = request.BankInfo.AccountNo,
                                    AccountType = request.BankInfo.AccountType,
                                    ClientId = client.Id,
                                    Address1 = request.BankInfo.Address1,
                                    Address2 = request.BankInfo.Address2,
                                    Address3 = request.BankInfo.Address3,
                                    CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                                    CreateDate = DateTime.UtcNow
                                };
                            }
                        }
                        break;
                }

                // Stamped for every UpdateType, including one whose section data was null.
                client.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                client.ModifiedDate = DateTime.UtcNow;

                // These options are passed only to the director-board include below; the other
                // navigations use SqlSugar's defaults.
                var updateNavOptions = new UpdateNavOptions()
                {
                    OneToManyInsertOrUpdate = true,
                    IgnoreNullColumns = true,
                };

                // Saves the client and all five navigations in one call; a false result is
                // reported as a database error.
                var result = await _context.Db.UpdateNav(client)
                                              .Include(x => x.TblBankInfo)
                                              .Include(x => x.TblCompanyInfo)
                                              .Include(x => x.TblBeneficiaryInfo)
                                              .Include(x => x.TblPaymentDetails)
                                              .Include(x => x.TblDirectorBoards, updateNavOptions)
                                              .ExecuteCommandAsync();

                if (result)
                {
                    // An admin edit always starts a new Pending submission, without notifying,
                    // before writing the admin log.
                    if (role == RoleTypeEnum.Admin)
                    {
                        // This runs on every admin edit, including a status-only change, so the
                        // client's previous submission stops being current.
                        await RefreshSubmission(client.Id, false);

                        switch (request.UpdateType)
                        {
                            case UpdateClientType.PersonalInfo:
                                if (request.personalInfo != null && request.personalInfo.StatusOnly)
                                {
                                    await AddAdminLog(ActionEnum.AddKyc, $"{request.personalInfo.Status.ToDisplayName()} Client  - {client.FullName}", request);
                                }
                                else
                                {
                                    await AddAdminLog(ActionEnum.AddKyc, $"Update Client {request.UpdateType.ToDisplayName()} - {client.FullName}", request);
                                }
                                break;
                            default:
                                await AddAdminLog(ActionEnum.AddKyc, $"Update Client {request.UpdateType.ToDisplayName()} - {client.FullName}", request);
                                break;
                        }
                    }
                    else
                    {
                        // For a non-admin caller, a new submission starts only when the newest
                        // current submission is in Requested status; any other status leaves the
                        // submission alone.
                        var currentKyc = await _context.Db.Queryable<TblSubmission>()
                            .Where(x => x.ClientId == client.Id && x.isCurrent == true).OrderByDescending(x => x.CreateDate).FirstAsync();
                        if (currentKyc != null)
                        {
                            // Passing true makes RefreshSubmission also add a notification about
                            // the new submission.
                            if (currentKyc.Status == SubmissionStatusEnum.Requested)
                            {
                                await RefreshSubmission(client.Id, true);
                            }
                        }

                    }
                    // The response is built from the in-memory client, so it shows the values just
                    // assigned.
                    return new ContentResponseModel<ClientViewModel>(ResponseStatusEnum.OK, "success", new (client));
                }
                else
                {
                    return new ContentResponseModel<ClientViewModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.DatabaseError);
                }
            }
            else
            {
                return new ContentResponseModel<ClientViewModel>(ResponseStatusEnum.NotFound, "Client Not Found", null, APIErrorCode.InvalidFieldValue);
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown while saving, refreshing or logging end here and fall through to
            // the generic error response below.
            Log.Error(ex, $"[ClientService][UpdateClient] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new ContentResponseModel<ClientViewModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.DatabaseError);
    }

    /// <summary>
    /// Lists clients with their newest current submission, filtered by an optional search key and a
    /// date range, sorted by the requested field, either paged or in full.
    /// </summary>
    public async Task<ListResponseModel<ClientViewModel>> GetList(GetClientListRequestModel request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Each sort option maps to one column: the UserName option sorts by Email, the three
            // modified or updated options all sort by ModifiedDate, and any other value sorts by
            // CreateDate.
            Expression<Func<TblClient, object>> sortBy = request.OrderBy switch
            {
                SortOrderEnum.Name => x => x.FullName,
                SortOrderEnum.UserName => x => x.Email,
                SortOrderEnum.ModifiedDate or SortOrderEnum.UpdatedDate or SortOrderEnum.DateUpdated => x => x.ModifiedDate,
                _ => x => x.CreateDate
            };

            // ToPageListAsync fills this with the total number of matching rows; in the All case
            // it stays 0 and is not used.
            RefAsync<int> total = 0;
            // The include keeps at most one submission per client: the current one with the latest
            // CreateDate. The search matches FullName or Email, ignoring case, and is applied only
            // when SearchKey is non-empty.
            var query = _context.Db.Queryable<TblClient>()
                .Includes(x => x.TblSubmissions.Where(y => y.isCurrent).OrderByDescending(y => y.CreateDate).Take(1).ToList())
                .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.FullName.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase)
                                                                     || x.Email.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                .FilterByDate(request.FromDate, request.ToDate)
                .OrderBy(sortBy, request.SortType.ToOrderByType());

            // All returns every match and ignores Page and PageSize.
            var clients = request.All ? await query.ToListAsync(cancellationToken)
                                      : await query.ToPageListAsync(request.Page, request.PageSize, total, cancellationToken);

            // The admin log records the search key when one was given, e.g. "View Client List -
            // tan".
            await AddAdminLog(ActionEnum.View_Client, $"View Client List{(!string.IsNullOrEmpty(request.SearchKey) ? " - " + request.SearchKey : "")}", request);

            return new ListResponseModel<ClientViewModel>
            {
                Status = ResponseStatusEnum.OK,
                Message = ResponseMessage.Success,
                Data = clients.Select(x => new ClientViewModel(x)).ToList(),
                Total = request.All ? clients.Count : total
            };
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][GetList] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new ListResponseModel<ClientViewModel>
        {
            Status = ResponseStatusEnum.InternalServerError,
            ErrorCode = APIErrorCode.INTERNAL_SERVER_ERROR
        };
    }

    /// <summary>
    /// Creates an active client whose email is not verified, with Country derived from Nationality;
    /// only the identity fields from the request are stored.
    /// </summary>
    public async Task<ContentResponseModel<ClientViewModel>> AddClient(AddClientRequestModel request)
    {
        try
        {
            var newClient = new TblClient()
            {
                FullName = request.FullName,
                NRIC = request.NRIC,
                Nationality = request.Nationality,
                Country = MapCountryEnum(request.Nationality),
                Gender = request.Gender,
                PlaceOfIssue = request.PlaceOfIssue,
                IssueDate = request.DateOfIssue,
                ExpiryDate = request.DateOfExpiry,
                Status = ClientStatusEnum.Active,
                IsEmailVerify = false,
                CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                CreateDate = DateTime.UtcNow
            };

            // The inserted entity is returned from the database, so the response carries its
            // generated values.
            var result = await _context.Db.Insertable(newClient).ExecuteReturnEntityAsync();
            if (result != null)
            {
                await AddAdminLog(ActionEnum.AddKyc, "Add Client - " + result.FullName, request);
                return new ContentResponseModel<ClientViewModel>(ResponseStatusEnum.Created, ResponseMessage.Created, new ClientViewModel(result));
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][AddClient] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new ContentResponseModel<ClientViewModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.DatabaseError);
    }

    /// <summary>
    /// Stores report files for the client's current submission, then, in one transaction, inserts
    /// their rows and sets the submission's status, reasons and remark.
    /// </summary>
    public async Task<BaseResponseModel> SubmitReport(SubmitReportRequestModel request)
    {
        var files = new List<IFormFile>();
        // Every file is parsed and checked before anything is read or written, so a single bad
        // entry rejects the whole request with no files stored; empty strings are skipped.
        foreach (var dataUri in request.Files.Where(x => !string.IsNullOrEmpty(x)))
        {
            var file = TryParseFile(dataUri);
            if (file == null || !IsAllowedFile(file))
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.BadRequest, ErrorCode = APIErrorCode.WrongFileType, Message = "Wrong file type" };
            }
            files.Add(file);
        }

        // Collects every file path written in this call so the failure path at the end can delete
        // them.
        var storedPaths = new List<string>();
        try
        {
            var client = await _context.Db.Queryable<TblClient>().FirstAsync(x => x.Id == request.ClientId);
            if (client == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.ClientNotFound, Message = "Client Not Found" };
            }

            // Several current submissions may exist; the one with the latest CreateDate is used.
            var submission = await _context.Db.Queryable<TblSubmission>()
                .Where(x => x.ClientId == client.Id && x.isCurrent == true)
                .OrderByDescending(x => x.CreateDate).FirstAsync();
            if (submission == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.DataNotFound, Message = "Submission Not Found" };
            }

            var adminName = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
            var reports = new List<TblReportSubmission>();
            foreach (var file in files)
            {
                // Writes to <content root>/submisison/<clientId>/report; the file is on disk
                // before the transaction starts.
                var (name, fullPath) = await StoreEncryptedFile(file, "submisison", client.Id.ToString(), "report");
                storedPaths.Add(fullPath);
                reports.Add(new TblReportSubmission
                {
                    SubmissionId = submission.Id,
                    Filename = AESUtil.EncryptBase64(name, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV),
                    ContentType = file.ContentType,
                    Path = fullPath,
                    CreatedBy = adminName,
                    CreateDate = DateTime.UtcNow
                });
            }

            // The report rows and the status update share this transaction; leaving the method
            // without Commit leaves neither applied.
            using var uow = _context.CreateContext(isTran: true);
            if (reports.Count > 0)
            {
                await uow.Db.Insertable(reports).ExecuteCommandAsync();
            }

            // A null Reasons list is stored as an empty JSON array, "[]".
            var reasons = JsonConvert.SerializeObject(request.Reasons ?? new List<string>());
            var updated = await uow.Db.Updateable<TblSubmission>()
                .SetColumns(x => new TblSubmission()
                {
                    Status = request.Status,
                    Reasons = reasons,
                    Remark = request.Remark,
                    ModifiedBy = adminName,
                    ModifiedDate = DateTime.UtcNow
                })
                .Where(x => x.Id == submission.Id)
                .ExecuteCommandHasChangeAsync();

            // Commits only if the submission row was changed; otherwise the transaction is not
            // committed and execution falls to the cleanup below.
            if (updated)
            {
                uow.Commit();
                await AddAdminLog(ActionEnum.ClientModified, $"Submit Report ({request.Status.ToDisplayName()}) - {client.FullName}", request);
                return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][SubmitReport] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        // Reached on a failed update or an exception; every file written by this call is deleted
        // before the error response.
        storedPaths.ForEach(DeleteStoredFile);
        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.DatabaseError, Message = "System internal error" };
    }

    /// <summary>
    /// Returns a document only when the token passes validation for the given role: a client may
    /// read only documents whose ClientId matches its own id, while an admin needs the DocumentView
    /// permission. Every other case, including an unknown role or an exception, yields null.
    /// </summary>
    public async Task<TblDocument> ViewDocument(Guid DocumentId, RoleTypeEnum role, JwtSecurityToken jToken)
    {
        try
        {
            if (role == RoleTypeEnum.Client)
            {
                // The client id is taken from the validated token's claims, not from the request.
                if (TryTrustedUserId(jToken, AuthRoleName.Client, out var clientId))
                {
                    // Filtering by both ids means a document belonging to another client is
                    // returned as null.
                    return await _context.Db.Queryable<TblDocument>().FirstAsync(x => x.Id == DocumentId && x.ClientId == clientId);
                }
            }
            else if (role == RoleTypeEnum.Admin)
            {
                // An admin may read any document, with no client filter.
                if (await AdminHolds(jToken, AdminPermission.DocumentView))
                {
                    return await _context.Db.Queryable<TblDocument>().FirstAsync(x => x.Id == DocumentId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][ViewDocument] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        // Callers receive null for both a missing document and a denied request.
        return null!;
    }

    public async Task<TblReportSubmission> ViewReport(Guid ReportId, RoleTypeEnum role, JwtSecurityToken jToken)
    {
        try
        {
            if (role == RoleTypeEnum.Client)
            {
                if (TryTrustedUserId(jToken, AuthRoleName.Client, out var clientId))
                {
                    // The report is loaded first and ownership is then checked through its
                    // submission's ClientId.
                    var report = await _context.Db.Queryable<TblReportSubmission>().Includes(x => x.TblSubmission).FirstAsync(x => x.Id == ReportId);
                    // A report whose submission is missing or belongs to another client yields
                    // null, the same as a missing report.
                    if (report?.TblSubmission != null && report.TblSubmission.ClientId == clientId)
                    {
                        return report;
                    }
                }
            }
            else if (role == RoleTypeEnum.Admin)
            {
                if (await AdminHolds(jToken, AdminPermission.ReportView))
                {
                    return await _context.Db.Queryable<TblReportSubmission>().Includes(x => x.TblSubmission).FirstAsync(x => x.Id == ReportId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][ViewReport] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return null!;
    }

    /// <summary>
    /// Creates a six-digit OTP for the signed-in client, stores it in Redis for five minutes and
    /// mails it to the client's email.
    /// </summary>
    public async Task<BaseResponseModel> SendOTP(ClientEmailRequestModel request)
    {
        try
        {
            var client = await CurrentClient();
            if (client == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.ClientNotFound, Message = "Client Not Found" };
            }

            // GetInt32 excludes its upper bound, so values are 0 to 999999, and "D6" pads them to
            // six digits, e.g. 42 becomes "000042".
            var otp = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            // The key is per client, so every send uses the same key; the five-minute expiry
            // matches the time stated in the mail.
            var stored = await _redisRepository.SetStringAsync(key: OtpKey(client.Id), value: otp, expiry: TimeSpan.FromMinutes(5), redisDb: RedisDbEnum.EKYC);
            // If storing fails, no mail is sent. If mailing fails, the stored OTP stays in Redis
            // but the caller gets an error.
            if (stored && SendOtpMail(client.Email, otp))
            {
                await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, "Send Email OTP - " + client.Email, client.FullName, client.Id, request);
                return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][SendOTP] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.ServerError, Message = "System internal error" };
    }

    /// <summary>
    /// Checks the submitted OTP against the one stored for the signed-in client and, on a match,
    /// marks the client's email as verified.
    /// </summary>
    public async Task<BaseResponseModel> VerifyOTP(ClientEmailVerifyRequestModel request)
    {
        try
        {
            var client = await CurrentClient();
            if (client == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.ClientNotFound, Message = "Client Not Found" };
            }

            var stored = await _redisRepository.GetStringAsync(key: OtpKey(client.Id), redisDb: RedisDbEnum.EKYC);
            // A missing or expired key, an empty OTP, or a mismatch all give the same BadRequest.
            // Only the submitted value is trimmed, e.g. "004213 " matches a stored "004213".
            if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(request.OTP) || stored != request.OTP.Trim())
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.BadRequest, ErrorCode = APIErrorCode.InvalidVerifyOrToken, Message = "Invalid or expired OTP" };
            }

            // The result of this update is not checked, so success is returned even if no row
            // changed. The OTP key is not removed here and lapses at its expiry.
            await _context.Db.Updateable<TblClient>()
                .SetColumns(x => new TblClient() { IsEmailVerify = true, ModifiedBy = client.FullName, ModifiedDate = DateTime.UtcNow })
                .Where(x => x.Id == client.Id)
                .ExecuteCommandHasChangeAsync();

            await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, "Verify Email - " + client.Email, client.FullName, client.Id, request);
            return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][VerifyOTP] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.ServerError, Message = "System internal error" };
    }

    /// <summary>
    /// Overwrites the signed-in client's personal details with the request, derives Country from
    /// Nationality and sets IsInfoCompleted.
    /// </summary>
    public async Task<BaseResponseModel> InfoCompleting(ClientCompleteInfoRequestModel request)
    {
        try
        {
            var client = await CurrentClient();
            if (client == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.ClientNotFound, Message = "Client Not Found" };
            }

            client.NRIC = request.NRIC;
            client.Nationality = request.Nationality;
            client.Nationality2 = request.Nationality2;
            client.Gender = request.Gender;
            client.DateOfBirth = request.DateOfBirth;
            client.ContactNo = request.ContactNo;
            client.Address1 = request.Address1;
            client.Address2 = request.Address2;
            client.Address3 = request.Address3;
            client.PlaceOfIssue = request.PlaceOfIssue;
            client.IssueDate = request.DateOfIssue;
            client.ExpiryDate = request.DateOfExpiry;
            client.FullName = request.FullName;
            client.RealName = request.RealName;
            client.Country = MapCountryEnum(request.Nationality);
            client.Designation = request.Designation;
            client.Alias = request.Alias;
            client.IsInfoCompleted = true;
            client.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
            client.ModifiedDate = DateTime.UtcNow;

            // Updating the whole entity writes every column, so fields left null in the request
            // are stored as null.
            if (await _context.Db.Updateable(client).ExecuteCommandHasChangeAsync())
            {
                await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, "Complete Client Info - " + client.FullName, client.FullName, client.Id, request);
                return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][InfoCompleting] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.DatabaseError, Message = "System internal error" };
    }

    public async Task<BaseResponseModel> ClientTypeUpdate(ClientTypeUpdateRequestModel request)
    {
        try
        {
            // The signed-in client changes its own type, whatever ClientId the request names.
            var client = await CurrentClient();
            if (client == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.ClientNotFound, Message = "Client Not Found" };
            }

            // Only ClientType and the modification stamps change; ModifiedBy is the client's name,
            // not the token name.
            var updated = await _context.Db.Updateable<TblClient>()
                .SetColumns(x => new TblClient() { ClientType = request.ClientType, ModifiedBy = client.FullName, ModifiedDate = DateTime.UtcNow })
                .Where(x => x.Id == client.Id)
                .ExecuteCommandHasChangeAsync();

            if (updated)
            {
                await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, $"Update Client Type ({request.ClientType.ToDisplayName()}) - {client.FullName}", client.FullName, client.Id, request);
                return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][ClientTypeUpdate] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.DatabaseError, Message = "System internal error" };
    }

    /// <summary>
    /// Stores one or more documents for the signed-in client and, if the client has no current
    /// submission, starts one and notifies.
    /// </summary>
    public async Task<BaseResponseModel> DocComplete(ClientCompleteDocRequestModel request)
    {
        var files = new List<(AddClientDocRequestModel Doc, IFormFile File)>();
        // Every document is parsed and checked first, so one missing, empty or disallowed file
        // rejects the whole request before anything is written.
        foreach (var doc in request.Documents)
        {
            var file = TryParseFile(doc.File);
            if (file == null || !IsAllowedFile(file))
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.BadRequest, ErrorCode = APIErrorCode.WrongFileType, Message = "Wrong file type" };
            }
            files.Add((doc, file));
        }

        var storedPaths = new List<string>();
        try
        {
            var client = await CurrentClient();
            if (client == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.ClientNotFound, Message = "Client Not Found" };
            }

            var documents = new List<TblDocument>();
            // The files are written one by one and their paths recorded so the failure path can
            // delete them.
            foreach (var (doc, file) in files)
            {
                var document = await StoreClientDocument(file, doc.DocumentType, doc.ExtraInfo, client.Id);
                storedPaths.Add(document.Path!);
                documents.Add(document);
            }

            if (documents.Count > 0)
            {
                await _context.Db.Insertable(documents).ExecuteCommandAsync();
            }

            // Only a client with no current submission gets a new one; an existing current
            // submission is left unchanged.
            var hasSubmission = await _context.Db.Queryable<TblSubmission>().AnyAsync(x => x.ClientId == client.Id && x.isCurrent == true);
            if (!hasSubmission)
            {
                await RefreshSubmission(client.Id, true);
            }

            await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, "Complete Client Documents - " + client.FullName, client.FullName, client.Id, request);
            return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][DocComplete] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        // Reached only after an exception; every file written by this call is deleted before the
        // error response.
        storedPaths.ForEach(DeleteStoredFile);
        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.DatabaseError, Message = "System internal error" };
    }

    /// <summary>
    /// Adds one document for the client id given by the caller, which is not checked against the
    /// signed-in user.
    /// </summary>
    public async Task<ContentResponseModel<ClientAddDocumentRespModel>> ClientAddDocment(AddClientDocRequestModel request, Guid ClientId)
    {
        var file = TryParseFile(request.File);
        if (file == null || !IsAllowedFile(file))
        {
            return new ContentResponseModel<ClientAddDocumentRespModel>(ResponseStatusEnum.BadRequest, "Wrong file type", null, APIErrorCode.WrongFileType);
        }

        string? storedPath = null;
        try
        {
            // Looked up before the file is stored, so a missing client leaves nothing on disk.
            var client = await _context.Db.Queryable<TblClient>().FirstAsync(x => x.Id == ClientId);
            if (client == null)
            {
                return new ContentResponseModel<ClientAddDocumentRespModel>(ResponseStatusEnum.NotFound, "Client Not Found", null, APIErrorCode.ClientNotFound);
            }

            // The file is written before the row is inserted; storedPath lets the failure path
            // delete it.
            var document = await StoreClientDocument(file, request.DocumentType, request.ExtraInfo, client.Id);
            storedPath = document.Path;

            var result = await _context.Db.Insertable(document).ExecuteReturnEntityAsync();
            if (result != null)
            {
                await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, $"Add Client Document ({request.DocumentType.ToDisplayName()}) - {client.FullName}", client.FullName, client.Id, request);
                return new ContentResponseModel<ClientAddDocumentRespModel>(ResponseStatusEnum.OK, ResponseMessage.Success,
                    new ClientAddDocumentRespModel { Id = result.Id, DocumentType = result.DocumentType });
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][ClientAddDocment] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        // A null storedPath means the failure came before the file was written, so there is
        // nothing to delete.
        if (storedPath != null)
        {
            DeleteStoredFile(storedPath);
        }
        return new ContentResponseModel<ClientAddDocumentRespModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.DatabaseError);
    }

    /// <summary>
    /// Deletes one of the client's documents: first the row, then its file on disk.
    /// </summary>
    public async Task<BaseResponseModel> ClientRemoveDocment(RemoveClientDocRequestModel request, Guid ClientId)
    {
        try
        {
            // Scoping the lookup to ClientId makes another client's document look missing, giving
            // NotFound.
            var document = await _context.Db.Queryable<TblDocument>().FirstAsync(x => x.Id == request.DocId && x.ClientId == ClientId);
            if (document == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.NotExist, Message = "Document Not Found" };
            }

            var removed = await _context.Db.Deleteable<TblDocument>().Where(x => x.Id == document.Id && x.ClientId == ClientId).ExecuteCommandHasChangeAsync();
            if (removed)
            {
                // The file is deleted only after the row is gone; errors while deleting are logged
                // inside DeleteStoredFile and do not change the response.
                DeleteStoredFile(document.Path);
                await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, $"Remove Client Document ({document.DocumentType.ToDisplayName()})",
                    _httpContextAccessor.HttpContext?.User.GetAuthorizedName() ?? string.Empty, ClientId, request);
                return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][ClientRemoveDocment] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.DatabaseError, Message = "System internal error" };
    }

    /// <summary>
    /// Builds the signed-in client's dashboard: current submission status, document count, report
    /// count and the latest notifications.
    /// </summary>
    public async Task<ContentResponseModel<ClientDashboardRespModel>> Dashboard()
    {
        try
        {
            // With no signed-in user, the id is Guid.Empty and the client lookup finds nothing.
            var clientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
            var client = await _context.Db.Queryable<TblClient>()
                .Includes(x => x.TblSubmissions.Where(y => y.isCurrent).OrderByDescending(y => y.CreateDate).Take(1).ToList(), z => z.TblReportSubmissions)
                .FirstAsync(x => x.Id == clientId);
            if (client == null)
            {
                return new ContentResponseModel<ClientDashboardRespModel>(ResponseStatusEnum.NotFound, "Client Not Found", null, APIErrorCode.ClientNotFound);
            }

            var submission = client.TblSubmissions?.FirstOrDefault();
            // Counts only the client's own documents; rows with a ShareholderId are excluded.
            var documentCount = await _context.Db.Queryable<TblDocument>().Where(x => x.ClientId == client.Id && x.ShareholderId == null).CountAsync();
            // Only the five most recent notifications are returned, newest first.
            var notifications = await _context.Db.Queryable<TblNotification>()
                .Where(x => x.ClientId == client.Id)
                .OrderByDescending(x => x.CreateDate).Take(5)
                .ToListAsync(x => new NotificationViewModel(x));

            return new ContentResponseModel<ClientDashboardRespModel>(ResponseStatusEnum.OK, ResponseMessage.Success, new ClientDashboardRespModel
            {
                SubmissionStatus = submission?.Status,
                DocumentCount = documentCount,
                ReportCount = submission?.TblReportSubmissions?.Count ?? 0,
                Notifications = notifications
            });
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][Dashboard] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new ContentResponseModel<ClientDashboardRespModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.DatabaseError);
    }

    /// <summary>
    /// Starts a new Pending submission for the given client with the notification step enabled,
    /// then logs it under the client's name.
    /// </summary>
    public async Task<BaseResponseModel> RefreshSubmission(BaseRequestModel request, Guid ClientId)
    {
        try
        {
            var client = await _context.Db.Queryable<TblClient>().FirstAsync(x => x.Id == ClientId);
            if (client == null)
            {
                return new BaseResponseModel { Status = ResponseStatusEnum.NotFound, ErrorCode = APIErrorCode.ClientNotFound, Message = "Client Not Found" };
            }

            // Always passes true, so a notification is added whichever role calls this.
            await RefreshSubmission(client.Id, true);
            await AddAdminLog(ActionEnum.ClientModified, UserTypeEnum.Client, "Refresh Submission - " + client.FullName, client.FullName, client.Id, request);
            return new BaseResponseModel { Status = ResponseStatusEnum.OK, Message = ResponseMessage.Success };
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][RefreshSubmission] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        return new BaseResponseModel { Status = ResponseStatusEnum.InternalServerError, ErrorCode = APIErrorCode.DatabaseError, Message = "System internal error" };
    }

    /// <summary>
    /// The client's current submission stops being current and a new current one starts as Pending;
    /// a refresh by the client notifies the admins.
    /// </summary>
    private async Task RefreshSubmission(Guid clientId, bool byClient)
    {
        // Read before the transaction so the same name stamps the retired rows, the new row and
        // the notification.
        var name = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();

        // Clearing the current flag and inserting the new row commit together. If either step
        // throws, Commit is not reached and the exception goes to the caller.
        using (var uow = _context.CreateContext(isTran: true))
        {
            await uow.Db.Updateable<TblSubmission>()
                .SetColumns(x => new TblSubmission() { isCurrent = false, ModifiedBy = name, ModifiedDate = DateTime.UtcNow })
                .Where(x => x.ClientId == clientId && x.isCurrent == true)
                .ExecuteCommandAsync();

            await uow.Db.Insertable(new TblSubmission
            {
                ClientId = clientId,
                isCurrent = true,
                Status = SubmissionStatusEnum.Pending,
                CreatedBy = name,
                CreateDate = DateTime.UtcNow
            }).ExecuteCommandAsync();

            uow.Commit();
        }

        // The notification is added only after the commit, so a failure here does not undo the new
        // submission.
        if (byClient)
        {
            await _notifyService.AddNotification(new AddNotificationRequestModel
            {
                ClientId = clientId,
                Message = "New Submission - " + (name ?? clientId.ToString())
            });
        }
    }

    /// <summary>
    /// Only four nationalities map to a country; null or any other value gives null.
    /// </summary>
    private ClientCountryEnum? MapCountryEnum(NationalityEnum? nationality) => nationality switch
    {
        NationalityEnum.Malaysian => ClientCountryEnum.Malaysia,
        NationalityEnum.Singaporean => ClientCountryEnum.Singapore,
        NationalityEnum.Chinese => ClientCountryEnum.China,
        NationalityEnum.Other => ClientCountryEnum.Other,
        _ => null
    };

    /// <summary>
    /// Stores the new files of a shareholder's documents; the rows are not inserted here (UpdateNav does).
    /// </summary>
    private async Task<List<TblDocument>> StoreShareHolderDocument(List<DocumentModel> documents, Guid clientId)
    {
        var result = new List<TblDocument>();
        // A null list is treated as empty. Entries without a usable file are skipped rather than
        // rejecting the call, so the result can be shorter than the input.
        foreach (var document in documents ?? new List<DocumentModel>())
        {
            var stored = await StoreSingleShareHolderDocument(document, clientId);
            if (stored != null)
            {
                result.Add(stored);
            }
        }
        return result;
    }

    /// <summary>
    /// Stores the file of one shareholder document and gives its row (not inserted), or null when it has no file.
    /// </summary>
    private async Task<TblDocument?> StoreSingleShareHolderDocument(DocumentModel document, Guid clientId)
    {
        var file = TryParseFile(document.File);
        // A disallowed file type also gives null, the same as a missing file.
        if (file == null || !IsAllowedFile(file))
        {
            return null;
        }

        return await StoreClientDocument(file, document.DocumentType, null, clientId);
    }

    #region Private helpers

    /// <summary>
    /// Stores the file encrypted under uploads/client/&lt;clientId&gt; and gives its (not yet inserted) row.
    /// </summary>
    private async Task<TblDocument> StoreClientDocument(IFormFile file, DocumentTypeEnum documentType, string? extraInfo, Guid clientId)
    {
        // Writes to <content root>/uploads/client/<clientId>.
        var (name, fullPath) = await StoreEncryptedFile(file, "uploads", "client", clientId.ToString());
        return new TblDocument
        {
            ClientId = clientId,
            DocumentType = documentType,
            Filename = AESUtil.EncryptBase64(name, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV),
            ContentType = file.ContentType,
            Path = fullPath,
            ExtraInfo = extraInfo,
            CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
            CreateDate = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Writes the file, encrypted, as a new unique name in the folder under the content root; gives the name and full path.
    /// </summary>
    private async Task<(string Name, string FullPath)> StoreEncryptedFile(IFormFile file, params string[] folders)
    {
        // Joins the content root and the given folders, e.g. ("uploads", "client", id) gives
        // <root>/uploads/client/<id>; CreateDirectory leaves an existing folder as it is.
        var directory = Path.Combine(new[] { _webHostEnvironment.ContentRootPath }.Concat(folders).ToArray());
        Directory.CreateDirectory(directory);

        // The name is a new GUID in "N" form (32 hex digits) plus the uploaded extension, e.g.
        // "passport.pdf" becomes "<32 hex digits>.pdf", so the uploaded name never reaches the
        // disk.
        var name = $"{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}";
        var fullPath = Path.Combine(directory, name);

        // The whole file is buffered in memory and encrypted in one pass before it is written.
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        await File.WriteAllBytesAsync(fullPath, AESUtil.EncryptBase64Byte(stream.ToArray(), _baseSetting.EncryptionKey, _baseSetting.EncryptionIV));

        return (name, fullPath);
    }

    /// <summary>
    /// Deletes a stored file if the path exists; a null or empty path is ignored, and any error is
    /// logged instead of thrown.
    /// </summary>
    private static void DeleteStoredFile(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientService][DeleteStoredFile] Exception: {ex.Message}");
        }
    }

    /// <summary>
    /// The file of a data URI, or null when it is empty or not a data URI.
    /// </summary>
    private static IFormFile? TryParseFile(string? dataUri)
    {
        // Null and empty input give null without calling ParseToFile.
        if (string.IsNullOrEmpty(dataUri))
        {
            return null;
        }

        try
        {
            // Only a FormatException from parsing is turned into null; any other exception reaches
            // the caller.
            var file = ParseToFile(dataUri);
            // A file that parses to zero bytes is treated as no file.
            return file.Length > 0 ? file : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Images, PDF and text/Word files, by extension (as UpdateShareHolder checks them).
    /// </summary>
    private bool IsAllowedFile(IFormFile file)
    {
        // Path.GetExtension keeps the dot and the case, so only lower-case extensions match, e.g.
        // "scan.PNG" falls to the default and is refused.
        switch (Path.GetExtension(file.FileName))
        {
            case ".jpg":
            case ".png":
            case ".gif":
            case ".jpeg":
                return CheckFileValid(file, FileTypeEnums.Image, out _);
            case ".pdf":
                return CheckFileValid(file, FileTypeEnums.Pdf, out _);
            case ".txt":
            case ".doc":
            case ".docx":
                return CheckFileValid(file, FileTypeEnums.Doc, out _);
            default:
                return false;
        }
    }

    /// <summary>
    /// Looks up the client whose id is the signed-in user's id; with no user, Guid.Empty is used
    /// and the result is null.
    /// </summary>
    private Task<TblClient> CurrentClient()
    {
        var clientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
        return _context.Db.Queryable<TblClient>().FirstAsync(x => x.Id == clientId);
    }

    /// <summary>
    /// One key per client, e.g. "EmailOTP-" followed by the client's GUID, shared by SendOTP and
    /// VerifyOTP.
    /// </summary>
    private static string OtpKey(Guid clientId) => $"EmailOTP-{clientId}";

    /// <summary>
    /// The user id of a token that this program signed, still valid, for the role; the view
    /// actions pass the token from the address, so it is validated here.
    /// </summary>
    private bool TryTrustedUserId(JwtSecurityToken? jToken, string role, out Guid userId)
    {
        userId = Guid.Empty;
        if (jToken == null || string.IsNullOrEmpty(jToken.RawData))
        {
            return false;
        }

        try
        {
            // Checks the raw token's signature against the configured key, its issuer, the fixed
            // audience "fe" and, by default, its lifetime; any failure throws and yields false.
            new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(jToken.RawData, new TokenValidationParameters
            {
                ValidIssuer = _jwtSetting.Issuer,
                ValidAudience = "fe",
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(_jwtSetting.Key)),
            }, out _);
        }
        catch (Exception)
        {
            return false;
        }

        // The role is read from the "amr" claim and the user id from the "jti" claim. The id must
        // parse as a GUID; otherwise userId is left empty and the result is false.
        return jToken.Claims.FirstOrDefault(x => x.Type == "amr")?.Value == role
            && Guid.TryParse(jToken.Claims.FirstOrDefault(x => x.Type == "jti")?.Value, out userId);
    }

    /// <summary>
    /// Whether the token is an admin's whose group holds the permission.
    /// </summary>
    private async Task<bool> AdminHolds(JwtSecurityToken jToken, AdminPermission permission)
    {
        if (!TryTrustedUserId(jToken, AuthRoleName.Admin, out var adminId))
        {
            return false;
        }

        // Loads the admin with its group and the group's access rights so the permission can be
        // checked in memory.
        var admin = await _context.Db.Queryable<TblAdmin>()
            .Includes(x => x.TblAdminGroup, y => y.TblAccessRights)
            .FirstAsync(x => x.Id == adminId);

        // An admin with no group, or a token whose id matches no admin, gets no permission.
        return admin?.TblAdminGroup != null
            && admin.TblAdminGroup.TblAccessRights.Any(x => x.Permission == permission);
    }

    /// <summary>
    /// Sends the OTP mail synchronously over SMTP with the configured sender; returns false, after
    /// logging, on any failure.
    /// </summary>
    private bool SendOtpMail(string toEmail, string otp)
    {
        try
        {
            MimeMessage message = new MimeMessage();
            // The same configured address is used as the sender and as the SMTP login.
            message.From.Add(new MailboxAddress(_baseSetting.CompanyName, _baseSetting.OTPEmail));
            message.To.Add(new MailboxAddress(toEmail, toEmail));
            message.Subject = "Email Verification";
            BodyBuilder bodyBuilder = new BodyBuilder()
            {
                HtmlBody = $"<p>Hi, <br>This Mail is from {_baseSetting.CompanyName}." +
                           $"<br>Your e-mail verification code is:<br>" +
                           $"<br><strong>OTP: {otp}</strong></p>" +
                           $"<br>The code expires in 5 minutes." +
                           $"<br><br><strong>* Please take note, if above request isn't request by you. Please contact us for assist.</strong>",
                TextBody = $"Hi, This Mail is from {_baseSetting.CompanyName}. Your e-mail verification code is OTP: {otp} (it expires in 5 minutes)."
            };

            message.Body = bodyBuilder.ToMessageBody();
            using (var smtpClient = new SmtpClient())
            {
                // The certificate revocation check is turned off for this connection.
                smtpClient.CheckCertificateRevocation = false;
                // The third argument of Connect is the configured SSL flag for this host and port.
                smtpClient.Connect(_baseSetting.OTPEmailHost, _baseSetting.OTPEmailPort, _baseSetting.OTPEmailSSL);
                smtpClient.Authenticate(_baseSetting.OTPEmail, _baseSetting.OTPEmailPass);
                smtpClient.Send(message);
                smtpClient.Disconnect(true);
            }

            // True means the SMTP server accepted the message.
            return true;
        }
        catch (Exception e)
        {
            Log.Error($"[ClientService][SendOtpMail] {e.InnerException?.Message ?? e.Message}");
            return false;
        }
    }

    #endregion
}
