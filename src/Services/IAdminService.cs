/*
 * Declares administrator operations: listing and editing admins, generating registration links and
 * changing their status, verifying links, listing access rights, dashboard data and database
 * backup.
 */
using E_KYC.API.ViewModel;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Models;

using System.Reflection.Metadata;
using System.Threading;

namespace E_KYC.API.Services;
public interface IAdminService
{
    /// <summary>
    /// Get All Admin list
    /// </summary>
    Task<ListResponseModel<AdminViewModel>> GetAdminList(GetAdminListRequestModel request, CancellationToken cancellationToken = default);
    Task<ContentResponseModel<AdminViewModel>> GetAdminDetail(GetAdminDetailRequestModel request);
    Task<ContentResponseModel<AdminViewModel>> AddAdmin(AddAdminRequestModel request);
    Task<ContentResponseModel<AdminViewModel>> UpdateAdmin(UpdateAdminRequestModel request);
    /// <summary>
    /// Registration links are created, listed and status-updated through these members, and
    /// VerifyLink checks a raw link parameter, returning a string result.
    /// </summary>
    Task<ContentResponseModel<RegisterLinkViewModel>> LinkGenerate(LinkGenerateRequestModel request);
    Task<ListResponseModel<RegisterLinkViewModel>> GetLinkList(LinkGeneratorListRequestModel request);
    Task<ContentResponseModel<string>> VerifyLink(string param);
    Task<ListResponseModel<TblAccessRight>> GetAccessRight();
    Task<BaseResponseModel> UpdateLinkStatus(LinkGeneratorUpdateRequestModel request);
    Task<ContentResponseModel<AdminDashboardRespModel>> GetDashboard();
    /// <summary>
    /// Backup receives the caller's parsed JWT and returns a success flag paired with a string.
    /// </summary>
    Task<(bool, string)> DatabaseBackup(System.IdentityModel.Tokens.Jwt.JwtSecurityToken token);
}
