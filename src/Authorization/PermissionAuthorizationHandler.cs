/*
 * Grants permission requirements from the caller's role and, for administrators, from access
 * rights stored in the database. The role comes from the "amr" claim and the user id from "jti". A
 * requirement is an admin permission when its text parses to a defined AdminPermission value.
 * Register and Client roles pass every requirement except admin permissions, while Administrator
 * passes only the admin permissions its group holds; Staff and other roles are never granted here.
 */
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

using SqlSugar;

using System.Security.Claims;

namespace E_KYC.API.Authorization
{
    internal sealed class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
    {
        private readonly ISugarUnitOfWork<DbContext> _context;

        public PermissionAuthorizationHandler(ISugarUnitOfWork<DbContext> context)
        {
            _context = context;
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            var uid = context.User.Claims.FirstOrDefault(x => x.Type == "jti")?.Value;
            var role = context.User.Claims.FirstOrDefault(x => x.Type == "amr")?.Value;

            // Non-numeric policy names such as "Client" give false here, so they take the
            // non-admin path.
            var isAdminPermission = int.TryParse(requirement.Permission, out var permission) &&
                Enum.IsDefined(typeof(AdminPermission), permission);

            //if is register link user

            if (role == AuthRoleName.Register)
            {
                if (!isAdminPermission)
                {
                    context.Succeed(requirement);
                }
            }
            else if (role != null && uid != null)
            {
                if (role == AuthRoleName.Client)
                {
                    if (!isAdminPermission)
                    {
                        context.Succeed(requirement);
                    }
                }
                else if (role == AuthRoleName.Admin && isAdminPermission)
                {
                    // uid must be a Guid string or the constructor throws; a missing admin or
                    // group leaves permissions null.
                    var permissions = _context.Db.Queryable<TblAdmin>()
                        .Includes(x => x.TblAdminGroup, y => y.TblAccessRights)
                        .Where(x => x.Id == new Guid(uid))
                        .First()?.TblAdminGroup?
                        .TblAccessRights
                        .Select(y => y.Permission)
                        .ToArray();

                    if (permissions?.Contains((AdminPermission)permission) == true)
                    {
                        context.Succeed(requirement);
                    }
                }
            }

            // Unmatched cases return without calling Fail, so the requirement just stays
            // unsatisfied.
            return Task.CompletedTask;
        }
    }
}
