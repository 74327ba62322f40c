/*
 * Builds the full client profile from a client entity and its related records. Plain fields are
 * copied one by one, and the linked company, bank, payment, beneficiary, shareholder, director and
 * document records are mapped with Mapster. Shareholders use a local mapping that cuts each
 * attached document down to its id and type. Status details come from the client's newest
 * submission, and with no submissions the status, reasons, remark and reports stay null.
 */
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using Mapster;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace E_KYC.API.ViewModel;

/// <summary>
/// 
/// </summary>
public class ClientViewModel : BaseViewModel
{


    /// <summary>
    /// 
    /// </summary>
    public string? FullName { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public string? RealName { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public string? ContactNo { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public NationalityEnum? Nationality { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public NationalityEnum? Nationality2 { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public ClientStatusEnum? Status { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public GenderEnum? Gender { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? PlaceOfIssues { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public DateOnly? DateOfBirth { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public DateOnly? IssueDate { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Address1 { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Address2 { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Address3 { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public ClientTypeEnum? ClientType { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Designation { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Title { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Alias { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public ClientCountryEnum? Country { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? City { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? State { get; set; }
    /// <summary>
    /// 
    /// </summary>
    [JsonPropertyName("id_type")]
    public int? IDType { get; set; }
    /// <summary>
    /// 
    /// </summary>
    [JsonPropertyName("id_type2")]
    public int? IDType2 { get; set; }
    /// <summary>
    /// 
    /// </summary>
    [JsonPropertyName("nric")]
    public string? NRIC { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public SubmissionStatusEnum? SubmissionStatus { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public List<string>? Reasons { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Remark { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public CompanyInfoModel? CompanyInfo { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public BankInfoModel? BankInfo { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public PaymentDetailsModel? PaymentDetails { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public List<HolderBoardModel>? ShareHolders { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public List<HolderBoardModel>? DirectorBoards { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public BeneficiaryInfoModel? BeneficiaryInfo { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public List<ClientDocModel>? Documents { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public List<BaseViewModel>? Reports { get; set; }

    /// <summary>
    /// Leaves every property at its default, with all lists and nested models null.
    /// </summary>
    public ClientViewModel()
    {

    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="client"></param>
    public ClientViewModel(TblClient client)
    {

        // Most fields copy across under the same name; the entity's PlaceOfIssue is the one stored
        // under PlaceOfIssues.
        Id = client.Id;
        CreateDate = client.CreateDate;
        CreatedBy = client.CreatedBy;
        ModifiedBy = client.ModifiedBy;
        ModifiedDate = client.ModifiedDate;
        FullName = client.FullName;
        RealName = client.RealName;
        Status = client.Status;
        // With System.Text.Json, these three values are written as id_type, id_type2 and nric
        // because of their attributes.
        IDType = client.IDType;
        IDType2 = client.IDType2;
        NRIC = client.NRIC;
        FullName = client.FullName;
        Email = client.Email;
        ContactNo = client.ContactNo;
        Nationality = client.Nationality;
        Nationality2 = client.Nationality2;
        Gender = client.Gender;
        PlaceOfIssues = client.PlaceOfIssue;
        DateOfBirth = client.DateOfBirth;
        IssueDate = client.IssueDate;
        ExpiryDate = client.ExpiryDate;
        Address1 = client.Address1;
        Address2 = client.Address2;
        Address3 = client.Address3;
        ClientType = client.ClientType;
        Designation = client.Designation;
        Title = client.Title;
        Alias = client.Alias;
        Country = client.Country;
        State = client.State;
        City = client.City;
        // Adapt builds a new CompanyInfoModel by copying properties whose names match, using
        // Mapster's global settings; the bank and payment mappings below work the same way.
        CompanyInfo = client.TblCompanyInfo!.Adapt<CompanyInfoModel>();
        BankInfo = client.TblBankInfo!.Adapt<BankInfoModel>();
        PaymentDetails = client.TblPaymentDetails!.Adapt<PaymentDetailsModel>();

        // A private config keeps the shareholder document rule local to this call, leaving
        // Mapster's global settings unchanged for the other mappings.
        var config = new TypeAdapterConfig();
        // Each shareholder's Documents is built from its TblDocuments and keeps only Id and
        // DocumentType; a null collection gives an empty list instead.
        config.NewConfig<TblShareholders, HolderBoardModel>()
            .Map(dest => dest.Documents, src => (src.TblDocuments ?? new List<TblDocument>())
                                                                .Select(x => new DocumentModel
                                                                {
                                                                    Id = x.Id,
                                                                    DocumentType = x.DocumentType,
                                                                }).ToList());

        // Only this call passes the custom config, so a shareholder with three documents yields a
        // HolderBoardModel with three DocumentModel entries.
        ShareHolders = client.TblShareholders.Adapt<List<HolderBoardModel>>(config);
        // Director boards use the global settings, so the shareholder document rule does not apply
        // to them.
        DirectorBoards = client.TblDirectorBoards.Adapt<List<HolderBoardModel>>();
        BeneficiaryInfo = client.TblBeneficiaryInfo!.Adapt<BeneficiaryInfoModel>();
        // Each document maps by name to ClientDocModel, so only Id, DocumentType and Remark are
        // carried.
        Documents = client.TblDocuments.Adapt<List<ClientDocModel>>();


        // Guards against a null or empty submission collection, where First below would throw; in
        // that case every submission-derived field stays null.
        if (client.TblSubmissions != null && client.TblSubmissions.Count() > 0)
        {
            // Picks the newest submission: for submissions created at T1 and a later T2, the T2
            // one is used, and among equal times the one first in collection order wins because
            // the sort is stable.
            var submission = client.TblSubmissions.OrderByDescending(x => x.CreateDate).First();
            SubmissionStatus = submission.Status;

            // Reasons and Remark are filled only for these two statuses; any other status leaves
            // both null.
            if (submission.Status == SubmissionStatusEnum.Approved_With_Reasons || submission.Status == SubmissionStatusEnum.Rejected)
            {
                // Reasons is stored as a JSON string array, so ["a","b"] becomes a two-item list,
                // while a null or empty string gives an empty list.
                Reasons = !string.IsNullOrEmpty(submission.Reasons) ? JsonConvert.DeserializeObject<List<string>>(submission.Reasons) : new List<string>();
                Remark = submission.Remark;
            }

            // Reports stays null when the chosen submission has no report collection.
            if (submission.TblReportSubmissions != null)
            {
                // Mapping to BaseViewModel keeps only the base fields of each report submission.
                Reports = submission.TblReportSubmissions.Adapt<List<BaseViewModel>>();
            }
        }
    }
}
