using E_KYC.API.ViewModel;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Models;

using System.Threading;

namespace E_KYC.API.Services;
public interface INotifyService
{
    /// <summary>
    /// Client get notification
    /// </summary>
    Task<ListResponseModel<NotificationViewModel>> GetNotificationsList(ListRequestModel request);
    /// <summary>
    /// Add a new notification 
    /// </summary>
    Task<BaseResponseModel> AddNotification(AddNotificationRequestModel request, CancellationToken cancellationToken = default);
}
