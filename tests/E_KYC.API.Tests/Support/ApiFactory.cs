using Engine;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Settings;
using SqlSugar;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace E_KYC.API.Tests.Support;

/// <summary>
/// The real program on the local MariaDB, Redis and SMTP sink (scripts/services.sh starts them).
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public const string SuperAdmin = "sadmin";
    public const string SuperAdminPassword = "<SUPER_ADMIN_PASSWORD>";
    public static readonly string MailFolder = Environment.GetEnvironmentVariable("EKYC_MAIL_DIR") ?? "/tmp/ekyc-smtp-sink";

    public BaseSetting Setting => Services.GetRequiredService<IOptions<BaseSetting>>().Value;

    public string Encrypt(string plain) => AESUtil.EncryptBase64(plain, Setting.EncryptionKey, Setting.EncryptionIV);

    public string Decrypt(string cipher) => AESUtil.DecryptBase64(cipher, Setting.EncryptionKey, Setting.EncryptionIV);

    /// <summary>
    /// Posts the request as a client does: the JSON with the envelope fields, encrypted as text/plain;
    /// gives the decrypted answer.
    /// </summary>
    public async Task<JsonElement> PostAsync(string path, object body, string? jwt = null)
    {
        using var response = await SendAsync(path, Encrypt(WithEnvelope(body).ToJsonString()), jwt);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: HTTP {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(Decrypt(text)).RootElement.Clone();
    }

    /// <summary>
    /// A file-transfer request: the inner request's JSON, with its own envelope, goes into Data.
    /// </summary>
    public Task<JsonElement> PostFileAsync(string path, object inner, string? jwt = null)
        => PostAsync(path, new { data = WithEnvelope(inner).ToJsonString() }, jwt);

    public async Task<HttpResponseMessage> SendAsync(string path, string encryptedBody, string? jwt = null)
    {
        using var client = CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(encryptedBody, Encoding.UTF8, "text/plain") };
        if (jwt != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        }
        return await client.SendAsync(request);
    }

    /// <summary>
    /// Logs in and exchanges the session token for a JWT.
    /// </summary>
    public async Task<string> AdminJwtAsync(string username = SuperAdmin, string password = SuperAdminPassword)
    {
        var login = await PostAsync("/api/v1/Auth/Admin/Login", new { username, password });
        Assert.Equal(200, login.GetProperty("status").GetInt32());
        return await AuthorizeAsync(login.GetProperty("data"));
    }

    public async Task<string> ClientJwtAsync(string email, string password)
    {
        var login = await PostAsync("/api/v1/Auth/Client/Login", new { email, password });
        Assert.Equal(200, login.GetProperty("status").GetInt32());
        return await AuthorizeAsync(login.GetProperty("data"));
    }

    public async Task<string> AuthorizeAsync(JsonElement loginData)
    {
        var token = await PostAsync("/api/v1/Token/authorize", new
        {
            id = loginData.GetProperty("id").GetString(),
            sessionToken = loginData.GetProperty("token").GetString()
        });
        Assert.Equal(200, token.GetProperty("status").GetInt32());
        return token.GetProperty("data").GetString()!;
    }

    /// <summary>
    /// Registers a new client with a unique e-mail and gives its e-mail and JWT.
    /// </summary>
    public async Task<(string Email, string Jwt, JsonElement Data)> RegisterClientAsync(string password = "Client#Pass1", string? param = null)
    {
        var email = $"client-{Guid.NewGuid():N}@ekyc.test";
        var register = await PostAsync("/api/v1/Client/register", new { fullName = "Test Client " + email[7..15], email, password, param });
        Assert.Equal(201, register.GetProperty("status").GetInt32());
        var data = register.GetProperty("data");
        return (email, await AuthorizeAsync(data), data);
    }

    /// <summary>
    /// A client made through the data layer, as an admin-side import would leave it.
    /// </summary>
    public async Task<TblClient> CreateClientAsync(string password)
    {
        var client = new TblClient
        {
            FullName = "Seeded Client",
            Email = $"seeded-{Guid.NewGuid():N}@ekyc.test",
            Password = Encrypt(password),
            IsEmailVerify = true,
        };
        return await Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Insertable(client).ExecuteReturnEntityAsync();
    }

    /// <summary>
    /// An admin in the given group, made through the data layer.
    /// </summary>
    public async Task<TblAdmin> CreateAdminAsync(Guid groupId, string password)
    {
        var admin = new TblAdmin
        {
            Username = $"admin-{Guid.NewGuid():N}"[..20],
            Name = "Seeded Admin",
            Password = Encrypt(password),
            GroupId = groupId,
            Status = true,
        };
        return await Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Insertable(admin).ExecuteReturnEntityAsync();
    }

    /// <summary>
    /// The text of the newest mail to the address in the sink's folder, waiting a few seconds for it.
    /// </summary>
    public static async Task<string> WaitForMailAsync(string to, DateTime sinceUtc)
    {
        for (var i = 0; i < 50; i++)
        {
            if (Directory.Exists(MailFolder))
            {
                var mail = new DirectoryInfo(MailFolder).GetFiles("*.eml")
                    .Where(f => f.LastWriteTimeUtc >= sinceUtc.AddSeconds(-1))
                    .OrderByDescending(f => f.Name)
                    .Select(f => MimeKit.MimeMessage.Load(f.FullName))
                    .FirstOrDefault(m => m.To.Mailboxes.Any(x => string.Equals(x.Address, to, StringComparison.OrdinalIgnoreCase)));
                if (mail != null)
                {
                    return mail.TextBody ?? mail.HtmlBody;
                }
            }
            await Task.Delay(200);
        }
        throw new Xunit.Sdk.XunitException($"no mail to {to} reached {MailFolder}");
    }

    private static System.Text.Json.Nodes.JsonObject WithEnvelope(object body)
    {
        var json = JsonSerializer.SerializeToNode(body, JsonSerializerOptions.Web)!.AsObject();
        json["cmd"] ??= "test";
        json["seqNo"] ??= "1";
        json["signature"] ??= "test";
        json["timeSpan"] ??= DateTime.UtcNow.toUnixTimeStamp();
        return json;
    }
}

[CollectionDefinition(Name)]
public class ApiCollection : ICollectionFixture<ApiFactory>
{
    public const string Name = "api";
}
