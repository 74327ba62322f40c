using E_KYC.DAL.Models;

namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public class ResetPassShaParamModel : BaseModel
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="email"></param>
        /// <param name="timespan"></param>
        /// <param name="salt"></param>
        public ResetPassShaParamModel(string clientId, string email, long timespan, string salt)
        {
            // Holds the four values that go into the reset password SHA parameter set; they are
            // stored exactly as given, with no validation.
            this.ClientId = clientId;
            Email = email;
            // TimeSpan holds the caller's long timespan value, not a System.TimeSpan.
            TimeSpan = timespan;
            Salt = salt;
        }

        /// <summary>
        /// Reset Password Sha 
        /// </summary>
        public string ClientId { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public long TimeSpan { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string Salt { get; set; }
    }
}
