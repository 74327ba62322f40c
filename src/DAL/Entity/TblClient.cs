/*
 * Maps the client record and its document, submission and report tables for SqlSugar. TblClient is
 * the hub. Its one-to-many navigations find child rows whose ClientId equals the client's Id, and
 * its one-to-one navigations name both ends, the client's Id and the child's ClientId. Submissions
 * point back to their client, and report rows hang off a submission by SubmissionId.
 */
using E_KYC.DAL.Enum;
using SqlSugar;

namespace E_KYC.DAL.Entity;

[SugarTable("tbl_client")]
public class TblClient : BaseEntity
{
    public string FullName { get; set; } = string.Empty;
    public string? RealName { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool IsEmailVerify { get; set; }
    public bool IsInfoCompleted { get; set; }
    /// <summary>
    /// New clients start Active unless the creator sets another status.
    /// </summary>
    public ClientStatusEnum Status { get; set; } = ClientStatusEnum.Active;
    public ClientTypeEnum? ClientType { get; set; }
    public string? NRIC { get; set; }
    public int? IDType { get; set; }
    public int? IDType2 { get; set; }
    public NationalityEnum? Nationality { get; set; }
    public NationalityEnum? Nationality2 { get; set; }
    public GenderEnum? Gender { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    public string? ContactNo { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? Address3 { get; set; }
    public string? PlaceOfIssue { get; set; }
    public DateOnly? IssueDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public ClientCountryEnum? Country { get; set; }
    public string? State { get; set; }
    public string? City { get; set; }
    public string? Designation { get; set; }
    public string? Title { get; set; }
    public string? Alias { get; set; }
    public string? AuthCode { get; set; }
    public string? AuthPublic { get; set; }
    public bool BindAuth { get; set; }
    public DateTime? BindingDate { get; set; }
    public DateTime? BindingResetDate { get; set; }
    public string? BindingResetBy { get; set; }
    public DateTime? LastLogin { get; set; }

    /// <summary>
    /// One-to-many: every TblDocument whose ClientId equals this Id, including rows that also carry
    /// a ShareholderId.
    /// </summary>
    [Navigate(NavigateType.OneToMany, nameof(TblDocument.ClientId))]
    public List<TblDocument>? TblDocuments { get; set; }

    /// <summary>
    /// Entity. qualifies the type because inside this class the bare name TblShareholders means
    /// this property, not the class.
    /// </summary>
    [Navigate(NavigateType.OneToMany, nameof(Entity.TblShareholders.ClientId))]
    public List<TblShareholders>? TblShareholders { get; set; }

    [Navigate(NavigateType.OneToMany, nameof(TblSubmission.ClientId))]
    public List<TblSubmission>? TblSubmissions { get; set; }

    [Navigate(NavigateType.OneToMany, nameof(TblDirectorBoard.ClientId))]
    public List<TblDirectorBoard>? TblDirectorBoards { get; set; }

    /// <summary>
    /// The two-key form joins this row's Id to the child's ClientId, the reverse of the single-key
    /// form used on TblSubmission.
    /// </summary>
    [Navigate(NavigateType.OneToOne, nameof(Id), nameof(Entity.TblPaymentDetails.ClientId))]
    public TblPaymentDetails? TblPaymentDetails { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(Id), nameof(Entity.TblBeneficiaryInfo.ClientId))]
    public TblBeneficiaryInfo? TblBeneficiaryInfo { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(Id), nameof(Entity.TblCompanyInfo.ClientId))]
    public TblCompanyInfo? TblCompanyInfo { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(Id), nameof(Entity.TblBankInfo.ClientId))]
    public TblBankInfo? TblBankInfo { get; set; }
}

/// <summary>
/// An uploaded file of a client or of one of its shareholders; the file itself is stored
/// encrypted at <see cref="Path"/>, its name encrypted in <see cref="Filename"/>.
/// </summary>
[SugarTable("tbl_document")]
public class TblDocument : BaseEntity
{
    public Guid ClientId { get; set; }
    /// <summary>
    /// Nullable; TblShareholders.TblDocuments navigates by this key, so only rows with it set
    /// appear under a shareholder.
    /// </summary>
    public Guid? ShareholderId { get; set; }
    public DocumentTypeEnum DocumentType { get; set; }
    [SugarColumn(ColumnDataType = "text")]
    public string Filename { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    [SugarColumn(ColumnDataType = "text")]
    public string? Path { get; set; }
    [SugarColumn(ColumnDataType = "text")]
    public string? ExtraInfo { get; set; }
    public string? Remark { get; set; }
}

[SugarTable("tbl_submission")]
public class TblSubmission : BaseEntity
{
    public Guid ClientId { get; set; }
    public bool isCurrent { get; set; }
    public SubmissionStatusEnum Status { get; set; }
    [SugarColumn(ColumnDataType = "text")]
    public string? Reasons { get; set; }
    [SugarColumn(ColumnDataType = "text")]
    public string? Remark { get; set; }

    /// <summary>
    /// Reports are found by their SubmissionId matching this submission's Id.
    /// </summary>
    [Navigate(NavigateType.OneToMany, nameof(TblReportSubmission.SubmissionId))]
    public List<TblReportSubmission>? TblReportSubmissions { get; set; }

    /// <summary>
    /// Single-key form: this row's ClientId is matched to the client's primary key.
    /// </summary>
    [Navigate(NavigateType.OneToOne, nameof(ClientId))]
    public TblClient? TblClient { get; set; }
}

[SugarTable("tbl_report_submission")]
public class TblReportSubmission : BaseEntity
{
    public Guid SubmissionId { get; set; }
    [SugarColumn(ColumnDataType = "text")]
    public string Filename { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    [SugarColumn(ColumnDataType = "text")]
    public string? Path { get; set; }

    /// <summary>
    /// SubmissionId is matched to the submission's primary key.
    /// </summary>
    [Navigate(NavigateType.OneToOne, nameof(SubmissionId))]
    public TblSubmission? TblSubmission { get; set; }
}
