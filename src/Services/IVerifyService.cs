/*
 * Declares identity verification that returns a content response model.
 */
using E_KYC.DAL.Models;


namespace E_KYC.API.Services
{
    public interface IVerifyService
    {
        Task<ContentResponseModel<IdentityVerifyRespModel>> IdentityVerify(IdentityVerifyReqModel request);
    }
}
