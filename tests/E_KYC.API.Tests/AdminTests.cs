/*
 * Integration tests for the admin endpoints: admin accounts, invitation links, access rights, the
 * dashboard, database backup and notifications, plus two services resolved straight from the
 * container. Most tests log in as the super admin through the fixture, post JSON to an endpoint
 * and check the status and errorCode fields of the decoded envelope. A few send raw GET requests
 * instead, to check HTTP status, redirects and file downloads. Ids the endpoints need come from
 * the jti and sid claims of the JWT. Usernames and emails carry a fresh Guid so tests sharing one
 * fixture and database do not find each other's rows.
 */
using E_KYC.API.Services;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using SqlSugar;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Text;
using System.Text.Json;

namespace E_KYC.API.Tests;

[Collection(ApiCollection.Name)]
public class AdminTests(ApiFactory api)
{
    /// <summary>
    /// One password for every admin these tests create, so the same value can log each of them in
    /// afterwards.
    /// </summary>
    private const string Password = "Admin#Pass1";

    /// <summary>
    /// Reads the JWT without validating it and parses the first claim of the given type as a Guid;
    /// First throws if the claim is absent and Guid.Parse throws if its value is not a Guid. Here
    /// sid supplies the caller's group id and jti the user's own id.
    /// </summary>
    private static Guid Claim(string jwt, string type)
        => Guid.Parse(new JwtSecurityTokenHandler().ReadJwtToken(jwt).Claims.First(x => x.Type == type).Value);

    /// <summary>
    /// Adds an admin through Admin/Add, in the caller's group unless another is given.
    /// </summary>
    private async Task<(string Username, JsonElement Answer)> AddAdminAsync(string jwt, Guid? groupId = null, string? username = null)
    {
        // A unique username unless one is passed in, as Add_RefusesUsernameInUse does to repeat a
        // name.
        username ??= $"admin-{Guid.NewGuid():N}";
        // The email is built from the username, so it is unique whenever the username is; groupId
        // falls back to the sid claim of the calling admin's token.
        var answer = await api.PostAsync("/api/v1/Admin/Add", new { username, password = Password, name = "Test " + username, email = username + "@ekyc.test", groupId = groupId ?? Claim(jwt, "sid") }, jwt);
        return (username, answer);
    }

    /// <summary>
    /// Posts an invitation for the email with expireDate left null unless given, fails the test
    /// unless the answer is 201, and hands back the data object holding id and linkURL.
    /// </summary>
    private async Task<JsonElement> GenerateLinkAsync(string jwt, string email, DateTime? expireDate = null)
    {
        var answer = await api.PostAsync("/api/v1/Admin/Link/Generate", new { email, expireDate }, jwt);
        Assert.Equal(201, answer.GetProperty("status").GetInt32());
        return answer.GetProperty("data");
    }

    private async Task<JsonElement> LinkOfAsync(string jwt, string email)
    {
        // Finds a link by its email through the list endpoint; Single fails unless exactly one
        // link matches, which each test arranges by mailing a fresh address.
        var list = await api.PostAsync("/api/v1/Admin/Link/List", new { searchKey = email, page = 1, pageSize = 10 }, jwt);
        Assert.Equal(200, list.GetProperty("status").GetInt32());
        return list.GetProperty("data").EnumerateArray().Single();
    }

    private async Task<HttpResponseMessage> VerifyAsync(string linkUrl)
    {
        // Redirects are switched off so the 302 and its Location header reach the test instead of
        // being followed.
        using var client = api.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Only the path and query are kept, because the link carries the server's public domain
        // while this client talks to the in-memory test host.
        return await client.GetAsync(new Uri(linkUrl).PathAndQuery);
    }

    private Task<HttpResponseMessage> BackupAsync(string jwt)
        => api.CreateClient().GetAsync("/api/v1/Admin/Backup?token=" + Uri.EscapeDataString(jwt));

