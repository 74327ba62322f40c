#region

#region

using System.Text.Json;
using E_KYC.API.Extensions;
using E_KYC.API.ViewModel;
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

#endregion

#endregion

namespace E_KYC.API.Services;

public partial class ClientService : BaseService, IClientService
{
    private readonly BaseSetting _baseSetting;
    private readonly INotifyService _notifyService;
    private readonly IAuthService _authService;
    private readonly IRedisRepository _redisRepository;
    private readonly IWebHostEnvironment _webHostEnvironment;

    public ClientService(ISugarUnitOfWork<DbContext> context, IHttpContextAccessor httpContextAccessor, IOptions<BaseSetting> option,
        INotifyService notifyService, IAuthService authService, IRedisRepository redisRepository, IWebHostEnvironment webHostEnvironment)
        : base(context, httpContextAccessor)
    {
        _baseSetting = option.Value;
        _notifyService = notifyService;
        _authService = authService;
        _redisRepository = redisRepository;
        _webHostEnvironment = webHostEnvironment;
    }

    public async Task<ContentResponseModel<ClientViewModel>> UpdateClient(UpdateClientRequestModel request, RoleTypeEnum role)
    {
        var client = await _context.Db.Queryable<TblClient>().Includes(x => x.TblPaymentDetails)
                                                             .Includes(x => x.TblSubmissions)
                                                             .Includes(x => x.TblDirectorBoards)
                                                             .Includes(x => x.TblBeneficiaryInfo)
                                                             .Includes(x => x.TblCompanyInfo)
                                                             .Includes(x => x.TblBankInfo)
                                                             .FirstAsync(x => x.Id == request.ClientId);

        try
        {
            if (client != null)
            {
                switch (request.UpdateType)
                {
                    case UpdateClientType.PersonalInfo:
                        if (request.personalInfo != null)
                        {
                            client.Status = request.personalInfo.Status;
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
                                client.Country = MapCountryEnum(request.personalInfo.Nationality);
                                client.Designation = request.personalInfo.Designation;
                                client.Alias = request.personalInfo.Alias;
                            }
                        }
                        break;
                    case UpdateClientType.PaymentDetails:
                        if (request.PaymentDetails != null)
                        {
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
                        if (request.DirectorBoards != null && client.TblDirectorBoards != null)
                        {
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

                client.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                client.ModifiedDate = DateTime.UtcNow;

                var updateNavOptions = new UpdateNavOptions()
                {
                    OneToManyInsertOrUpdate = true,
                    IgnoreNullColumns = true,
                };

                var result = await _context.Db.UpdateNav(client)
                                              .Include(x => x.TblBankInfo)
                                              .Include(x => x.TblCompanyInfo)
                                              .Include(x => x.TblBeneficiaryInfo)
                                              .Include(x => x.TblPaymentDetails)
                                              .Include(x => x.TblDirectorBoards, updateNavOptions)
                                              .ExecuteCommandAsync();

                if (result)
                {
                    if (role == RoleTypeEnum.Admin)
                    {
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
                        var currentKyc = await _context.Db.Queryable<TblSubmission>()
                            .Where(x => x.ClientId == client.Id && x.isCurrent == true).OrderByDescending(x => x.CreateDate).FirstAsync();
                        if (currentKyc != null)
                        {
                            if (currentKyc.Status == SubmissionStatusEnum.Requested)
                            {
                                await RefreshSubmission(client.Id, true);
                            }
                        }

                    }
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
            Log.Error($"[ClientService][UpdateClient] Exception: {ex.InnerException?.Message ?? "-"}");
        }

        return new ContentResponseModel<ClientViewModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.DatabaseError);
    }

    public Task<ListResponseModel<ClientViewModel>> GetList(GetClientListRequestModel request, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<ContentResponseModel<ClientViewModel>> AddClient(AddClientRequestModel request) => throw new NotImplementedException();
    public Task<BaseResponseModel> SubmitReport(SubmitReportRequestModel request) => throw new NotImplementedException();
    public Task<TblDocument> ViewDocument(Guid DocumentId, RoleTypeEnum role, System.IdentityModel.Tokens.Jwt.JwtSecurityToken jToken) => throw new NotImplementedException();
    public Task<TblReportSubmission> ViewReport(Guid ReportId, RoleTypeEnum role, System.IdentityModel.Tokens.Jwt.JwtSecurityToken jToken) => throw new NotImplementedException();
    public Task<BaseResponseModel> SendOTP(ClientEmailRequestModel request) => throw new NotImplementedException();
    public Task<BaseResponseModel> VerifyOTP(ClientEmailVerifyRequestModel request) => throw new NotImplementedException();
    public Task<BaseResponseModel> InfoCompleting(ClientCompleteInfoRequestModel request) => throw new NotImplementedException();
    public Task<BaseResponseModel> ClientTypeUpdate(ClientTypeUpdateRequestModel request) => throw new NotImplementedException();
    public Task<BaseResponseModel> DocComplete(ClientCompleteDocRequestModel request) => throw new NotImplementedException();
    public Task<ContentResponseModel<E_KYC.API.ViewModel.Model.ClientAddDocumentRespModel>> ClientAddDocment(AddClientDocRequestModel request, Guid ClientId) => throw new NotImplementedException();
    public Task<BaseResponseModel> ClientRemoveDocment(RemoveClientDocRequestModel request, Guid ClientId) => throw new NotImplementedException();
    public Task<ContentResponseModel<E_KYC.API.ViewModel.Model.ClientDashboardRespModel>> Dashboard() => throw new NotImplementedException();
    public Task<BaseResponseModel> RefreshSubmission(BaseRequestModel request, Guid ClientId) => throw new NotImplementedException();
    private Task RefreshSubmission(Guid clientId, bool byClient) => throw new NotImplementedException();
    private ClientCountryEnum? MapCountryEnum(NationalityEnum? nationality) => throw new NotImplementedException();
    private Task<List<TblDocument>> StoreShareHolderDocument(List<DocumentModel> documents, Guid clientId) => throw new NotImplementedException();
    private Task<TblDocument?> StoreSingleShareHolderDocument(DocumentModel document, Guid clientId) => throw new NotImplementedException();
}
