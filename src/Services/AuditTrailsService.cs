/*
 * Records admin audit-log entries and lists them from a split table, using the SqlSugar unit of
 * work passed to BaseService. AddAuditTrails picks one of two AddAdminLog overloads depending on
 * whether a security token is present, and maps a positive new id to OK. AuditTrails builds a
 * filtered, sorted query, returns all rows or one page, and by default logs the viewing as an
 * audit entry too.
 */
using E_KYC.API.Extensions;
using E_KYC.API.ViewModel;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using SqlSugar;
using System.Linq.Expressions;
using System.Security.Claims;

namespace E_KYC.API.Services
{
    public class AuditTrailsService : BaseService, IAuditTrailsService
    {
        public AuditTrailsService(ISugarUnitOfWork<DbContext> context, IHttpContextAccessor httpContextAccessor) : base(context, httpContextAccessor)
        {
        }

        /// <summary>
        /// With a token, the user name comes from its given_name claim and the id from its jti
        /// claim parsed as a Guid. First throws if either claim is absent, and the Guid constructor
        /// throws on a malformed value. Without a token, the request itself goes to the other
        /// overload.
        /// </summary>
        public async Task<BaseResponseModel> AddAuditTrails(AddAuditTrailRequestModel request)
        {
            int id = 0;
            if (request.SecurityToken != null)
            {
                id = await AddAdminLog(request.Action, request.Role,
                    request.Description,
                    request.SecurityToken.Claims.First(claim => claim.Type == "given_name").Value,
                    new Guid(request.SecurityToken.Claims.First(claim => claim.Type == "jti").Value),
                    null);
            }
            else
            {
                id = await AddAdminLog(request.Action, request.Description, request);
            }
            // An id of zero or less, including the initial 0 left unchanged, is reported as a
            // server error.
            if (id > 0)
            {
                return new BaseResponseModel
                {
                    Status = ResponseStatusEnum.OK,
                    Message = "success"
                };
            }
            return new BaseResponseModel
            {
                Status = ResponseStatusEnum.InternalServerError,
                Message = "Internal Server Error"
            };

        }

        public async Task<ListResponseModel<AuditTrailsViewModel>> AuditTrails(ListRequestModel request, bool addAudit = true)
        {
            // An unlisted sort value falls back to creation date, and Key sorts by user name.
            Expression<Func<TblActionLog, object>> orderBy = request.OrderBy switch
            {
                SortOrderEnum.CreatedDate => x => x.CreateDate,
                SortOrderEnum.ModifiedDate => x => x.ModifiedDate,
                SortOrderEnum.Key => x => x.Username,
                _ => x => x.CreateDate,
            };

            // Filled by ToPageListAsync; when All returns every row, Total is their count.
            RefAsync<int> total = 0;
            try
            {
                // SplitTable spans the split log tables. The search key keeps rows whose user name
                // contains it, and is skipped when null or empty.
                var query = _context.Db.Queryable<TblActionLog>()
                      .SplitTable()
                      .WhereIF(!string.IsNullOrEmpty(request.SearchKey),
                        x => x.Username.Contains(request.SearchKey ?? ""))
                      .FilterByDate(request.FromDate, request.ToDate)
                      .OrderBy(orderBy, request.SortType.ToOrderByType());

                var audit = request.All
                      ? await query.ToListAsync()
                      : await query.ToPageListAsync(request.Page, request.PageSize, total);

                // The viewing is logged unless addAudit is false. With search key "admin" the
                // description reads "View Audit Trails - admin".
                if (addAudit)
                {
                    await AddAdminLog(ActionEnum.ViewAuditTrails, "View Audit Trails " + (!string.IsNullOrEmpty(request.SearchKey) ? "- " + request.SearchKey : ""), request);
                }

                return new ListResponseModel<AuditTrailsViewModel>()
                {
                    Status = ResponseStatusEnum.OK,
                    Message = "Success",
                    Data = audit != null ? audit.Select(x => new AuditTrailsViewModel(x)).ToList() : [],
                    Total = request.All ? audit.Count : total
                };

            }
            catch (Exception ex)
            {
                // Only the inner exception's message is logged, and control then falls through to
                // the error response below.
                Serilog.Log.Error("[AuditTrailsService][AuditTrails] Exception: " + ex.InnerException?.Message);
            }
            return new ListResponseModel<AuditTrailsViewModel>()
            {
                Status = ResponseStatusEnum.InternalServerError,
                ErrorCode = APIErrorCode.GENERAL_ERROR
            };
        }
    }
}
