/*
 * Checks the identity details a signed-in client sends against that client's stored record and
 * reports which fields differ. IdentityVerify takes the client id from the current HTTP user,
 * loads the TblClient row through the context held by BaseService, compares three fields, writes
 * an admin log entry with the outcome and the request, and wraps the result in a
 * ContentResponseModel. Any exception is logged and becomes an internal-error response.
 */
using E_KYC.API.Extensions;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using Serilog;
using SqlSugar;

namespace E_KYC.API.Services;

public class VerifyService : BaseService, IVerifyService
{
    public VerifyService(ISugarUnitOfWork<DbContext> context, IHttpContextAccessor httpContextAccessor) : base(context, httpContextAccessor)
    {
    }

    /// <summary>
    /// Compares the sent identity with the signed-in client's record: the name ignoring case and
    /// outer spaces, the NRIC and the date of birth exactly; a field the record lacks does not match.
    /// </summary>
    public async Task<ContentResponseModel<IdentityVerifyRespModel>> IdentityVerify(IdentityVerifyReqModel request)
    {
        try
        {
            // A missing HTTP context or user id falls back to Guid.Empty instead of failing here.
            var clientId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty;
            var client = await _context.Db.Queryable<TblClient>().FirstAsync(x => x.Id == clientId);
            if (client == null)
            {
                return new ContentResponseModel<IdentityVerifyRespModel>(ResponseStatusEnum.NotFound, "Client Not Found", null, APIErrorCode.ClientNotFound);
            }

            var result = new IdentityVerifyRespModel
            {
                IsFullNameMatch = !string.IsNullOrWhiteSpace(client.FullName)
                                  && string.Equals(client.FullName.Trim(), request.FullName?.Trim(), StringComparison.OrdinalIgnoreCase),
                IsNRICMatch = !string.IsNullOrEmpty(client.NRIC) && client.NRIC == request.NRIC,
                IsDateOfBirthMatch = client.DateOfBirth.HasValue && client.DateOfBirth == request.DateOfBirth,
            };

            // Unmatched gets field names in a fixed order: FullName, NRIC, DateOfBirth. For
            // example, a wrong date of birth alone gives ["DateOfBirth"] and the log text
            // "unmatched DateOfBirth".
            if (!result.IsFullNameMatch)
            {
                result.Unmatched.Add(nameof(IdentityVerifyReqModel.FullName));
            }
            if (!result.IsNRICMatch)
            {
                result.Unmatched.Add(nameof(IdentityVerifyReqModel.NRIC));
            }
            if (!result.IsDateOfBirthMatch)
            {
                result.Unmatched.Add(nameof(IdentityVerifyReqModel.DateOfBirth));
            }

            // This log entry is written inside the try, so if it fails, a finished comparison
            // still ends as the internal-error response.
            await AddAdminLog(ActionEnum.View_Client, UserTypeEnum.Client,
                $"Identity Verify - {client.FullName}: {(result.Unmatched.Count == 0 ? "matched" : "unmatched " + string.Join(", ", result.Unmatched))}",
                client.FullName, client.Id, request);

            return new ContentResponseModel<IdentityVerifyRespModel>(ResponseStatusEnum.OK, ResponseMessage.Success, result);
        }
        catch (Exception ex)
        {
            Log.Error($"[VerifyService][IdentityVerify] Exception: {ex.InnerException?.Message ?? ex.Message}");
        }

        // Reached only after the try block threw.
        return new ContentResponseModel<IdentityVerifyRespModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.INTERNAL_SERVER_ERROR);
    }
}
