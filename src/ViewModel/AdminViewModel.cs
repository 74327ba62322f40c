/*
 * Admin-side view models: an admin's profile with its group and permissions, a registration link,
 * and the dashboard's counts and submission, notification and audit lists. The TblAdmin
 * constructor copies the entity's fields and flattens its group into a group name and one
 * permission per access right.
 */
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;

namespace E_KYC.API.ViewModel;

public class AdminViewModel : BaseViewModel
{
    public string Username { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? ContactNo { get; set; }
    public bool Status { get; set; }
    public bool IsSuperAdmin { get; set; }
    public bool BindAuth { get; set; }
    public Guid GroupId { get; set; }
    public string? GroupName { get; set; }
    public List<AdminPermission> Permissions { get; set; } = [];
    public RoleTypeEnum Role { get; set; }
    /// <summary>
    /// The session token that Token/authorize exchanges for a JWT; set at login only.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Leaves Username and Name empty and Permissions an empty list rather than null.
    /// </summary>
    public AdminViewModel() { }

    public AdminViewModel(TblAdmin admin)
    {
        Id = admin.Id;
        CreateDate = admin.CreateDate;
        CreatedBy = admin.CreatedBy;
        ModifiedDate = admin.ModifiedDate;
        ModifiedBy = admin.ModifiedBy;
        Username = admin.Username;
        Name = admin.Name;
        Email = admin.Email;
        ContactNo = admin.ContactNo;
        Status = admin.Status;
        IsSuperAdmin = admin.IsSuperAdmin;
        BindAuth = admin.BindAuth;
        GroupId = admin.GroupId;
        // A null TblAdminGroup gives a null GroupName. A null group or a null TblAccessRights
        // gives an empty Permissions list, so such an admin carries no permissions.
        GroupName = admin.TblAdminGroup?.GroupName;
        Permissions = admin.TblAdminGroup?.TblAccessRights?.Select(x => x.Permission).ToList() ?? [];
        // Role is fixed to Admin for every view built from TblAdmin, whatever IsSuperAdmin holds.
        Role = RoleTypeEnum.Admin;
    }
}

public class RegisterLinkViewModel : BaseViewModel
{
    public string Email { get; set; } = string.Empty;
    public DateTime ExpiredDate { get; set; }
    public LinkStatus LinkStatus { get; set; }
    public string? LinkURL { get; set; }
}

public class AdminDashboardSubmissionModel
{
    /// <summary>
    /// The client's id.
    /// </summary>
    public Guid Id { get; set; }
    public DateTime CreateDate { get; set; }
    public string? ClientName { get; set; }
    public SubmissionStatusEnum Status { get; set; }
}

public class AdminDashboardRespModel
{
    public int TotalPendingSubmissionsCount { get; set; }
    public int TotalClientCount { get; set; }
    public int TodayNotificationCount { get; set; }
    public int TodayAuditTrailCount { get; set; }
    public List<AdminDashboardSubmissionModel> pendingSubmissions { get; set; } = [];
    public List<AdminDashboardSubmissionModel> holdSubmissions { get; set; } = [];
    public List<AdminDashboardNotificationModel> notifications { get; set; } = [];
    public List<AdminDashboardAuditTrailModel> auditTrails { get; set; } = [];
}