    [Fact]
    public async Task List_FindsAdminByUsername()
    {
        var jwt = await api.AdminJwtAsync();
        var (username, _) = await AddAdminAsync(jwt);

        var list = await api.PostAsync("/api/v1/Admin/List", new { searchKey = username, status = true, page = 1, pageSize = 10 }, jwt);

        Assert.Equal(200, list.GetProperty("status").GetInt32());
        Assert.Equal(1, list.GetProperty("total").GetInt32());
        Assert.Equal(username, list.GetProperty("data")[0].GetProperty("username").GetString());
    }

    [Fact]
    public async Task Detail_GivesSuperAdminWithItsPermissions()
    {
        var jwt = await api.AdminJwtAsync();

        // The admin's own id comes from the jti claim of its token.
        var detail = await api.PostAsync("/api/v1/Admin/Detail", new { adminId = Claim(jwt, "jti") }, jwt);

        Assert.Equal(200, detail.GetProperty("status").GetInt32());
        var data = detail.GetProperty("data");
        Assert.Equal(ApiFactory.SuperAdmin, data.GetProperty("username").GetString());
        Assert.True(data.GetProperty("isSuperAdmin").GetBoolean());
        // Here permissions are plain numbers, while the AccessRight endpoint returns objects with
        // permission and id.
        Assert.Contains((int)AdminPermission.SystemOption_CreateBackupofDatabase, data.GetProperty("permissions").EnumerateArray().Select(x => x.GetInt32()));
    }

    [Fact]
    public async Task Add_NewAdminLogsIn()
    {
        var jwt = await api.AdminJwtAsync();

        var (username, added) = await AddAdminAsync(jwt);

        Assert.Equal(201, added.GetProperty("status").GetInt32());
        Assert.Equal(username, added.GetProperty("data").GetProperty("username").GetString());
        // A non-empty token shows the new admin can sign in with the shared password.
        Assert.False(string.IsNullOrEmpty(await api.AdminJwtAsync(username, Password)));
    }

    [Fact]
    public async Task Add_RefusesUsernameInUse()
    {
        var jwt = await api.AdminJwtAsync();
        var (username, _) = await AddAdminAsync(jwt);

        var (_, again) = await AddAdminAsync(jwt, username: username);

        // The second Add reuses the first username, so it must fail with USER_INUSE.
        Assert.Equal(400, again.GetProperty("status").GetInt32());
        Assert.Equal((int)APIErrorCode.USER_INUSE, again.GetProperty("errorCode").GetInt32());
    }

    [Fact]
    public async Task Update_StatusOnly_EnablesDisabledAdmin()
    {
        var jwt = await api.AdminJwtAsync();
        var (username, added) = await AddAdminAsync(jwt);
        var id = added.GetProperty("data").GetProperty("id").GetGuid();
        // The validator refuses Status = false (NotEmpty on a bool), so the admin is disabled in the database.
        await api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Updateable<TblAdmin>()
            .SetColumns(x => new TblAdmin { Status = false }).Where(x => x.Id == id).ExecuteCommandHasChangeAsync();
        // A disabled admin's login answers 400, which confirms the database change took hold
        // before Update is tried.
        var refused = await api.PostAsync("/api/v1/Auth/Admin/Login", new { username, password = Password });
        Assert.Equal(400, refused.GetProperty("status").GetInt32());

        // statusOnly lets the call carry just the id and status, with no name, email or group.
        var updated = await api.PostAsync("/api/v1/Admin/Update", new { adminId = id, statusOnly = true, status = true }, jwt);

        Assert.Equal(200, updated.GetProperty("status").GetInt32());
        Assert.True(updated.GetProperty("data").GetProperty("status").GetBoolean());
        Assert.False(string.IsNullOrEmpty(await api.AdminJwtAsync(username, Password)));
    }

    [Fact]
    public async Task Update_WithPasswordChange_NewPasswordLogsIn()
    {
        var jwt = await api.AdminJwtAsync();
        var (username, added) = await AddAdminAsync(jwt);
        var id = added.GetProperty("data").GetProperty("id").GetGuid();

        // A full update; changePass true makes the password field apply, after which the old
        // password must fail and the new one log in.
        var updated = await api.PostAsync("/api/v1/Admin/Update", new
        {
            adminId = id, status = true, name = "Renamed " + username, email = username + "@ekyc.test",
            groupId = Claim(jwt, "sid"), changePass = true, password = "Changed#Pass2"
        }, jwt);

        Assert.Equal(200, updated.GetProperty("status").GetInt32());
        Assert.Equal("Renamed " + username, updated.GetProperty("data").GetProperty("name").GetString());
        var old = await api.PostAsync("/api/v1/Auth/Admin/Login", new { username, password = Password });
        Assert.Equal(400, old.GetProperty("status").GetInt32());
        Assert.False(string.IsNullOrEmpty(await api.AdminJwtAsync(username, "Changed#Pass2")));
    }

