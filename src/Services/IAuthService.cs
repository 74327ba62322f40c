/*
 * Declares authentication for staff and admins and for clients: logins, session token creation,
 * self info, two-factor setup and verification, registration code checks, and password reset and
 * change.
 */
using E_KYC.API.ViewModel;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;


namespace E_KYC.API.Services;
public interface IAuthService
{
    /// <summary>
    /// Admin/Staff Login
    /// </summary>
    Task<ContentResponseModel<AdminViewModel>> AdminLogin(LoginRequestModel request);
    /// <summary>
    /// Session tokens are built from a user id and a role type.
    /// </summary>
    string GetSessionToken(Guid id, RoleTypeEnum type);
    Task<ContentResponseModel<AdminViewModel>> GetSelfInfo();
    Task<ContentResponseModel<Request2FAViewModel>> Auth2FA();

    /// <summary>
    /// For veriffy
    /// </summary>
    Task<BaseResponseModel> VerifyAuthenticate(Auth2FAVerifyRequestModel model);

    Task<ContentResponseModel<Guid>> VerifyRegisterCode(string email, string param);

    Task<ContentResponseModel<ClientBaseViewModel>> ClientLogin(ClientLoginRequestModel request);

    Task<ContentResponseModel<ClientBaseViewModel>> ClientGetSelfInfo();
    /// <summary>
    /// generateSession defaults to false when the caller omits it.
    /// </summary>
    ClientBaseViewModel CreateClientSession(TblClient client, bool generateSession = false);
    Task<BaseResponseModel> ResetPass(ResetPassReqModel request);
    Task<BaseResponseModel> ChangePass(ChangePassReqModel request);
}
