using E_KYC.DAL.DbContext;
using E_KYC.DAL.Models;
using SqlSugar;

namespace E_KYC.API.Services;

public class VerifyService : BaseService, IVerifyService
{
    public VerifyService(ISugarUnitOfWork<DbContext> context, IHttpContextAccessor httpContextAccessor) : base(context, httpContextAccessor)
    {
    }

    public Task<ContentResponseModel<IdentityVerifyRespModel>> IdentityVerify(IdentityVerifyReqModel request) => throw new NotImplementedException();
}
