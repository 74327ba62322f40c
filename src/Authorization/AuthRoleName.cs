/*
 * Role name strings that PermissionAuthorizationHandler compares with the token's "amr" claim.
 */
namespace E_KYC.API.Authorization;

static class AuthRoleName
{
    public const string Admin = "Administrator";

    public const string Client = "Client";

    public const string Staff = "Staff";

    public const string Register = "Register";
}
