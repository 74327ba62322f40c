/*
 * Lists the actions an audit-trail entry can record, numbered from 1, and the action types, of
 * which Web (also 1) is the only one.
 */
namespace E_KYC.DAL.Enum;

/// <summary>
/// What an audit-trail entry records.
/// </summary>
public enum ActionEnum
{
    Login = 1,
    ViewAdminList,
    ViewAdminDetail,
    CreateNewAdmin,
    UpdateAdmin,
    ViewAdminGroupList,
    ViewAdminGroupDetail,
    AddAdminGroup,
    UpdateAdminGroup,
    AdminGenerateLink,
    ViewLinkGeneratorList,
    ViewAuditTrails,
    ExportList,
    ViewNotification,
    BackupDatabase,
    Client_Register,
    View_Client,
    AddKyc,
    ClientModified,
}

public enum ActionTypeEnum
{
    Web = 1,
}
