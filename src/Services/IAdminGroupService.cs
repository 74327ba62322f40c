/*
 * Declares admin group operations: a paged list, plus detail, add and update calls that each
 * return a single group view.
 */
using E_KYC.API.ViewModel;
using E_KYC.DAL.Models;
using System.Threading;

namespace E_KYC.API.Services;
public interface IAdminGroupService
{
    /// <summary>
    /// Get All Admin Group list
    /// </summary>
    Task<ListResponseModel<AdminGroupViewModel>> GetAdminGroupList(GetAdminGroupListRequestModel request, CancellationToken cancellationToken = default);
    Task<ContentResponseModel<AdminGroupViewModel>> GetAdminGroupDetail(GetAdminGroupDetailRequestModel request);
    Task<ContentResponseModel<AdminGroupViewModel>> AddAdminGroup(AddAdminGroupRequestModel request);
    /// <summary>
    /// Update takes its own request model and, like add, returns the resulting group view.
    /// </summary>
    Task<ContentResponseModel<AdminGroupViewModel>> UpdateAdminGroup(UpdateAdminGroupRequestModel request);
}
