/*
 * Turns an action-log entity into an audit-trail view that gives the action both as an enum and,
 * through ActionName, as the text of its enum name.
 */
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;

namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public class AuditTrailsViewModel : BaseViewModel
    {
        /// <summary>
        /// 
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public ActionEnum Action { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string ActionName { get { return Action.ToString(); } }
        /// <summary>
        /// 
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string IpAddress { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public ActionTypeEnum ActionType { get; set; }

        /// <summary>
        /// All properties keep their defaults here, so ActionName reports the name of the enum's
        /// zero value.
        /// </summary>
        public AuditTrailsViewModel() { }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="tblActionLog"></param>
        public AuditTrailsViewModel(TblActionLog tblActionLog)
        {
            // Only the creation audit fields are copied; Id, ModifiedBy and ModifiedDate keep
            // their defaults in this view.
            Description = tblActionLog.Description;
            // ActionName has no setter and is computed from Action on each read, so setting Action
            // also sets it.
            Action = tblActionLog.Action;
            Username = tblActionLog.Username;
            CreateDate = tblActionLog.CreateDate;
            CreatedBy = tblActionLog.CreatedBy;
            IpAddress = tblActionLog.IpAddress;
            ActionType = tblActionLog.ActionType;
        }
    }
}
