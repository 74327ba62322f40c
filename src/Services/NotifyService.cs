/*
 * Records and lists notifications addressed to clients. AddNotification checks that the client
 * exists, then inserts an unseen TblNotification stamped with UTC time and the caller's authorized
 * name, and returns Created or NotFound. GetNotificationsList builds one query over notifications
 * and their client with an optional name search, a date filter and the chosen sort. It returns
 * either every match or one page, writes an admin action log, and reports OK. Both methods start
 * from an InternalServerError response and log exceptions through Serilog rather than throwing, so
 * any failure returns that default status.
 */
using E_KYC.API.Extensions;
using E_KYC.API.ViewModel;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;

using FluentValidation;

using Mapster;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

using Serilog;

using SqlSugar;

using System.Linq.Expressions;

namespace E_KYC.API.Services
{
    public class NotifyService : BaseService, INotifyService
    {
        public NotifyService(ISugarUnitOfWork<DbContext> context, IHttpContextAccessor httpContextAccessor) : base(context, httpContextAccessor)
        {
        }

        public async Task<BaseResponseModel> AddNotification(AddNotificationRequestModel request, CancellationToken cancellationToken = default)
        {
            // Starts as a general error; only the branches below overwrite it, so an insert that
            // returns false leaves InternalServerError in place.
            var resp = new ListResponseModel<NotificationViewModel>
            {
                Status = ResponseStatusEnum.InternalServerError,
                ErrorCode = APIErrorCode.GeneralError
            };
            try
            {
                var client = await _context.Db.Queryable<TblClient>().FirstAsync(x => x.Id == request.ClientId);
                if (client != null)
                {
                    // CreatedBy becomes null when there is no current HttpContext.
                    TblNotification notification = new TblNotification()
                    {
                        ClientId = client.Id,
                        isSeen = false,
                        Message = request.Message,
                        CreateDate = DateTime.UtcNow,
                        CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName()
                    };
                    // ExecuteCommandIdentityIntoEntityAsync writes the generated identity back
                    // into notification; its boolean result decides whether the status becomes
                    // Created.
                    if (await _context.Db.Insertable(notification).ExecuteCommandIdentityIntoEntityAsync())
                    {
                        resp.Status = ResponseStatusEnum.Created;
                        resp.Message = "Success";
                    }
                }
                else
                {
                    resp.Status = ResponseStatusEnum.NotFound;
                    resp.ErrorCode = APIErrorCode.ClientNotFound;
                }
            }
            catch (Exception ex)
            {
                // Only the inner exception's message is written to the log, and the default error
                // response is returned.
                Log.Error("[NotifyService][GetNotifications] get notifcation error; Exception: " + ex.InnerException?.Message);
            }

            return resp;
        }
        public async Task<ListResponseModel<NotificationViewModel>> GetNotificationsList(ListRequestModel request)
        {
            var resp = new ListResponseModel<NotificationViewModel>
            {
                Status = ResponseStatusEnum.InternalServerError,
            };
            try
            {
                // Maps the requested sort to a column; Id and any unrecognised value both sort by
                // CreateDate, and Name sorts by the client's FullName.
                Expression<Func<TblNotification, object>> orderExp = request.OrderBy switch
                {
                    SortOrderEnum.Id => x => x.CreateDate,
                    SortOrderEnum.ModifiedDate => x => x.ModifiedDate,
                    SortOrderEnum.Name => x => x.TblClient.FullName,
                    _ => x => x.CreateDate
                };

                // ToPageListAsync fills this RefAsync with the number of matches across all pages.
                RefAsync<int> total = 0;

                // The client is included so that the Name sort and the search key can use
                // TblClient.FullName; the search is a case-insensitive contains and applies only
                // when a key is given.
                var query = _context.Db.Queryable<TblNotification>()
                    .Includes(x => x.TblClient)
                    .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.TblClient.FullName.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                    .FilterByDate(from: request.FromDate, to: request.ToDate)
                    .OrderBy(orderExp, request.SortType.ToOrderByType());
                // With All set, every matching row is returned; otherwise Page and PageSize pick
                // one page, and total receives the full match count.
                if (request.All)
                    resp.Data = await query.ToListAsync(x => new NotificationViewModel(x));
                else
                    resp.Data = await query.ToPageListAsync(request.Page, request.PageSize, total, x => new NotificationViewModel(x));

                // The All path never fills total, so the number of returned rows is used instead.
                resp.Total = request.All ? resp.Data.Count : total;

                // The log text adds the search key when one is given, e.g. "View Notification -
                // abc"; this runs before the status becomes OK, so an exception here still returns
                // an error response.
                await AddAdminLog(ActionEnum.ViewNotification, $"View Notification {(!string.IsNullOrEmpty(request.SearchKey) ? "- " + request.SearchKey : "")}", request);

                resp.Status = ResponseStatusEnum.OK;
                resp.Message = "Success";
            }
            catch (Exception ex)
            {
                Log.Error("[NotifyService][GetNotifications] get notifcation list error; Exception: " + ex.InnerException?.Message); ;
                resp.ErrorCode = APIErrorCode.GeneralError;
            }

            return resp;
        }
    }
}
