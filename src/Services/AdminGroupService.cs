/*
 * Serves admin-group operations over SqlSugar: a filtered, sorted list with optional paging, the
 * detail of one group, creating a group and updating one. Each path queries TblAdminGroup with its
 * TblAccessRights navigation and wraps the outcome in a response model with a status and, on
 * failure, an error code. AddAdminLog records an entry only after a successful read or write,
 * never on a rejected request. On create and update, requested access-right ids are resolved
 * against TblAccessRight first. The group and its access-right links are then saved together
 * through navigation insert or update.
 */
using System.Linq.Expressions;
using E_KYC.API.Extensions;
using E_KYC.API.ViewModel;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using Microsoft.AspNetCore.Http;
using Mapster;
using Microsoft.Extensions.Options;
using SqlSugar;

namespace E_KYC.API.Services
{
    public class AdminGroupService : BaseService, IAdminGroupService
    {
        private readonly BaseSetting _baseSetting;
        public AdminGroupService(IOptions<BaseSetting> option,
            ISugarUnitOfWork<DAL.DbContext.DbContext> context,
            IHttpContextAccessor httpContextAccessor) : base(context,httpContextAccessor)
        {
            _baseSetting = option.Value;
        }

        /// <summary>
        /// Builds one query and runs it in one of two ways: with request.All the whole filtered set
        /// is returned, otherwise one page via ToPageListAsync. Only the paged call writes the
        /// matching row count back into total.
        /// </summary>
        public async Task<ListResponseModel<AdminGroupViewModel>> GetAdminGroupList(
            GetAdminGroupListRequestModel request,
            CancellationToken cancellationToken = default)
        {
            // Maps the requested sort onto a key selector, and any other value falls back to
            // CreateDate. The casts give every switch arm the same expression type.
            var orderBy = request.OrderBy switch
            {
                SortOrderEnum.UpdatedDate => (Expression<Func<TblAdminGroup, object>>)(x => x.ModifiedDate),
                SortOrderEnum.Name => (Expression<Func<TblAdminGroup, object>>)(x => x.GroupName),
                SortOrderEnum.CreatedDate => (Expression<Func<TblAdminGroup, object>>)(x => x.CreateDate),
                _ => (Expression<Func<TblAdminGroup, object>>)(x => x.CreateDate)
            };

            // RefAsync lets the async paging call set the count after it is awaited, and that
            // value becomes Total in the response.
            RefAsync<int> total = 0;

            // WhereIF adds its condition only when its first argument is true, so a null Status or
            // an empty SearchKey leaves that filter out.
            var adminsGroup = request.All
                ? await _context.Db.Queryable<TblAdminGroup>()
                .Includes(y => y.TblAccessRights)
                .WhereIF(request.Status.HasValue, x => x.Status == request.Status)
                .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.GroupName.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                .FilterByDate(request.FromDate, request.ToDate)
                .OrderBy(orderBy, request.SortType.ToOrderByType())
                .ToListAsync(cancellationToken)

            : await _context.Db.Queryable<TblAdminGroup>()
                .Includes(y => y.TblAccessRights)
                .WhereIF(request.Status.HasValue, x => x.Status == request.Status)
                .WhereIF(!string.IsNullOrEmpty(request.SearchKey), x => x.GroupName.Contains(request.SearchKey, StringComparison.OrdinalIgnoreCase))
                .FilterByDate(request.FromDate, request.ToDate)
                .OrderBy(orderBy, request.SortType.ToOrderByType())
                .ToPageListAsync(request.Page, request.PageSize, total, cancellationToken);

            // Logged after the query whatever the number of rows, including zero.
            await AddAdminLog(ActionEnum.ViewAdminGroupList, "View Admin Group List", request);

            return new ListResponseModel<AdminGroupViewModel>
            {
                Status = ResponseStatusEnum.Success,
                Message = "Success",
                Data = adminsGroup != null ? adminsGroup.Select(x=>new AdminGroupViewModel(x)).ToList()
                : new List<AdminGroupViewModel>(),
                Total = total

            };
        }
        /// <summary>
        /// Loads one group with its access rights; FirstAsync yields null when no row matches,
        /// which becomes a NotFound response naming the requested id.
        /// </summary>
        public async Task<ContentResponseModel<AdminGroupViewModel>> GetAdminGroupDetail(
            GetAdminGroupDetailRequestModel request)
        {
            var group = await _context.Db.Queryable<TblAdminGroup>()
                .Includes(x => x.TblAccessRights)
                .FirstAsync(x=>x.Id == request.AdminGroupId);

            if (group == null)
            {
                return new ContentResponseModel<AdminGroupViewModel>()
                {
                    Status = ResponseStatusEnum.NotFound,
                    ErrorCode = APIErrorCode.RecordNotFound,
                    Message = $"Admin Group with {request.AdminGroupId} were not found."
                };
            }

            // Only a found group is logged, with its name in the log text.
            await AddAdminLog(ActionEnum.ViewAdminGroupDetail, "View Admin Group Detail - " + group.GroupName,request);

            return new ContentResponseModel<AdminGroupViewModel>()
            {
                Status = ResponseStatusEnum.Success,
                Message = "Success",
                Data = new AdminGroupViewModel(group)
            };
        }

