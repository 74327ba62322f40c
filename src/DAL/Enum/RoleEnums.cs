namespace E_KYC.DAL.Enum;

public enum RoleTypeEnum
{
    Admin = 0,
    Administrator = Admin,
    Client,
}

public enum UserTypeEnum
{
    guest,
    user,
    customer,
    staff,
    Admin,
    Client,
    System,
}

public enum AuthUpdateTypeEnum
{
    New,
    Regenerate,
    BindSuccess,
}

public enum RedisDbEnum
{
    EKYC = 0,
}

/// <summary>
/// Permissions an admin group can hold; the numeric value is the policy name (see WithPermission).
/// </summary>
public enum AdminPermission
{
    AdminGroupList = 1,
    AdminGroupCreate,
    AdminGroupUpdate,
    AdminLoginRecord,
    ClientList,
    ClientAdd,
    ClientModify,
    ReportSubmit,
    DocumentView,
    ReportView,
    SystemOption_CreateBackupofDatabase,
    AdminList,
    AdminCreate,
    AdminUpdate,
    RegisterLinkGenerate,
    RegisterLinkList,
    RegisterLinkUpdate,
    AdminDashboard,
    NotificationList,
}
