/*
 * Maps a notification entity to a view holding its message and the common id and audit fields.
 */
using E_KYC.DAL.Entity;

namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public class NotificationViewModel : BaseViewModel
    {
        /// <summary>
        /// 
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Leaves Message null and the base fields at their defaults.
        /// </summary>
        public NotificationViewModel() { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="item"></param>
        public NotificationViewModel(TblNotification item)
        {
            // Copies the message, the id and the creation and modification fields straight from
            // the entity.
            Message = item.Message;
            Id = item.Id;
            CreateDate = item.CreateDate;
            CreatedBy = item.CreatedBy;
            ModifiedDate = item.ModifiedDate;
            ModifiedBy = item.ModifiedBy;
        }
    }
}
