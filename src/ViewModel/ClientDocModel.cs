using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;

namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public class ClientDocModel
    {
        /// <summary>
        /// 
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public DocumentTypeEnum DocumentType { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public string? Remark { get; set; }
    }
}
