/*
 * Maps the admin account, admin group, access right and group-to-right join tables for SqlSugar.
 * An admin points to one group through GroupId. A group reaches its access rights many-to-many
 * through TblAdminAccessRightMap, whose GroupId matches the group and whose AccessRightId matches
 * the right. Each access right row holds one AdminPermission value.
 */
using E_KYC.DAL.Enum;
using SqlSugar;

namespace E_KYC.DAL.Entity;

[SugarTable("tbl_admin")]
public class TblAdmin : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? ContactNo { get; set; }
    public bool Status { get; set; }
    public bool IsSuperAdmin { get; set; }
    public Guid GroupId { get; set; }
    public string? AuthCode { get; set; }
    public string? AuthPublic { get; set; }
    public bool BindAuth { get; set; }
    public DateTime? BindingDate { get; set; }
    public DateTime? BindingResetDate { get; set; }
    public string? BindingResetBy { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(GroupId))]
    public TblAdminGroup? TblAdminGroup { get; set; }
}

[SugarTable("tbl_admin_group")]
public class TblAdminGroup : BaseEntity
{
    public string GroupName { get; set; } = string.Empty;
    public bool IsMasterGroup { get; set; }
    public bool Status { get; set; } = true;

    /// <summary>
    /// SqlSugar fills this list only when the navigation is included in a query; it starts as an
    /// empty list, not null.
    /// </summary>
    [Navigate(typeof(TblAdminAccessRightMap), nameof(TblAdminAccessRightMap.GroupId), nameof(TblAdminAccessRightMap.AccessRightId))]
    public List<TblAccessRight> TblAccessRights { get; set; } = [];
}

[SugarTable("tbl_access_right")]
public class TblAccessRight : BaseEntity
{
    public AdminPermission Permission { get; set; }
}

[SugarTable("tbl_admin_access_right_map")]
public class TblAdminAccessRightMap : BaseEntity
{
    public Guid GroupId { get; set; }
    public Guid AccessRightId { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(AccessRightId))]
    public TblAccessRight? TblAccessRight { get; set; }
}
