/*
 * Exposes one endpoint, api/v1/Notification/List, which returns the notification list to admins.
 * It follows the same path as the admin actions. It logs the request, validates it with the
 * injected FluentValidation validator through CheckValidation, and calls INotifyService only on
 * status 200. It then logs and returns the encrypted response. The Administrator policy,
 * DecryptionFilter and the NotificationList permission all gate the call.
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
    /// 通知 (the notifications that client actions leave for the admins)
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize(Policy = "Administrator")]
    [ServiceFilter(typeof(DecryptionFilter))]
    public class NotificationController : BaseController
    {
        private readonly INotifyService _notifyService;
        public NotificationController(IOptions<BaseSetting> option, INotifyService notifyService) : base(option.Value)
        {
            _notifyService = notifyService;
        }

        /// <summary>
        /// 通知列表 (paged, searched by the client's name, dated and ordered)
        /// </summary>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("List")]
        [WithPermission(AdminPermission.NotificationList)]
        public async Task<string> GetNotificationList(GetNotificationList request, [FromServices] IValidator<GetNotificationList> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(NotificationController), nameof(GetNotificationList), request);

            // A failed validation skips the service and returns 400 with the validator's messages
            // joined by "; ".
            BaseResponseModel validationResponse = CheckValidation(request, nameof(GetNotificationList), validator);
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // The service method is GetNotificationsList, with a plural, unlike the action's
                // name.
                var response = await _notifyService.GetNotificationsList(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(NotificationController), nameof(GetNotificationList), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(NotificationController), nameof(GetNotificationList), validationResponse);

            return EncryptResponseString(validationResponse);
        }
    }
}
