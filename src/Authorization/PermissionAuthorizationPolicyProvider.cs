/*
 * Resolves authorization policies, building one on the fly when no registered policy matches the
 * name.
 */
using E_KYC.DAL.Enum;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace E_KYC.API.Authorization;

internal sealed class PermissionAuthorizationPolicyProvider : DefaultAuthorizationPolicyProvider
{
    public PermissionAuthorizationPolicyProvider(IOptions<AuthorizationOptions> options)
        : base(options)
    {
    }

    public async override Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        var policy = await base.GetPolicyAsync(policyName);

        if (policy != null)
        {
            return policy;
        }

        // The unknown policy name becomes a single PermissionRequirement, which
        // PermissionAuthorizationHandler evaluates.
        return new AuthorizationPolicyBuilder()
            .AddRequirements(new PermissionRequirement(policyName))
            .Build();
    }
}
