/*
 * Request and response bodies for client sign-up, email verification, profile completion, document
 * upload, admin edits and report submission. UpdateClientRequestModel has one optional section for
 * each UpdateClientType member. Its shareholder or director entries are HolderBoardModel objects,
 * whose documents are either referenced by id or sent as data URIs. Identity checks go in as
 * IdentityVerifyReqModel and come back as one match flag per field.
 */
using E_KYC.DAL.Enum;

namespace E_KYC.DAL.Models;

public class GetClientListRequestModel : ListRequestModel
{
}

public class GetClientDetailRequestModel : BaseRequestModel
{
    public Guid ClientId { get; set; }
}

public class AddClientRequestModel : BaseRequestModel
{
    public string FullName { get; set; } = string.Empty;
    public string NRIC { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable, so an omitted nationality binds as Malaysian and an omitted gender as Male,
    /// the zero members.
    /// </summary>
    public NationalityEnum Nationality { get; set; }
    public GenderEnum Gender { get; set; }
    public string PlaceOfIssue { get; set; } = string.Empty;
    /// <summary>
    /// DateOnly without null, so an omitted issue or expiry date binds as DateOnly.MinValue instead
    /// of failing.
    /// </summary>
    public DateOnly DateOfIssue { get; set; }
    public DateOnly DateOfExpiry { get; set; }
}

public class ClientRegisterRequestModel : BaseRequestModel
{
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// The invitation link's p parameter, when the client signs up through one.
    /// </summary>
    public string? param { get; set; }
}

/// <summary>
/// Carries only the envelope fields.
/// </summary>
public class ClientEmailRequestModel : BaseRequestModel
{
}

public class ClientEmailVerifyRequestModel : BaseRequestModel
{
    public string OTP { get; set; } = string.Empty;
}

public class ClientTypeUpdateRequestModel : BaseRequestModel
{
    public Guid ClientId { get; set; }
    /// <summary>
    /// An omitted type binds as Individual, the zero member.
    /// </summary>
    public ClientTypeEnum ClientType { get; set; }
}

/// <summary>
/// The personal details a client fills in.
/// </summary>
public class ClientCompleteInfoRequestModel : BaseRequestModel
{
    /// <summary>
    /// FullName is the only field here that defaults to a non-null value; every other detail may
    /// stay null.
    /// </summary>
    public string FullName { get; set; } = string.Empty;
    public string? RealName { get; set; }
    public string? NRIC { get; set; }
    public NationalityEnum? Nationality { get; set; }
    public NationalityEnum? Nationality2 { get; set; }
    public GenderEnum? Gender { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    public string? ContactNo { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? Address3 { get; set; }
    public string? PlaceOfIssue { get; set; }
    public DateOnly? DateOfIssue { get; set; }
    public DateOnly? DateOfExpiry { get; set; }
    public string? Designation { get; set; }
    public string? Alias { get; set; }
}

/// <summary>
/// Status defaults to Active (shown as Enable), not to the zero member Inactive, so an edit that
/// omits Status binds as Active.
/// </summary>
public class PersonalInfoModel : ClientCompleteInfoRequestModel
{
    public ClientStatusEnum Status { get; set; } = ClientStatusEnum.Active;
    public bool StatusOnly { get; set; }
}

/// <summary>
/// This section model and the ones below carry no envelope fields; they sit inside
/// UpdateClientRequestModel or ShareHolderUpdateReqModel.
/// </summary>
public class PaymentDetailsModel
{
    public string? BeneficiaryCountry { get; set; }
    public string? Currency { get; set; }
    public string? PurposeTransfer { get; set; }
}

public class CompanyInfoModel
{
    public string? CompanyName { get; set; }
    public string? TradingAs { get; set; }
    public string? RegistrationNo { get; set; }
    /// <summary>
    /// Nullable, like every field of the company section, so a partial section deserializes without
    /// defaults being filled in.
    /// </summary>
    public DateOnly? IncorporateDate { get; set; }
    public string? IncorporateCountry { get; set; }
    public string? ContactNo { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? IndustryType { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? Address3 { get; set; }
    public string? AddressOperation1 { get; set; }
    public string? AddressOperation2 { get; set; }
    public string? AddressOperation3 { get; set; }
}

public class BeneficiaryInfoModel
{
    public string? Name { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? Address3 { get; set; }
    public string? ContactNo { get; set; }
    public NationalityEnum? Nationality { get; set; }
    public string? NRIC { get; set; }
    public string? BusinessRegistrationNumber { get; set; }
    public string? UniqueId { get; set; }
    public string? BusinessName { get; set; }
    public string? Country { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    public int? IDType { get; set; }
    public string? Designation { get; set; }
}

public class BankInfoModel
{
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? SwiftCode { get; set; }
    public string? AccountNo { get; set; }
    public string? AccountType { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? Address3 { get; set; }
}

/// <summary>
/// A shareholder or a director, as requested and as shown.
/// </summary>
public class HolderBoardModel
{
    public Guid? Id { get; set; }
    public string? Name { get; set; }
    public decimal? Percentage { get; set; }
    public NationalityEnum? Nationality { get; set; }
    public string? Designation { get; set; }
    public string? Alias { get; set; }
    public string? Email { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? Address3 { get; set; }
    public string? ContactNo { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    public DateOnly? IssueDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public GenderEnum? Gender { get; set; }
    public string? IDNumber { get; set; }
    public int? IDType { get; set; }
    public string? PlaceOfIssue { get; set; }
    /// <summary>
    /// Starts empty, so an entry with no documents binds as an empty list, not null.
    /// </summary>
    public List<DocumentModel> Documents { get; set; } = [];
}

/// <summary>
/// A document of a shareholder: kept by <see cref="Id"/>, or new from <see cref="File"/> (a data URI).
/// </summary>
public class DocumentModel
{
    public Guid? Id { get; set; }
    /// <summary>
    /// An omitted type binds as IC, the zero member.
    /// </summary>
    public DocumentTypeEnum DocumentType { get; set; }
    public string? File { get; set; }
}

public class UpdateClientRequestModel : BaseRequestModel
{
    public Guid ClientId { get; set; }
    /// <summary>
    /// UpdateType is an enum with a zero default, so an omitted value means PersonalInfo. The
    /// sections that follow are all nullable.
    /// </summary>
    public UpdateClientType UpdateType { get; set; }
    public PersonalInfoModel? personalInfo { get; set; }
    public PaymentDetailsModel? PaymentDetails { get; set; }
    public CompanyInfoModel? CompanyInfo { get; set; }
    public BeneficiaryInfoModel? BeneficiaryInfo { get; set; }
    public BankInfoModel? BankInfo { get; set; }
    /// <summary>
    /// Nullable here, while ShareHolderUpdateReqModel's list defaults to empty, so an omitted
    /// director list is null but omitted shareholders are an empty list.
    /// </summary>
    public List<HolderBoardModel>? DirectorBoards { get; set; }
}

public class ShareHolderUpdateReqModel : BaseRequestModel
{
    public Guid ClientId { get; set; }
    /// <summary>
    /// Starts empty, so an omitted list binds as no shareholders.
    /// </summary>
    public List<HolderBoardModel> ShareHolders { get; set; } = [];
}

public class SubmitReportRequestModel : BaseRequestModel
{
    public Guid ClientId { get; set; }
    /// <summary>
    /// The report files, as data URIs.
    /// </summary>
    public List<string> Files { get; set; } = [];
    /// <summary>
    /// An omitted status binds as Pending, the zero member of SubmissionStatusEnum.
    /// </summary>
    public SubmissionStatusEnum Status { get; set; }
    public List<string>? Reasons { get; set; }
    public string? Remark { get; set; }
}

public class AddClientDocRequestModel : BaseRequestModel
{
    /// <summary>
    /// An omitted type binds as IC.
    /// </summary>
    public DocumentTypeEnum DocumentType { get; set; }
    /// <summary>
    /// The file, as a data URI.
    /// </summary>
    public string File { get; set; } = string.Empty;
    /// <summary>
    /// For an OCRAddInfo document, the JSON of its MRZ fields.
    /// </summary>
    public string? ExtraInfo { get; set; }
}

public class ClientCompleteDocRequestModel : BaseRequestModel
{
    /// <summary>
    /// Each entry is a full AddClientDocRequestModel, so the nested documents carry envelope fields
    /// of their own as well.
    /// </summary>
    public List<AddClientDocRequestModel> Documents { get; set; } = [];
}

public class RemoveClientDocRequestModel : BaseRequestModel
{
    public Guid DocId { get; set; }
}

public class IdentityVerifyReqModel : BaseRequestModel
{
    public string FullName { get; set; } = string.Empty;
    public string NRIC { get; set; } = string.Empty;
    /// <summary>
    /// The only optional field of the check; FullName and NRIC default to empty text.
    /// </summary>
    public DateOnly? DateOfBirth { get; set; }
}

public class IdentityVerifyRespModel
{
    /// <summary>
    /// Each flag defaults to false until set.
    /// </summary>
    public bool IsFullNameMatch { get; set; }
    public bool IsNRICMatch { get; set; }
    public bool IsDateOfBirthMatch { get; set; }
    /// <summary>
    /// The names of the fields that do not match.
    /// </summary>
    public List<string> Unmatched { get; set; } = [];
}

/// <summary>
/// The machine-readable zone read from an identity document.
/// </summary>
public class mrzField
{
    /// <summary>
    /// Every field, dates and sex included, is kept as nullable text rather than as DateOnly or an
    /// enum.
    /// </summary>
    public string? DocumentType { get; set; }
    public string? IssuingCountry { get; set; }
    public string? Surname { get; set; }
    public string? GivenNames { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Nationality { get; set; }
    public string? DateOfBirth { get; set; }
    public string? Sex { get; set; }
    public string? ExpiryDate { get; set; }
}
