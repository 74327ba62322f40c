/*
 * Turns an AdminPermission into its decimal policy name, which the handler parses back into the
 * enum.
 */
using E_KYC.DAL.Enum;

using Microsoft.AspNetCore.Authorization;

namespace E_KYC.API.Authorization
{
    sealed class WithPermissionAttribute : AuthorizeAttribute
    {
        public WithPermissionAttribute(AdminPermission permission) : base(permission.ToString("D") ?? "")
        {
        }
    }
}