    [Fact]
    public async Task LinkGenerate_MailsTheVerifyAddress()
    {
        var jwt = await api.AdminJwtAsync();
        var email = $"invitee-{Guid.NewGuid():N}@ekyc.test";
        // Taken before the link is generated, so any mail the request sends comes after this time.
        var since = DateTime.UtcNow;

        var link = await GenerateLinkAsync(jwt, email);

        var url = link.GetProperty("linkURL").GetString()!;
        Assert.Contains("/verify?p=", url);
        // The exact URL returned in the answer must appear in the mail sent to the invitee.
        Assert.Contains(url, await ApiFactory.WaitForMailAsync(email, since));
    }

    [Fact]
    public async Task LinkList_FindsLinkByEmail()
    {
        var jwt = await api.AdminJwtAsync();
        var email = $"invitee-{Guid.NewGuid():N}@ekyc.test";
        var link = await GenerateLinkAsync(jwt, email);

        var listed = await LinkOfAsync(jwt, email);

        Assert.Equal(link.GetProperty("id").GetGuid(), listed.GetProperty("id").GetGuid());
        // A link that has been generated but not yet opened is listed as Generated.
        Assert.Equal((int)LinkStatus.Generated, listed.GetProperty("linkStatus").GetInt32());
    }

    [Fact]
    public async Task LinkUpdate_RevokesLink()
    {
        var jwt = await api.AdminJwtAsync();
        var email = $"invitee-{Guid.NewGuid():N}@ekyc.test";
        var link = await GenerateLinkAsync(jwt, email);

        // Revoking goes through Link/Update with a LinkStatus value, and the list must then show
        // Revoked.
        var updated = await api.PostAsync("/api/v1/Admin/Link/Update", new { linkId = link.GetProperty("id").GetGuid(), status = LinkStatus.Revoked }, jwt);

        Assert.Equal(200, updated.GetProperty("status").GetInt32());
        Assert.Equal((int)LinkStatus.Revoked, (await LinkOfAsync(jwt, email)).GetProperty("linkStatus").GetInt32());
    }

    [Fact]
    public async Task Verify_RedirectsToSignUpAndMarksLinkScanned()
    {
        var jwt = await api.AdminJwtAsync();
        var email = $"invitee-{Guid.NewGuid():N}@ekyc.test";
        var url = (await GenerateLinkAsync(jwt, email)).GetProperty("linkURL").GetString()!;
        // Cuts the p value out of the link: IndexOf finds "?p=" and adding 3 skips those three
        // characters, so ".../verify?p=abc" gives "abc".
        var p = url[(url.IndexOf("?p=") + 3)..];

        using var response = await VerifyAsync(url);

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Verify must redirect to the client-side sign-up page with the same p value, and mark the
        // link Scanned.
        Assert.Equal(api.Setting.ClientSideDomain + "/auth/sign-up?p=" + p, response.Headers.Location!.OriginalString);
        Assert.Equal((int)LinkStatus.Scanned, (await LinkOfAsync(jwt, email)).GetProperty("linkStatus").GetInt32());
    }

