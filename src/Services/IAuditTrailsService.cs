using E_KYC.API.ViewModel;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Models;


namespace E_KYC.API.Services;
public interface IAuditTrailsService
{
    /// <summary>
    /// Get All audit trails list
    /// </summary>
    Task<ListResponseModel<AuditTrailsViewModel>> AuditTrails(ListRequestModel request, bool addAudit = true);

    /// <summary>
    /// Add Audit trail
    /// </summary>
    Task<BaseResponseModel> AddAuditTrails(AddAuditTrailRequestModel request);
}
