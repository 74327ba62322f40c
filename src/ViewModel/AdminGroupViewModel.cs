/*
 * Builds a view of an admin group from its entity, copying the audit fields, the name, the status
 * and the group's access-right entities.
 */
using E_KYC.DAL.Entity;
using System.ComponentModel.DataAnnotations;

namespace E_KYC.API.ViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public class AdminGroupViewModel : BaseViewModel
    {
        /// <summary>
        /// 
        /// </summary>
        public string GroupName { get; set; }
        /// <summary>
        /// 
        /// </summary>
        public List<TblAccessRight> AccessRights { get; set; } = new List<TblAccessRight>();
        /// <summary>
        /// 
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// AccessRights starts as an empty list; all other properties keep their defaults.
        /// </summary>
        public AdminGroupViewModel() { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="adminGroup"></param>
        public AdminGroupViewModel(TblAdminGroup adminGroup)
        {
            Id = adminGroup.Id;
            CreateDate = adminGroup.CreateDate;
            CreatedBy = adminGroup.CreatedBy;
            ModifiedBy = adminGroup.ModifiedBy;
            ModifiedDate = adminGroup.ModifiedDate;
            GroupName = adminGroup.GroupName;
            Status = adminGroup.Status;
            // Assigns the entity's own list object rather than a copy, replacing the empty
            // default, so a change to either list shows in both.
            AccessRights = adminGroup.TblAccessRights;
        }
    }
}
