/*
 * Declares client lifecycle operations: listing and detail, admin creation and updates, public
 * registration with OTP email checks, completion of information and documents, report submission,
 * viewing documents and reports, the dashboard and shareholder updates.
 */
using E_KYC.API.ViewModel;
using E_KYC.API.ViewModel.Model;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;

using Microsoft.AspNetCore.Mvc;

using System.IdentityModel.Tokens.Jwt;
using System.Threading;

namespace E_KYC.API.Services;
public interface IClientService
{
    /// <summary>
    /// Only the list call in this interface accepts a cancellation token, and it defaults to none.
    /// </summary>
    Task<ListResponseModel<ClientViewModel>> GetList(GetClientListRequestModel request, CancellationToken cancellationToken = default);
    Task<ContentResponseModel<ClientViewModel>> GetClientDetail(GetClientDetailRequestModel request);
    Task<ContentResponseModel<ClientViewModel>> AddClient(AddClientRequestModel request);
    /// <summary>
    /// Client self update
    /// </summary>
    Task<ContentResponseModel<ClientViewModel>> UpdateClient(UpdateClientRequestModel request, RoleTypeEnum role);
    /// <summary>
    /// For submit report
    /// </summary>
    Task<BaseResponseModel> SubmitReport(SubmitReportRequestModel request);
    /// <summary>
    /// For view document
    /// </summary>
    Task<TblDocument> ViewDocument(Guid DocumentId, RoleTypeEnum role, JwtSecurityToken jToken);
    /// <summary>
    /// Viewing a report, like viewing a document, takes the role and the parsed JWT and returns the
    /// stored entity rather than a response wrapper.
    /// </summary>
    Task<TblReportSubmission> ViewReport(Guid ReportId, RoleTypeEnum role, JwtSecurityToken jToken);
    /// <summary>
    /// For public register
    /// </summary>
    Task<ContentResponseModel<ClientBaseViewModel>> ClientRegister(ClientRegisterRequestModel request, Guid? linkId);
    /// <summary>
    /// Sending and verifying an OTP each use their own email request model.
    /// </summary>
    Task<BaseResponseModel> SendOTP(ClientEmailRequestModel request);
    Task<BaseResponseModel> VerifyOTP(ClientEmailVerifyRequestModel request);
    Task<BaseResponseModel> InfoCompleting(ClientCompleteInfoRequestModel request);
    Task<BaseResponseModel> ClientTypeUpdate(ClientTypeUpdateRequestModel request);
    Task<BaseResponseModel> DocComplete(ClientCompleteDocRequestModel request);
    /// <summary>
    /// Adding and removing documents take the client id separately from the request model.
    /// </summary>
    Task<ContentResponseModel<ClientAddDocumentRespModel>> ClientAddDocment(AddClientDocRequestModel request, Guid ClientId);
    Task<BaseResponseModel> ClientRemoveDocment(RemoveClientDocRequestModel request, Guid ClientId);
    Task<ContentResponseModel<ClientDashboardRespModel>> Dashboard();
    Task<BaseResponseModel> RefreshSubmission(BaseRequestModel request, Guid ClientId);
    /// <summary>
    /// Shareholder updates take the caller's role type, as the client update does.
    /// </summary>
    Task<ContentResponseModel<ClientViewModel>> UpdateShareHolder(ShareHolderUpdateReqModel request, RoleTypeEnum role);
}
