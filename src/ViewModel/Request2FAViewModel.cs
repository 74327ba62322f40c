namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public class Request2FAViewModel
    {
        /// <summary>
        /// 
        /// </summary>
        public string QrCode { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string ManualKey { get; set; }
    }
}
