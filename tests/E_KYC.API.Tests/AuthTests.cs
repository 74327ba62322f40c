/*
 * Tests for startup seeding, admin and client login, the session-token step, two-factor setup and
 * password reset. Most use the fixture's helpers to create a user and get a JWT, then post to the
 * Auth endpoints and read the envelope's status and errorCode. Some read the database or the Redis
 * store directly to check what an endpoint wrote. TOTP codes are computed locally with Otp.NET
 * from the manual key the setup endpoint returns.
 */
using E_KYC.API.Services;
using E_KYC.API.ViewModel;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using Engine;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using SqlSugar;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace E_KYC.API.Tests;

[Collection(ApiCollection.Name)]
public class AuthTests(ApiFactory api)
{
    [Fact]
    public async Task Start_CreatesTablesMasterGroupWithEveryPermissionAndSuperAdmin()
    {
        var db = api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db;
        // Includes loads the group's access-right rows with it, so they can be compared with the
        // enum.
        var master = await db.Queryable<TblAdminGroup>().Includes(x => x.TblAccessRights).FirstAsync(x => x.IsMasterGroup);

        // Both sides are sorted before comparing, so the master group must hold each permission
        // exactly once and nothing more.
        Assert.Equal(Enum.GetValues<AdminPermission>().OrderBy(x => x), master.TblAccessRights.Select(x => x.Permission).OrderBy(x => x));
        var superAdmin = await db.Queryable<TblAdmin>().FirstAsync(x => x.IsSuperAdmin);
        Assert.Equal(master.Id, superAdmin.GroupId);
    }

    [Fact]
    public async Task AdminLogin_AuthorizeAndSelfInfo()
    {
        // Console output is captured during login and restored in finally even if login throws, so
        // later tests still write to the real console.
        var console = Console.Out;
        using var log = new StringWriter();
        Console.SetOut(log);
        string jwt;
        try
        {
            jwt = await api.AdminJwtAsync();
        }
        finally
        {
            Console.SetOut(console);
        }

        var self = await api.PostAsync("/api/v1/Auth/Admin/GetSelfInfo", new { }, jwt);

        Assert.Equal(200, self.GetProperty("status").GetInt32());
        Assert.Equal(ApiFactory.SuperAdmin, self.GetProperty("data").GetProperty("username").GetString());
        Assert.Contains((int)AdminPermission.AdminGroupList, self.GetProperty("data").GetProperty("permissions").EnumerateArray().Select(x => x.GetInt32()));
        // The log must name the GetAuthorizeToken step but must never contain the JWT itself.
        Assert.Contains("GetAuthorizeToken", log.ToString());
        Assert.DoesNotContain(jwt, log.ToString());
    }

    [Fact]
    public async Task AdminLogin_WrongPasswordIsRefused()
    {
        var login = await api.PostAsync("/api/v1/Auth/Admin/Login", new { username = ApiFactory.SuperAdmin, password = "wrong" });

        Assert.Equal(400, login.GetProperty("status").GetInt32());
        // Passes if data is missing or is anything but an object, such as null.
        Assert.False(login.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Object);
    }

    [Fact]
    public async Task AdminLogin_FailingValidationAnswers400()
    {
        var login = await api.PostAsync("/api/v1/Auth/Admin/Login", new { username = "", password = "" });

        Assert.Equal(400, login.GetProperty("status").GetInt32());
        Assert.Equal((int)APIErrorCode.InvalidInput, login.GetProperty("errorCode").GetInt32());
    }

    [Fact]
    public async Task Authorize_SessionTokenPast540SecondsIsRefused()
    {
        var admin = await api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Queryable<TblAdmin>().FirstAsync(x => x.IsSuperAdmin);
        // A session token dated 541 seconds back, one second past the 540-second limit in the test
        // name; encrypted and sent to Token/authorize, it must be answered 401 with
        // SessionDoesNotExist.
        var stale = new SessionTokenModel
        {
            Id = admin.Id.ToString(),
            Salt = Guid.NewGuid().ToString(),
            dt = DateTime.UtcNow.AddSeconds(-541).toUnixTimeStamp(),
            RoleType = RoleTypeEnum.Admin
        };

        var token = await api.PostAsync("/api/v1/Token/authorize", new { id = stale.Id, sessionToken = api.Encrypt(stale.ToJson()) });

        Assert.Equal(401, token.GetProperty("status").GetInt32());
        Assert.Equal((int)APIErrorCode.SessionDoesNotExist, token.GetProperty("errorCode").GetInt32());
    }

