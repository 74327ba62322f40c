/*
 * Carries a policy name, either a role or a numeric AdminPermission, to the handler.
 */
using Microsoft.AspNetCore.Authorization;

namespace E_KYC.API.Authorization;

internal sealed class PermissionRequirement : IAuthorizationRequirement
{
    public PermissionRequirement(string permission)
    {
        Permission = permission;
    }

    public string Permission { get; private set; }
}
