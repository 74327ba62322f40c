/*
 * Maps three SqlSugar tables that share BaseEntity's key and audit columns: an action log row for
 * a recorded user action, a notification tied to a client, and a generated registration link tied
 * to an admin. Long text fields get explicit text or longtext column types.
 */
using E_KYC.DAL.Enum;
using SqlSugar;

namespace E_KYC.DAL.Entity;

/// <summary>
/// The audit trail.
/// </summary>
[SugarTable("tbl_action_log")]
public class TblActionLog : BaseEntity
{
    public string? Username { get; set; }
    public Guid UserId { get; set; }
    public ActionEnum Action { get; set; }
    /// <summary>
    /// Computed from Action on every read, so it always matches the enum; a numeric value with no
    /// named member prints as its number.
    /// </summary>
    public string ActionName => Action.ToString();
    /// <summary>
    /// Rows default to Web unless the writer sets another type.
    /// </summary>
    public ActionTypeEnum ActionType { get; set; } = ActionTypeEnum.Web;
    public UserTypeEnum UserType { get; set; }
    [SugarColumn(ColumnDataType = "longtext")]
    public string? ModelString { get; set; }
    public string? IpAddress { get; set; }
    [SugarColumn(ColumnDataType = "text")]
    public string? Description { get; set; }
}

[SugarTable("tbl_notification")]
public class TblNotification : BaseEntity
{
    public Guid ClientId { get; set; }
    public bool isSeen { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Joins this row's ClientId to the client's primary key.
    /// </summary>
    [Navigate(NavigateType.OneToOne, nameof(ClientId))]
    public TblClient? TblClient { get; set; }
}

[SugarTable("tbl_generate_link")]
public class TblGenerateLink : BaseEntity
{
    public Guid AdminId { get; set; }
    public string Email { get; set; } = string.Empty;
    public DateTime ExpiredDate { get; set; }
    public string UniqueIdentifier { get; set; } = string.Empty;
    [SugarColumn(ColumnDataType = "text")]
    public string VerifyLink { get; set; } = string.Empty;
    public string URLCode { get; set; } = string.Empty;
    [SugarColumn(ColumnDataType = "text")]
    public string RegisterLink { get; set; } = string.Empty;
    public LinkStatus Status { get; set; }
    /// <summary>
    /// Nullable, so a link row can exist with no client attached.
    /// </summary>
    public Guid? ClientId { get; set; }
}