        /// <summary>
        /// Rejects an exact name match before any other work; that BadRequest carries only the
        /// error code and no message.
        /// </summary>
        public async Task<ContentResponseModel<AdminGroupViewModel>> AddAdminGroup(AddAdminGroupRequestModel request)
        {
            var related = await _context.Db.Queryable<TblAdminGroup>()
                .Where(x=>x.GroupName == request.GroupName)
                .FirstAsync();

            if (related != null)
            {
                return new ContentResponseModel<AdminGroupViewModel>
                {
                    Status = ResponseStatusEnum.BadRequest,
                    ErrorCode = APIErrorCode.GroupNameAlreadyExist,
                };
            }

            // New groups always start enabled and non-master; CreatedBy is null when there is no
            // current HttpContext.
            var newGroup = new TblAdminGroup
            {
                GroupName = request.GroupName,
                CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName(),
                CreateDate = DateTime.UtcNow,
                IsMasterGroup = false,
                Status = true,
            };
            // In() fetches the rows whose primary key is in the list.
            var AccList = await _context.Db.Queryable<TblAccessRight>().In(request.AccessRight).ToListAsync();
            
            // The count check fails both for unknown ids and for repeated ones: ids [1, 1, 2]
            // fetch two rows against a count of three, so the request is rejected.
            if (AccList.Count != request.AccessRight.Count)
            {
                var invalidIds = request.AccessRight.Where(x => !AccList.Any(y => y.Id == x)).ToList();

                return new ContentResponseModel<AdminGroupViewModel>
                {
                    Status = ResponseStatusEnum.BadRequest,
                    ErrorCode = APIErrorCode.AccessRightInvalid,
                    Message = "One or more Access right is invalid"
                };
            }
            // Attaching the fetched entities lets InsertNav write the group row and its link rows
            // to these existing access rights in one call.
            newGroup.TblAccessRights = AccList;
            // The group returned by ExecuteReturnEntityAsync is what the log text and response are
            // built from.
            var insertedGroup = await _context.Db.InsertNav(newGroup).Include(x => x.TblAccessRights).ExecuteReturnEntityAsync();

            // A null result skips logging and returns InternalServerError.
            if (insertedGroup != null)
            {
                await AddAdminLog(ActionEnum.AddAdminGroup, "Create new Admin Group - "+ insertedGroup.GroupName, request);

                return new ContentResponseModel<AdminGroupViewModel>
                {
                    Status = ResponseStatusEnum.Created,
                    Message = "Success",
                    Data = new AdminGroupViewModel(insertedGroup)
                };
            }

            else return new ContentResponseModel<AdminGroupViewModel>
            {
                Status = ResponseStatusEnum.InternalServerError,
                ErrorCode = APIErrorCode.InternalServerError,
                Message = "Internal Server Error"
            };

        }