    [Fact]
    public async Task TwoFactor_SetupGivesQrAndKey_AndVerifyAcceptsTheTotp()
    {
        var master = await api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Queryable<TblAdminGroup>().FirstAsync(x => x.IsMasterGroup);
        var admin = await api.CreateAdminAsync(master.Id, "Admin#Pass1");
        var jwt = await api.AdminJwtAsync(admin.Username, "Admin#Pass1");

        var setup = await api.PostAsync("/api/v1/Auth/Admin/Auth2FA", new { }, jwt);
        Assert.StartsWith("data:image/png;base64,", setup.GetProperty("data").GetProperty("qrCode").GetString());
        var key = setup.GetProperty("data").GetProperty("manualKey").GetString()!;

        // The wrong code is whichever of 000000 and 111111 differs from the current TOTP, so it
        // cannot match by chance.
        var wrong = await api.PostAsync("/api/v1/Auth/Admin/Auth2FA/Verify", new { verify_code = "000000" == Totp(key) ? "111111" : "000000" }, jwt);
        var verify = await api.PostAsync("/api/v1/Auth/Admin/Auth2FA/Verify", new { verify_code = Totp(key) }, jwt);

        Assert.Equal(403, wrong.GetProperty("status").GetInt32());
        Assert.Equal(200, verify.GetProperty("status").GetInt32());
        var bound = await api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Queryable<TblAdmin>().FirstAsync(x => x.Id == admin.Id);
        // Verifying the right code must set BindAuth on the admin's row.
        Assert.True(bound.BindAuth);
    }

    [Fact]
    public async Task TwoFactor_ClientSetupAndVerify()
    {
        var client = await api.CreateClientAsync("Client#Pass1");
        var jwt = await api.ClientJwtAsync(client.Email, "Client#Pass1");

        // A client token is sent to the Admin Auth2FA routes, so these routes serve clients as
        // well.
        var setup = await api.PostAsync("/api/v1/Auth/Admin/Auth2FA", new { }, jwt);
        var verify = await api.PostAsync("/api/v1/Auth/Admin/Auth2FA/Verify", new { verify_code = Totp(setup.GetProperty("data").GetProperty("manualKey").GetString()!) }, jwt);

        Assert.Equal(200, verify.GetProperty("status").GetInt32());
        var self = await api.PostAsync("/api/v1/Auth/Client/GetSelfInfo", new { }, jwt);
        Assert.True(self.GetProperty("data").GetProperty("isBind2fa").GetBoolean());
        var again = await api.PostAsync("/api/v1/Auth/Admin/Auth2FA", new { }, jwt);
        // Once 2FA is bound, setup answers with a null manualKey, so the key is given out only
        // before binding.
        Assert.Equal(JsonValueKind.Null, again.GetProperty("data").GetProperty("manualKey").ValueKind);
    }

    [Fact]
    public async Task ClientLogin_AndSelfInfo()
    {
        var client = await api.CreateClientAsync("Client#Pass1");
        var jwt = await api.ClientJwtAsync(client.Email, "Client#Pass1");

        var self = await api.PostAsync("/api/v1/Auth/Client/GetSelfInfo", new { }, jwt);

        Assert.Equal(200, self.GetProperty("status").GetInt32());
        Assert.Equal(client.Email, self.GetProperty("data").GetProperty("email").GetString());
        var wrong = await api.PostAsync("/api/v1/Auth/Client/Login", new { email = client.Email, password = "wrong" });
        Assert.Equal(400, wrong.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task ResetPassword_MailsTheParam_AndChangePassSetsTheNewPassword()
    {
        var client = await api.CreateClientAsync("Client#Pass1");
        var since = DateTime.UtcNow;

        var elsewhere = await api.PostAsync("/api/v1/Auth/Client/ResetPass", new { email = client.Email, changePassUrl = "http://mail-link.test/auth/change-pass" });
        var reset = await api.PostAsync("/api/v1/Auth/Client/ResetPass", new { email = client.Email, changePassUrl = "http://127.0.0.1:3000/auth/change-pass" });

        // A changePassUrl on the other host is refused with 400, while the local one is accepted.
        Assert.Equal(400, elsewhere.GetProperty("status").GetInt32());
        Assert.Equal(200, reset.GetProperty("status").GetInt32());
        var mail = await ApiFactory.WaitForMailAsync(client.Email, since);
        // Group 1 takes the hex digits after change-pass/ in the mail, which must equal the value
        // stored in Redis under ResetPass- plus the client id.
        var param = Regex.Match(mail, @"change-pass/([0-9A-Fa-f]+)").Groups[1].Value;
        using var scope = api.Services.CreateScope();
        var stored = await scope.ServiceProvider.GetRequiredService<IRedisRepository>().GetStringAsync($"ResetPass-{client.Id}", RedisDbEnum.EKYC);
        Assert.Equal(stored, param);

        var change = await api.PostAsync("/api/v1/Auth/Client/ChangePass/Verify", new { param, newPass = "Client#Pass2" });

        Assert.Equal(200, change.GetProperty("status").GetInt32());
        // Logging in with the new password is the check that ChangePass took effect.
        await api.ClientJwtAsync(client.Email, "Client#Pass2");
        var reuse = await api.PostAsync("/api/v1/Auth/Client/ChangePass/Verify", new { param, newPass = "Client#Pass3" });
        // Reusing the same param answers 401, so a reset parameter works only once.
        Assert.Equal(401, reuse.GetProperty("status").GetInt32());
    }

    /// <summary>
    /// Decodes the Base32 manual key and computes the current code with Otp.NET's default TOTP
    /// settings.
    /// </summary>
    private static string Totp(string base32Key) => new Totp(Base32Encoding.ToBytes(base32Key)).ComputeTotp();
}