    [Fact]
    public async Task Verify_RefusesExpiredOrRevokedLink()
    {
        var jwt = await api.AdminJwtAsync();
        // The expiry is a minute in the past, so this link is expired as soon as it is made.
        var expired = await GenerateLinkAsync(jwt, $"invitee-{Guid.NewGuid():N}@ekyc.test", DateTime.UtcNow.AddMinutes(-1));
        var revoked = await GenerateLinkAsync(jwt, $"invitee-{Guid.NewGuid():N}@ekyc.test");
        await api.PostAsync("/api/v1/Admin/Link/Update", new { linkId = revoked.GetProperty("id").GetGuid(), status = LinkStatus.Revoked }, jwt);

        using var expiredAnswer = await VerifyAsync(expired.GetProperty("linkURL").GetString()!);
        using var revokedAnswer = await VerifyAsync(revoked.GetProperty("linkURL").GetString()!);

        Assert.Equal(HttpStatusCode.BadRequest, expiredAnswer.StatusCode);
        // The error body arrives encrypted and is decrypted before its errorCode is read.
        var body = JsonDocument.Parse(api.Decrypt(await expiredAnswer.Content.ReadAsStringAsync())).RootElement;
        Assert.Equal((int)APIErrorCode.SYS_LINK_EXPIRED, body.GetProperty("errorCode").GetInt32());
        // A revoked link is answered with 404, not with the expired error.
        Assert.Equal(HttpStatusCode.NotFound, revokedAnswer.StatusCode);
    }

