/*
 * Exposes four POST endpoints for administrator groups: list, detail, add and update. Each one
 * takes a text/plain body, logs the bound request with Serilog and runs CheckValidation. The
 * request reaches IAdminGroupService only when the result's Status is 200; otherwise the
 * validation result itself becomes the reply. Either way, the outgoing object is logged and turned
 * into the response string by EncryptResponseString. Access is gated at class level by the
 * "Administrator" policy and per action by WithPermission, and the DecryptionFilter resolved from
 * DI runs around every action.
 */
using E_KYC.DAL.Enum;
using E_KYC.API.Authorization;
using E_KYC.API.Filters;
using E_KYC.API.Services;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Serilog;

namespace E_KYC.API.Controllers.v1
{
    /// <summary>
    /// 系統管理 - 管理者群組
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize(Policy = "Administrator")]
    [ServiceFilter(typeof(DecryptionFilter))]
    public class AdminGroupController : BaseController
    {
        /// <summary>
        /// Holds all group business logic; the controller only validates, logs and wraps what this
        /// service returns.
        /// </summary>
        private readonly IAdminGroupService _adminGroupService;
        /// <summary>
        /// Hands the bound BaseSetting value to BaseController, whose CheckValidation and
        /// EncryptResponseString helpers every action here relies on.
        /// </summary>
        public AdminGroupController(IOptions<BaseSetting> option,IAdminGroupService adminGroupService) : base(option.Value)
        {
            _adminGroupService = adminGroupService;
        }

        /// <summary>
        /// 管理者群組列表
        /// </summary>
        /// <remarks>
        /// 
        /// ```
        /// POST
        /// {
        ///     "page":1,       // 目前頁數
        ///     "pageSize":10   // 每頁筆數
        /// }
        /// ```
        ///
        /// 回覆
        /// {
        ///     "totalPages":1,              //總頁數
        ///     "totalCount":1,              //總數
        ///     "page":1,                    //目前頁數
        ///     "pageSize":10,               //每頁數量
        ///     "data":[                     //內容物
        ///         {
        ///             "groupID":"被加密的字串-群組ID", //被加密的字串-群組ID
        ///             "groupName":"群組名稱",  //群組名稱
        ///             "createDate":"建立日期", //建立日期
        ///             "updateDate":"更新日期", //更新日期
        ///             "isDefaultGroup":true,   //是否為預設群組
        ///             "users":3,               //成員數量
        ///             "roles":2                //權限數量
        ///         },
        ///         {..}
        ///     ]
        /// }
        /// 
        /// </remarks>
        /// <param name="request">查詢管理者群組清單需要付上的參數</param>
        /// <param name="cancellationToken">手動取消請求的 Token</param>
        /// <returns>管理者群組清單</returns>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("List")]
        [WithPermission(AdminPermission.AdminGroupList)]
        public async Task<string> GetAdminGroupList(GetAdminGroupListRequestModel request, CancellationToken cancellationToken)
        {
            // Logged before validation, so rejected requests still leave a trace; the "@" prefix
            // makes Serilog destructure the whole model rather than call ToString.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminGroupController), nameof(GetAdminGroupList), request);

            // This overload gets no FluentValidation validator; a Status of 200 on the result
            // means "go on", and any other value short-circuits to the reply below.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetAdminGroupList));
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // Of the four actions, only the list call forwards the request's CancellationToken
                // to the service, so an aborted request can stop the paging query.
                var response = await _adminGroupService.GetAdminGroupList(request, cancellationToken);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(GetAdminGroupList), response);

                // The paged result (totalPages, totalCount, page, pageSize, data) is returned as
                // the string produced by EncryptResponseString, not as a serialized object.
                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(GetAdminGroupList), validationResponse);

            // The action returns a plain string, so the HTTP status stays 200 even here; clients
            // must read Status inside the response body to see the rejection.
            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 管理者群組詳細資訊
        /// </summary>
        /// <remarks>
        /// 
        /// ```
        /// POST
        /// {
        ///     "GroupID":"被加密的字串-群組ID" //被加密的字串-群組ID
        /// }
        /// ```
        /// 
        /// 回覆
        /// {
        ///     "groupID":"被加密的字串-群組ID", //被加密的字串-群組ID
        ///     "groupName":"群組名稱",        //群組名稱
        ///     "createDate":"建立日期",        //建立日期
        ///     "updateDate":"更新日期",        //更新日期
        ///     "isDefaultGroup":false,        //是否為預設群組
        ///     "users":10,                    //群組成員數
        ///     "roles":2,                     //權限數量
        ///     "groupPermissions":[           //群組對應的權限內容
        ///         {
        ///             "roleID":"被加密的字串-權限ID",//權限ID
        ///             "roleName":"權限名稱"       //權限名稱
        ///         },
        ///         {..}
        ///     ]                    
        /// }
        /// </remarks>
        /// <param name="request">查詢管理者群組詳細資訊需要付上的參數</param>
        /// <returns>管理者群組詳細資訊</returns>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Detail")]
        [WithPermission(AdminPermission.AdminGroupList)]
        public async Task<string> GetAdminGroupDetail(GetAdminGroupDetailRequestModel request)
        {
            // Detail takes the encrypted group ID shown in the remarks; the request is logged as
            // received.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminGroupController), nameof(GetAdminGroupDetail), request);

            // Validated with the same validator-less overload as the list action.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetAdminGroupDetail));
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // The service returns the group together with its groupPermissions entries, as
                // described in the remarks.
                var response = await _adminGroupService.GetAdminGroupDetail(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(GetAdminGroupDetail), response);

                // The detail object is wrapped the same way as the list result, so clients handle
                // both replies alike.
                return EncryptResponseString(response);
            }

            // Logs the rejection reason before it is returned in the same wrapped form as a
            // success.
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(GetAdminGroupDetail), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 新增管理者群組
        /// </summary>
        /// <remarks>
        /// 
        /// ```
        /// POST
        /// {
        ///     "groupName":"HR", //新增的管理者群組名稱
        ///     "roleIDs":[       //群組權限
        ///         "MbW8ToV0/790ceGXQVzF+g==",
        ///         "L0OqNOh0/LElk+68WfCsxw=="
        ///     ]
        /// }
        /// ```
        /// 
        /// 回覆
        /// {
        ///     "groupID":"被加密的字串-群組ID", //被加密的字串-群組ID
        ///     "groupName":"HR",         //群組名稱
        ///     "createDate":"建立日期",        //建立日期
        ///     "updateDate":"更新日期",        //更新日期
        ///     "isDefaultGroup":false,        //是否為預設群組
        ///     "users":10,                    //群組成員數
        ///     "roles":2,                     //權限數量
        ///     "groupPermissions":[           //群組對應的權限內容
        ///         {
        ///             "roleID":"被加密的字串-權限ID",//權限ID
        ///             "roleName":"權限名稱"       //權限名稱
        ///         },
        ///         {..}
        ///     ]                    
        /// }
        /// </remarks>
        /// <param name="request">管理者群組</param>
        /// <param name="validator">請求驗證器</param>
        /// <returns>新增的管理者群組詳細資訊</returns>
        [ProducesResponseType(StatusCodes.Status201Created)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Add")]
        [WithPermission(AdminPermission.AdminGroupCreate)]
        public async Task<string> AddAdminGroup(AddAdminGroupRequestModel request, [FromServices] IValidator<AddAdminGroupRequestModel> validator)
        {
            // Logged before validation, like the other actions.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminGroupController), nameof(AddAdminGroup), request);

            // Passes the FluentValidation validator injected for AddAdminGroupRequestModel, so
            // CheckValidation can apply that model's rules (group name, role IDs) before anything
            // is written.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(AddAdminGroup), validator);
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // Only reached after validation passes; the service creates the group and returns
                // its detail view, including the assigned permissions.
                var response = await _adminGroupService.AddAdminGroup(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(AddAdminGroup), response);

                // Although the action is annotated with 201, the string return yields the
                // framework's default status, and the result rides inside the encrypted string.
                return EncryptResponseString(response);
            }

            // Logs the failed validation result before returning it to the caller.
            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(AddAdminGroup), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 修改管理者群組
        /// </summary>
        /// <remarks>
        /// 
        /// ```
        /// POST
        /// {
        ///     "groupID":"被加密的字串-群組ID", //被加密的字串-群組ID
        ///     "groupName":"HR",         //群組名稱
        ///     "roleIDs":[               //群組權限
        ///         "MbW8ToV0/790ceGXQVzF+g==",
        ///         "L0OqNOh0/LElk+68WfCsxw=="
        ///     ]
        /// }
        /// ```
        /// 
        /// 回覆
        /// {
        ///     "groupID":"被加密的字串-群組ID", //被加密的字串-群組ID
        ///     "groupName":"HR",         //群組名稱
        ///     "createDate":"建立日期",        //建立日期
        ///     "updateDate":"更新日期",        //更新日期
        ///     "isDefaultGroup":false,        //是否為預設群組
        ///     "users":10,                    //群組成員數
        ///     "roles":2,                     //權限數量
        ///     "groupPermissions":[           //群組對應的權限內容
        ///         {
        ///             "roleID":"被加密的字串-權限ID",//權限ID
        ///             "roleName":"權限名稱"       //權限名稱
        ///         },
        ///         {..}
        ///     ]                    
        /// }
        /// </remarks>
        /// <param name="request">管理者群組</param>
        /// <param name="validator">請求驗證器</param>
        /// <returns>修改後的管理者群組詳細資訊</returns>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("Update")]
        [WithPermission(AdminPermission.AdminGroupUpdate)]
        public async Task<string> UpdateAdminGroup(UpdateAdminGroupRequestModel request, [FromServices] IValidator<UpdateAdminGroupRequestModel> validator)
        {
            // Update carries the encrypted group ID plus the full new name and role list; the
            // remarks show the same reply shape as detail.
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminGroupController), nameof(UpdateAdminGroup), request);

            BaseResponseModel validationResponse = CheckValidation(request, nameof(UpdateAdminGroup));

            // Same gate as the other actions: only a Status of 200 lets the change reach the
            // service.
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // The service applies the change and returns the group's detail after the update.
                var response = await _adminGroupService.UpdateAdminGroup(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(UpdateAdminGroup), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminGroupController), nameof(UpdateAdminGroup), validationResponse);

            // Rejected updates come back in the same wrapped string form as successful ones.
            return EncryptResponseString(validationResponse);
        }
    }
}
