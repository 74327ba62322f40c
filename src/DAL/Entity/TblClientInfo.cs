/*
 * Maps the client's shareholders, board directors, payment details, company, beneficiary and bank
 * tables for SqlSugar, each tied to a client by ClientId. TblShareholders also reaches its
 * documents through their ShareholderId. It has a constructor that copies a HolderBoardModel into
 * a new row together with a given document list. The other classes are plain column holders with
 * nullable fields.
 */
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using SqlSugar;

namespace E_KYC.DAL.Entity;

[SugarTable("tbl_shareholders")]
public class TblShareholders : BaseEntity
{
    public Guid ClientId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Stored as a decimal; the model constructor turns a missing value into 0.
    /// </summary>
    public decimal Percentage { get; set; }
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
    /// One-to-many on TblDocument.ShareholderId matched to this shareholder's Id.
    /// </summary>
    [Navigate(NavigateType.OneToMany, nameof(TblDocument.ShareholderId))]
    public List<TblDocument>? TblDocuments { get; set; }

    /// <summary>
    /// Declared explicitly because adding the model constructor removes the implicit parameterless
    /// one, which new TblShareholders() and object initializers need.
    /// </summary>
    public TblShareholders() { }

    /// <summary>
    /// A new shareholder of a client from the request's model, with its stored documents.
    /// </summary>
    public TblShareholders(HolderBoardModel model, List<TblDocument> documents, string? createdBy)
    {
        // Id and ClientId are not set here and stay Guid.Empty, so the caller must supply them.
        Name = model.Name;
        // A missing percentage becomes 0: null gives 0m, while 25.5 stays 25.5.
        Percentage = model.Percentage ?? 0;
        Nationality = model.Nationality;
        Designation = model.Designation;
        Alias = model.Alias;
        Email = model.Email;
        Address1 = model.Address1;
        Address2 = model.Address2;
        Address3 = model.Address3;
        ContactNo = model.ContactNo;
        DateOfBirth = model.DateOfBirth;
        IssueDate = model.IssueDate;
        ExpiryDate = model.ExpiryDate;
        Gender = model.Gender;
        IDNumber = model.IDNumber;
        IDType = model.IDType;
        PlaceOfIssue = model.PlaceOfIssue;
        // The given list itself becomes the navigation, not a copy, so later changes to that list
        // show here.
        TblDocuments = documents;
        CreatedBy = createdBy;
        CreateDate = DateTime.UtcNow;
    }
}

[SugarTable("tbl_director_board")]
public class TblDirectorBoard : BaseEntity
{
    /// <summary>
    /// Director rows link to the client by this key; TblClient.TblDirectorBoards reads them
    /// one-to-many.
    /// </summary>
    public Guid ClientId { get; set; }
    public string? Name { get; set; }
    public string? Designation { get; set; }
    public NationalityEnum? Nationality { get; set; }
}

[SugarTable("tbl_payment_details")]
public class TblPaymentDetails : BaseEntity
{
    /// <summary>
    /// Matched one-to-one by TblClient's two-key navigation, from the client's Id to this ClientId.
    /// </summary>
    public Guid ClientId { get; set; }
    public string? BeneficiaryCountry { get; set; }
    public string? Currency { get; set; }
    public string? PurposeTransfer { get; set; }
}

[SugarTable("tbl_company_info")]
public class TblCompanyInfo : BaseEntity
{
    /// <summary>
    /// Same one-to-one link as payment details, through TblClient.TblCompanyInfo.
    /// </summary>
    public Guid ClientId { get; set; }
    public string? CompanyName { get; set; }
    public string? TradingAs { get; set; }
    public string? RegistrationNo { get; set; }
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

[SugarTable("tbl_beneficiary_info")]
public class TblBeneficiaryInfo : BaseEntity
{
    /// <summary>
    /// Joined from the client's Id by TblClient.TblBeneficiaryInfo.
    /// </summary>
    public Guid ClientId { get; set; }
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

[SugarTable("tbl_bank_info")]
public class TblBankInfo : BaseEntity
{
    /// <summary>
    /// Same one-to-one link as the other info tables: TblClient.TblBankInfo joins the client's Id
    /// to this ClientId.
    /// </summary>
    public Guid ClientId { get; set; }
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? SwiftCode { get; set; }
    public string? AccountNo { get; set; }
    public string? AccountType { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? Address3 { get; set; }
}
