/*
 * Extension methods that read the signed-in user's id, role, names and group from the JWT's short
 * claim names, plus the caller's remote IP.
 */
using System.Security.Claims;

namespace E_KYC.API.Extensions;

/// <summary>
/// Reads the JWT's short claims (inbound claim mapping is off).
/// </summary>
public static class ClaimsExtensions
{
    /// <summary>
    /// A missing or malformed jti gives Guid.Empty rather than throwing; GetGroupId does the same
    /// with sid.
    /// </summary>
    public static Guid GetAuthorizedUserId(this ClaimsPrincipal user)
        => Guid.TryParse(user.FindFirst("jti")?.Value, out var id) ? id : Guid.Empty;

    public static string? GetAuthorizedUserRole(this ClaimsPrincipal user) => user.FindFirst("amr")?.Value;

    public static string? GetAuthorizedName(this ClaimsPrincipal user) => user.FindFirst("name")?.Value;

    public static string? GetAuthorizedUsername(this ClaimsPrincipal user) => user.FindFirst("given_name")?.Value;

    public static Guid GetGroupId(this ClaimsPrincipal user)
        => Guid.TryParse(user.FindFirst("sid")?.Value, out var id) ? id : Guid.Empty;

    /// <summary>
    /// Gives empty text when the connection has no remote address.
    /// </summary>
    public static string GetIP(this HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? "";
}