    [Fact]
    public async Task AccessRight_GivesMasterGroupEveryPermission()
    {
        var jwt = await api.AdminJwtAsync();

        var rights = await api.PostAsync("/api/v1/Admin/AccessRight", new { }, jwt);

        Assert.Equal(200, rights.GetProperty("status").GetInt32());
        var permissions = rights.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("permission").GetInt32()).ToHashSet();
        // Subset checks that every AdminPermission value is among the returned permissions; extra
        // rows would still pass.
        Assert.Subset(permissions, Enum.GetValues<AdminPermission>().Select(x => (int)x).ToHashSet());
    }

    [Fact]
    public async Task Dashboard_CountsAndListsNewClient()
    {
        var jwt = await api.AdminJwtAsync();
        // The counts are read before the new client exists, so the later answer can be compared
        // with them.
        var before = (await api.PostAsync("/api/v1/Admin/Dashboard", new { }, jwt)).GetProperty("data");
        var (_, clientJwt, client) = await api.RegisterClientAsync();
        var fullName = client.GetProperty("fullName").GetString();
        var clientId = Claim(clientJwt, "jti");
        // This test relies on the client becoming a pending submission after its documents are
        // completed and bank info is set through Client/Update.
        Assert.Equal(200, (await ClientTests.CompleteDocAsync(api, clientJwt)).GetProperty("status").GetInt32());
        var update = new { clientId, updateType = UpdateClientType.BankInfo, bankInfo = new { bankName = "Test Bank", accountNo = "1234" } };
        Assert.Equal(200, (await api.PostAsync("/api/v1/Client/Update", update, jwt)).GetProperty("status").GetInt32());

        var dashboard = await api.PostAsync("/api/v1/Admin/Dashboard", new { }, jwt);

        Assert.Equal(200, dashboard.GetProperty("status").GetInt32());
        var data = dashboard.GetProperty("data");
        // The pending count must rise by exactly one; the shared collection keeps other tests from
        // adding submissions at the same time.
        Assert.Equal(before.GetProperty("totalPendingSubmissionsCount").GetInt32() + 1, data.GetProperty("totalPendingSubmissionsCount").GetInt32());
        Assert.Single(data.GetProperty("pendingSubmissions").EnumerateArray(), x => x.GetProperty("id").GetGuid() == clientId);
        // These totals only have to rise, since one registration may add more than one row.
        Assert.True(data.GetProperty("totalClientCount").GetInt32() > before.GetProperty("totalClientCount").GetInt32());
        Assert.True(data.GetProperty("todayNotificationCount").GetInt32() > before.GetProperty("todayNotificationCount").GetInt32());
        Assert.True(data.GetProperty("todayAuditTrailCount").GetInt32() > before.GetProperty("todayAuditTrailCount").GetInt32());
        // Registration is expected to leave a notification reading "New Register - " plus the full
        // name, and an audit row under that name.
        Assert.Contains("New Register - " + fullName, data.GetProperty("notifications").EnumerateArray().Select(x => x.GetProperty("message").GetString()));
        Assert.Contains(fullName, data.GetProperty("auditTrails").EnumerateArray().Select(x => x.GetProperty("username").GetString()));
    }

    [Fact]
    public async Task Backup_DownloadsSqlFileHoldingTheData()
    {
        var jwt = await api.AdminJwtAsync();
        var (username, _) = await AddAdminAsync(jwt);

        using var response = await BackupAsync(jwt);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The download must be SQL with a .sql file name; the name may come quoted in
        // Content-Disposition, so the quotes are trimmed first.
        Assert.Equal("application/sql", response.Content.Headers.ContentType!.MediaType);
        Assert.EndsWith(".sql", response.Content.Headers.ContentDisposition!.FileName!.Trim('"'));
        // The admin added just before must appear in the dump's text, which shows the dump is made
        // from live data.
        Assert.Contains(username, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Backup_RefusedToAdminWithoutBackupPermission()
    {
        var jwt = await api.AdminJwtAsync();
        // Keeps every access-right id from AccessRight except the backup permission, so the new
        // group holds all rights but that one.
        var rights = (await api.PostAsync("/api/v1/Admin/AccessRight", new { }, jwt)).GetProperty("data").EnumerateArray()
            .Where(x => x.GetProperty("permission").GetInt32() != (int)AdminPermission.SystemOption_CreateBackupofDatabase)
            .Select(x => x.GetProperty("id").GetGuid());
        var group = await api.PostAsync("/api/v1/AdminGroup/Add", new { groupName = $"No backup {Guid.NewGuid():N}", accessRight = rights }, jwt);
        Assert.Equal(201, group.GetProperty("status").GetInt32());
        var (username, added) = await AddAdminAsync(jwt, group.GetProperty("data").GetProperty("id").GetGuid());
        Assert.Equal(201, added.GetProperty("status").GetInt32());

        using var response = await BackupAsync(await api.AdminJwtAsync(username, Password));

        // The backup right is the only one missing, so the 403 shows that this check guards the
        // endpoint.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task NotificationList_HoldsClientRegistration()
    {
        var jwt = await api.AdminJwtAsync();
        var (_, _, client) = await api.RegisterClientAsync();
        var fullName = client.GetProperty("fullName").GetString()!;

        // Searching by the client's full name must match exactly one notification, as Single
        // requires.
        var list = await api.PostAsync("/api/v1/Notification/List", new { searchKey = fullName, page = 1, pageSize = 10 }, jwt);

        Assert.Equal(200, list.GetProperty("status").GetInt32());
        Assert.Equal("New Register - " + fullName, list.GetProperty("data").EnumerateArray().Single().GetProperty("message").GetString());
    }

    [Fact]
    public void InitialService_BackUpDB_WritesDump()
    {
        using var scope = api.Services.CreateScope();

        // BackUpDB returns a success flag and the dump's file path, and the test reads that file
        // from disk.
        var (success, path) = scope.ServiceProvider.GetRequiredService<IInitialService>().BackUpDB();

        Assert.True(success);
        Assert.Contains("tbl_admin", File.ReadAllText(path));
    }

    [Fact]
    public async Task TokenService_CreateRegisterSession_PassesNonAdminPolicyOnly()
    {
        using var scope = api.Services.CreateScope();
        // The register session is a JWT built from an invitee email and a code.
        var jwt = await scope.ServiceProvider.GetRequiredService<ITokenService>().CreateRegisterSession($"invitee-{Guid.NewGuid():N}@ekyc.test", "code");
        var setting = scope.ServiceProvider.GetRequiredService<IOptions<JwtSetting>>().Value;
        // MapInboundClaims off keeps claim names as written in the token; the token is validated
        // with the configured issuer and the ASCII bytes of the key, and with audience "fe", to
        // rebuild the user the authorization service will see.
        var user = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(jwt, new TokenValidationParameters
        {
            ValidIssuer = setting.Issuer,
            ValidAudience = "fe",
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(setting.Key)),
        }, out _);
        var authorization = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();

        Assert.True((await authorization.AuthorizeAsync(user, "RegisterOnly")).Succeeded);
        // Admin permission policies are named by the permission's number as a string, and a
        // register session must fail them while passing RegisterOnly.
        Assert.False((await authorization.AuthorizeAsync(user, ((int)AdminPermission.AdminList).ToString())).Succeeded);
    }
}
