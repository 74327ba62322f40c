using E_KYC.DAL.Enum;

namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public class AdminDashboardNotificationModel : BaseViewModel
    {
        /// <summary>
        /// 
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// 
    /// </summary>
    public class AdminDashboardAuditTrailModel : BaseViewModel
    {
        /// <summary>
        /// 
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string IpAddress { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public ActionEnum Action { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string ActionName { get; set; }
    }
}