        /// <summary>
        /// Excluding the group's own id lets an update keep the current name. The clash check runs
        /// before the existence check and also for status-only requests, so a clash returns
        /// BadRequest even when the id matches no group.
        /// </summary>
        public async Task<ContentResponseModel<AdminGroupViewModel>> UpdateAdminGroup(UpdateAdminGroupRequestModel request)
        {
            // Fetch any other group with the same name, and the group to update
            var related = await _context.Db.Queryable<TblAdminGroup>()
                .Where(x => x.GroupName == request.GroupName && x.Id != request.AdminGroupId)
                .FirstAsync();
            // Access rights are loaded here so a status-only save still hands UpdateNav the
            // group's current set.
            var group = await _context.Db.Queryable<TblAdminGroup>()
                .Includes(x => x.TblAccessRights)
                .FirstAsync(x => x.Id == request.AdminGroupId);

            // Check if the group name is already taken
            if (related != null)
            {
                return new ContentResponseModel<AdminGroupViewModel>
                {
                    Status = ResponseStatusEnum.BadRequest,
                    ErrorCode = APIErrorCode.GroupNameAlreadyExist,
                    Message = "Group Name Already Exist"
                };
            }

            // Check if user group was found
            if (group != null)
            {
                // Status is always applied. With StatusOnly, the name, rights and Modified fields
                // keep their stored values.
                group.Status = request.Status;
                if (!request.StatusOnly)
                {
                    // Validate and fetch access rights
                    var AccList = await _context.Db.Queryable<TblAccessRight>().In(request.AccessRight).ToListAsync();

                    // Check if all access rights are valid
                    if (AccList.Count != request.AccessRight.Count)
                    {
                        var invalidIds = request.AccessRight.Where(x => !AccList.Any(y => y.Id == x)).ToList();
                        // Returning here, before UpdateNav, leaves the stored group untouched even
                        // though Status was already changed in memory.
                        return new ContentResponseModel<AdminGroupViewModel>
                        {
                            Status = ResponseStatusEnum.BadRequest,
                            ErrorCode = APIErrorCode.AccessRightInvalid,
                            Message = "One or more Access right is invalid"
                        };
                    }

                    // Update Group details
                    group.TblAccessRights = AccList;
                    group.GroupName = request.GroupName;
                    // Only a full update stamps ModifiedBy and ModifiedDate; a status-only change
                    // does not.
                    group.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                    group.ModifiedDate = DateTime.UtcNow;
                }

                // Update the group in the database
                var updated = await _context.Db.UpdateNav(group).Include(x => x.TblAccessRights).ExecuteCommandAsync();

                // ExecuteCommandAsync reports success as a bool, and on false nothing is logged.
                if (updated)
                {
                    if (request.StatusOnly)
                    {
                        // For example, Status true on group "Ops" logs "Enable Admin Group - Ops".
                        await AddAdminLog(ActionEnum.UpdateAdminGroup, (request.Status ? "Enable" : "Disable") + " Admin Group - " + group.GroupName, request);
                    }
                    else
                    {
                        await AddAdminLog(ActionEnum.UpdateAdminGroup, "Update Admin Group Info - " + group.GroupName, request);
                    }

                    // The response is built from the in-memory group rather than a fresh read.
                    return new ContentResponseModel<AdminGroupViewModel>(ResponseStatusEnum.Success, "success", new AdminGroupViewModel(group), null);
                }
                else
                {
                    // Failure carries the InternalServerError code with a null Data.
                    return new ContentResponseModel<AdminGroupViewModel>(ResponseStatusEnum.InternalServerError, "System internal error", null, APIErrorCode.InternalServerError);
                }
            }

            // group was not found
            return new ContentResponseModel<AdminGroupViewModel>(ResponseStatusEnum.NotFound, "Admin Group Not Found", null, APIErrorCode.RecordNotFound);
        }

    }
}
