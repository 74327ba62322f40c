using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using MailKit.Search;
using System;
using System.Linq;

namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// SessionToken Model
    /// </summary>
    public class SessionTokenModel : BaseModel
    {
        /// <summary>
        /// 
        /// </summary>
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Specify DateTime when the request is issued to prevent HTTP replay attack (After 60s from this value, the request is completely invalid)
        /// <br/>
        /// This value should be based on UTC Timezone on the same moment as client note that <see cref="DateTime.UtcNow"/>
        /// <br/>
        /// This value should be computed / checked against current time server (UTC) with +-60s tolerance
        /// </summary>
        /// <returns>
        /// milliseconds based on relative current time of server from <see cref="DateTimeOffset.UtcNow"/>
        /// </returns>
        public long dt { get; set; }
        /// <summary>
        /// Use 32 bit long string( can't be changed ! ! !)
        /// <br/>
        /// This value should be unique every time , can be included with <see cref="dt"/> to avoid sha collision on the same time 
        /// </summary>
        public string Salt { get; set; } = string.Empty;
        /// <summary>
        /// RoleType is carried with the token fields so the issued session can be tied to a role.
        /// </summary>
        public RoleTypeEnum RoleType { get; set; }
    }
}
