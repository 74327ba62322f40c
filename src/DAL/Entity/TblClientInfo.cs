using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using SqlSugar;

namespace E_KYC.DAL.Entity;

[SugarTable("tbl_shareholders")]
public class TblShareholders : BaseEntity
{
    public Guid ClientId { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Name { get; set; }
    public decimal Percentage { get; set; }
    [SugarColumn(IsNullable = true)]
    public NationalityEnum? Nationality { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Designation { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Alias { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Email { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address1 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address2 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address3 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? ContactNo { get; set; }
    [SugarColumn(IsNullable = true)]
    public DateOnly? DateOfBirth { get; set; }
    [SugarColumn(IsNullable = true)]
    public DateOnly? IssueDate { get; set; }
    [SugarColumn(IsNullable = true)]
    public DateOnly? ExpiryDate { get; set; }
    [SugarColumn(IsNullable = true)]
    public GenderEnum? Gender { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? IDNumber { get; set; }
    [SugarColumn(IsNullable = true)]
    public int? IDType { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? PlaceOfIssue { get; set; }

    [Navigate(NavigateType.OneToMany, nameof(TblDocument.ShareholderId))]
    public List<TblDocument>? TblDocuments { get; set; }

    public TblShareholders() { }

    /// <summary>
    /// A new shareholder of a client from the request's model, with its stored documents.
    /// </summary>
    public TblShareholders(HolderBoardModel model, List<TblDocument> documents, string? createdBy)
    {
        Name = model.Name;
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
        TblDocuments = documents;
        CreatedBy = createdBy;
        CreateDate = DateTime.UtcNow;
    }
}

[SugarTable("tbl_director_board")]
public class TblDirectorBoard : BaseEntity
{
    public Guid ClientId { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Name { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Designation { get; set; }
    [SugarColumn(IsNullable = true)]
    public NationalityEnum? Nationality { get; set; }
}

[SugarTable("tbl_payment_details")]
public class TblPaymentDetails : BaseEntity
{
    public Guid ClientId { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? BeneficiaryCountry { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Currency { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? PurposeTransfer { get; set; }
}

[SugarTable("tbl_company_info")]
public class TblCompanyInfo : BaseEntity
{
    public Guid ClientId { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? CompanyName { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? TradingAs { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? RegistrationNo { get; set; }
    [SugarColumn(IsNullable = true)]
    public DateOnly? IncorporateDate { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? IncorporateCountry { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? ContactNo { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Email { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Website { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? IndustryType { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address1 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address2 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address3 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? AddressOperation1 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? AddressOperation2 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? AddressOperation3 { get; set; }
}

[SugarTable("tbl_beneficiary_info")]
public class TblBeneficiaryInfo : BaseEntity
{
    public Guid ClientId { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Name { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address1 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address2 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address3 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? ContactNo { get; set; }
    [SugarColumn(IsNullable = true)]
    public NationalityEnum? Nationality { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? NRIC { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? BusinessRegistrationNumber { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? UniqueId { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? BusinessName { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Country { get; set; }
    [SugarColumn(IsNullable = true)]
    public DateOnly? DateOfBirth { get; set; }
    [SugarColumn(IsNullable = true)]
    public int? IDType { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Designation { get; set; }
}

[SugarTable("tbl_bank_info")]
public class TblBankInfo : BaseEntity
{
    public Guid ClientId { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? BankName { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? BranchName { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? SwiftCode { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? AccountNo { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? AccountType { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address1 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address2 { get; set; }
    [SugarColumn(IsNullable = true)]
    public string? Address3 { get; set; }
}
