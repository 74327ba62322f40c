/*
 * Enumerations for client records, their documents, submissions and invitation links. The Display
 * names are what QueryExtensions.ToDisplayName returns for labels. Several members are aliases
 * that share a value with another member, so once stored they can't be told apart.
 */
using System.ComponentModel.DataAnnotations;

namespace E_KYC.DAL.Enum;

public enum ClientStatusEnum
{
    [Display(Name = "Disable")]
    Inactive,
    [Display(Name = "Enable")]
    Active,
}

public enum ClientTypeEnum
{
    Individual,
    Corporate,
}

public enum GenderEnum
{
    Male,
    Female,
}

public enum NationalityEnum
{
    Malaysian,
    Singaporean,
    Chinese,
    Other,
}

public enum ClientCountryEnum
{
    Malaysia,
    Singapore,
    China,
    Other,
}

public enum DocumentTypeEnum
{
    IC,
    SSM,
    OCRAddInfo,
    OtherFile,
}

public enum FileTypeEnums
{
    Photo,
    QRcode,
    form,
    /// <summary>
    /// Image equals Photo (0), and Pdf and Doc both equal form (2), so a Pdf file type and a Doc
    /// file type are the same value after assignment.
    /// </summary>
    Image = Photo,
    Pdf = form,
    Doc = form,
}

public enum SubmissionStatusEnum
{
    Pending,
    Submitted,
    Requested,
    OnHold,
    Approved,
    Approved_With_Reasons,
    Rejected,
}

public enum UpdateClientType
{
    [Display(Name = "Personal Info")]
    PersonalInfo,
    [Display(Name = "Payment Details")]
    PaymentDetails,
    [Display(Name = "Company Info")]
    CompanyInfo,
    [Display(Name = "Beneficiary Info")]
    BeneficiaryInfo,
    [Display(Name = "Director Boards")]
    DirectorBoards,
    [Display(Name = "Bank Info")]
    BankInfo,
}

public enum LinkStatus
{
    Generated,
    Scanned,
    Registered,
    Revoked,
    Expired,
    /// <summary>
    /// Alias of Registered (value 2), so a comparison with either name matches the same links.
    /// </summary>
    Register = Registered,
}

/// <summary>
/// The link states that end an invitation, compared with <c>TblGenerateLink.Status</c>.
/// </summary>
public static class EmailVerifyStatusEnum
{
    public const LinkStatus Verified = LinkStatus.Registered;
    public const LinkStatus Disabled = LinkStatus.Revoked;
}
