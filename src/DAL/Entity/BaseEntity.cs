using SqlSugar;

namespace E_KYC.DAL.Entity;

/// <summary>
/// Key and audit columns that every table carries.
/// </summary>
public abstract class BaseEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; set; }

    public DateTime CreateDate { get; set; } = DateTime.UtcNow;

    public string? CreatedBy { get; set; }

    public DateTime? ModifiedDate { get; set; }

    public string? ModifiedBy { get; set; }
}
