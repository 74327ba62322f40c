/*
 * Integration tests that drive the client endpoints through the shared ApiFactory. Most requests
 * go through its encrypted PostAsync or PostFileAsync and are then checked against the application
 * "status" field of the decrypted answer. File views are plain GET requests with the JWT in the
 * URL path, and they are checked on the raw HTTP status, content type and bytes. Several tests
 * call steps in a set order: register, complete documents, then have the admin report, then read
 * the profile. A few tests read the SqlSugar database or the upload folder directly to confirm
 * side effects.
 */
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace E_KYC.API.Tests;

/// <summary>
/// Every test in this class gets the same ApiFactory instance through the "api" collection fixture.
/// xUnit does not run tests of one collection in parallel, but they all share one database, so each
/// test registers its own fresh client rather than reusing rows.
/// </summary>
[Collection(ApiCollection.Name)]
public class ClientTests(ApiFactory api)
{
    /// <summary>
    /// This password is used for every client registered here. RegisterClientAsync defaults to the
    /// same value, but it is passed explicitly in these tests.
    /// </summary>
    private const string Password = "Client#Pass1";
    /// <summary>
    /// These are the uploaded image bytes. The view tests compare served files byte for byte
    /// against them, so the stored file must come back unchanged.
    /// </summary>
    private static readonly byte[] PngBytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
    private static readonly string Png = "data:image/png;base64," + Convert.ToBase64String(PngBytes);
    /// <summary>
    /// The Guid makes the PDF content unique to each test run. It is built once per process because
    /// the field is static, so a report served back can only match if it is the one uploaded in
    /// this run.
    /// </summary>
    private static readonly byte[] PdfBytes = Encoding.ASCII.GetBytes("%PDF-1.4 test report " + Guid.NewGuid());
    private static readonly string Pdf = "data:application/pdf;base64," + Convert.ToBase64String(PdfBytes);

    /// <summary>
    /// The jti claim is read without checking the signature.
    /// Register_Plain_GivesSessionOfUnverifiedClient asserts that it equals the registered client's
    /// id, which is why it is used as clientId throughout.
    /// </summary>
    private static Guid Jti(string jwt) => Guid.Parse(new JwtSecurityTokenHandler().ReadJwtToken(jwt).Claims.First(x => x.Type == "jti").Value);

    /// <summary>
    /// PostAsync already asserts that the HTTP status was a success, so outcomes such as 201 or 400
    /// are read from the "status" field inside the decrypted body.
    /// </summary>
    private static int Status(JsonElement answer) => answer.GetProperty("status").GetInt32();

    /// <summary>
    /// The type defaults to IC and the file defaults to the PNG data URI. extraInfo is sent as null
    /// unless the caller gives it, and it is only given in the OCR test.
    /// </summary>
    private Task<JsonElement> AddDocumentAsync(string jwt, DocumentTypeEnum type = DocumentTypeEnum.IC, string? file = null, string? extraInfo = null)
        => api.PostFileAsync("/api/v1/Client/Document/Add", new { documentType = type, file = file ?? Png, extraInfo }, jwt);

    private async Task<JsonElement> ProfileAsync(string jwt)
        => (await api.PostAsync("/api/v1/Client/GetProfile", new { clientId = Jti(jwt) }, jwt)).GetProperty("data");

    private async Task<JsonElement> SelfInfoAsync(string jwt)
        => (await api.PostAsync("/api/v1/Auth/Client/GetSelfInfo", new { }, jwt)).GetProperty("data");

    private async Task<JsonElement> ClientDashboardAsync(string jwt)
        => (await api.PostAsync("/api/v1/Client/Dashboard", new { }, jwt)).GetProperty("data");

    /// <summary>
    /// This helper is internal and static and takes the factory as a parameter, so other test
    /// classes in the assembly can open a pending submission without an instance of this class. It
    /// uploads exactly one IC image.
    /// </summary>
    internal static Task<JsonElement> CompleteDocAsync(ApiFactory api, string jwt)
        => api.PostFileAsync("/api/v1/Client/CompleteDoc", new { documents = new[] { new { documentType = DocumentTypeEnum.IC, file = Png } } }, jwt);

    /// <summary>
    /// It always rejects the client with one reason, one remark and one PDF report.
    /// SubmitReport_ClientSeesStatusReasonsAndReport asserts exactly these values back from the
    /// profile.
    /// </summary>
    private Task<JsonElement> SubmitReportAsync(string adminJwt, Guid clientId)
        => api.PostFileAsync("/api/v1/Client/SubmitReport", new { clientId, files = new[] { Pdf }, status = SubmissionStatusEnum.Rejected, reasons = new[] { "Blurry IC" }, remark = "Upload again" }, adminJwt);

    /// <summary>
    /// A client with an open submission on which the admin has submitted one report.
    /// </summary>
    private async Task<(string Jwt, Guid ReportId)> ReportedClientAsync(string adminJwt)
    {
        // The steps must run in this order. A report needs an open submission, and CompleteDoc is
        // what opens it; RefreshSubmission_StartsNewPendingSubmission depends on this too.
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        await CompleteDocAsync(api, jwt);
        Assert.Equal(200, Status(await SubmitReportAsync(adminJwt, Jti(jwt))));
        // The report id is not returned by SubmitReport, so it is taken from the first entry of
        // the client's profile "reports". Right after one report, that list holds only this one.
        return (jwt, Guid.Parse((await ProfileAsync(jwt)).GetProperty("reports")[0].GetProperty("id").GetString()!));
    }

    /// <summary>
    /// The view endpoints take the token as a path segment, so this sends a bare GET with no
    /// Authorization header and no encryption.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(string path) => await api.CreateClient().GetAsync(path);

    private async Task<string> MailedOtpAsync(string email, string jwt)
    {
        // The time is captured before SendOTP so the new mail counts as recent. WaitForMailAsync
        // also accepts files written up to one second earlier, which allows for timestamp
        // rounding.
        var since = DateTime.UtcNow;
        Assert.Equal(200, Status(await api.PostAsync("/api/v1/Client/SendOTP", new { }, jwt)));
        // This captures the six digits after "OTP: " in the newest matching mail. If the text has
        // no such pattern, Groups[1].Value is an empty string and the later verify call fails.
        return Regex.Match(await ApiFactory.WaitForMailAsync(email, since), @"OTP: (\d{6})").Groups[1].Value;
    }

    private async Task<JsonElement> IdentityVerifyAsync(string jwt, object body)
    {
        // Unlike PostAsync, this sends plain JSON with web naming and no envelope fields, and does
        // not assert the HTTP status. The answer, however, is still encrypted and must be
        // decrypted with the factory's key.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Verify/IdentityVerify")
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSerializerOptions.Web), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new("Bearer", jwt);
        using var response = await api.CreateClient().SendAsync(request);
        // Clone detaches the element from the JsonDocument, which is never disposed here, so the
        // result stays usable after this method returns.
        return JsonDocument.Parse(api.Decrypt(await response.Content.ReadAsStringAsync())).RootElement.Clone();
    }

    /// <summary>
    /// The nationality is Malaysian, which the CompleteInfo test expects to come back as
    /// ClientCountryEnum.Malaysia. The date of birth, 1990-05-17, is the value that the
    /// IdentityVerify match test sends back.
    /// </summary>
    private static object PersonalInfo(string fullName, string nric) => new
    {
        fullName, nric, nationality = NationalityEnum.Malaysian, gender = GenderEnum.Female, dateOfBirth = "1990-05-17",
        contactNo = "0123456789", address1 = "1 Jalan Test", placeOfIssue = "Kuala Lumpur", dateOfIssue = "2020-01-01", dateOfExpiry = "2030-01-01"
    };

    /// <summary>
    /// This takes "NRIC-" plus the first 15 hex digits of a fresh Guid: 5 + 32 = 37 characters cut
    /// to 20, for example "NRIC-3f2a9c01b7e4d5a". The result differs per call, so NRIC uniqueness
    /// rules in the shared database are not hit.
    /// </summary>
    private static string UniqueNric() => $"NRIC-{Guid.NewGuid():N}"[..20];

    // --- admin side --------------------------------------------------------------------------------

    [Fact]
    public async Task List_FindsClientByEmail()
    {
        var (email, _, _) = await api.RegisterClientAsync(Password);
        var admin = await api.AdminJwtAsync();

        // The search key is the freshly generated e-mail. No other client has it, so exactly one
        // hit is expected.
        var list = await api.PostAsync("/api/v1/Client/List", new { searchKey = email, page = 1, pageSize = 10 }, admin);

        Assert.Equal(200, Status(list));
        Assert.Equal(1, list.GetProperty("total").GetInt32());
        Assert.Equal(email, list.GetProperty("data")[0].GetProperty("email").GetString());
    }

    [Fact]
    public async Task Detail_GivesTheClient()
    {
        var (email, jwt, _) = await api.RegisterClientAsync(Password);
        var admin = await api.AdminJwtAsync();

        var detail = await api.PostAsync("/api/v1/Client/Detail", new { clientId = Jti(jwt) }, admin);

        Assert.Equal(200, Status(detail));
        Assert.Equal(email, detail.GetProperty("data").GetProperty("email").GetString());
    }

    [Fact]
    public async Task Add_CreatesClientFromTheFields()
    {
        var admin = await api.AdminJwtAsync();
        var nric = UniqueNric();

        // No country field is sent. The test expects the server to derive the country from the
        // nationality: Singaporean becomes ClientCountryEnum.Singapore.
        var added = await api.PostAsync("/api/v1/Client/Add", new
        {
            fullName = "Added Client", nric, nationality = NationalityEnum.Singaporean, gender = GenderEnum.Male,
            placeOfIssue = "Singapore", dateOfIssue = "2021-02-03", dateOfExpiry = "2031-02-03"
        }, admin);

        Assert.Equal(201, Status(added));
        Assert.Equal(nric, added.GetProperty("data").GetProperty("nric").GetString());
        Assert.Equal((int)ClientCountryEnum.Singapore, added.GetProperty("data").GetProperty("country").GetInt32());
    }

    [Fact]
    public async Task Update_PersonalInfo_IsSaved()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var admin = await api.AdminJwtAsync();
        var nric = UniqueNric();

        // The admin writes through Client/Update, and the change is then read back through the
        // client's own GetProfile. This shows both routes use the same stored row.
        var updated = await api.PostAsync("/api/v1/Client/Update", new { clientId = Jti(jwt), updateType = UpdateClientType.PersonalInfo, personalInfo = PersonalInfo("Updated Name", nric) }, admin);

        Assert.Equal(200, Status(updated));
        Assert.Equal(nric, (await ProfileAsync(jwt)).GetProperty("nric").GetString());
    }

    [Fact]
    public async Task UpdateSH_AddsShareholderWithDocument()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var admin = await api.AdminJwtAsync();

        // This is sent with plain PostAsync, not PostFileAsync, even though it carries a file. The
        // admin-side UpdateSH takes the documents inline in the request.
        var updated = await api.PostAsync("/api/v1/Client/UpdateSH", new
        {
            clientId = Jti(jwt),
            shareHolders = new[] { new { name = "Holder One", percentage = 60m, documents = new[] { new { documentType = DocumentTypeEnum.IC, file = Png } } } }
        }, admin);

        Assert.Equal(200, Status(updated));
        var holder = updated.GetProperty("data").GetProperty("shareHolders").EnumerateArray().Single();
        Assert.Equal("Holder One", holder.GetProperty("name").GetString());
        Assert.Single(holder.GetProperty("documents").EnumerateArray());
    }

    [Fact]
    public async Task SubmitReport_ClientSeesStatusReasonsAndReport()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        await CompleteDocAsync(api, jwt);
        var admin = await api.AdminJwtAsync();

        // A report can only be submitted once CompleteDoc has opened a submission, which is done
        // above.
        Assert.Equal(200, Status(await SubmitReportAsync(admin, Jti(jwt))));

        var profile = await ProfileAsync(jwt);
        Assert.Equal((int)SubmissionStatusEnum.Rejected, profile.GetProperty("submissionStatus").GetInt32());
        Assert.Equal("Blurry IC", profile.GetProperty("reasons")[0].GetString());
        Assert.Equal("Upload again", profile.GetProperty("remark").GetString());
        Assert.Single(profile.GetProperty("reports").EnumerateArray());
    }

    [Fact]
    public async Task ViewDocument_GivesTheDecryptedFileToTheAdmin()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var docId = (await AddDocumentAsync(jwt)).GetProperty("data").GetProperty("id").GetString();
        var admin = await api.AdminJwtAsync();

        // The admin JWT goes in the path, not a header. The answer is raw file bytes rather than
        // an encrypted envelope, and its content type follows the upload's data URI.
        using var response = await GetAsync($"/api/v1/Client/ViewDocument/{docId}/{admin}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(PngBytes, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ViewReport_GivesTheDecryptedReportToTheAdmin()
    {
        var admin = await api.AdminJwtAsync();
        var (_, reportId) = await ReportedClientAsync(admin);

        using var response = await GetAsync($"/api/v1/Client/ViewReport/{reportId}/{admin}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(PdfBytes, await response.Content.ReadAsByteArrayAsync());
    }

    // --- client side -------------------------------------------------------------------------------

    [Fact]
    public async Task Register_Plain_GivesSessionOfUnverifiedClient()
    {
        // Plain registration returns the session data directly, and the email starts out
        // unverified until the OTP flow below.
        var (email, jwt, data) = await api.RegisterClientAsync(Password);

        Assert.Equal(email, data.GetProperty("email").GetString());
        Assert.False(data.GetProperty("isEmailVerify").GetBoolean());
        Assert.Equal(Jti(jwt), Guid.Parse(data.GetProperty("id").GetString()!));
    }

    [Fact]
    public async Task Register_ThroughInvitationLink_MarksLinkRegisteredForTheClient()
    {
        var admin = await api.AdminJwtAsync();
        var email = $"invited-{Guid.NewGuid():N}@ekyc.test";
        var link = await api.PostAsync("/api/v1/Admin/Link/Generate", new { email }, admin);
        // The invitation token is whatever follows "p=" in the generated link's query string, and
        // it is passed back to register as "param".
        var param = new Uri(link.GetProperty("data").GetProperty("linkURL").GetString()!).Query.Split("p=")[1];

        var register = await api.PostAsync("/api/v1/Client/register", new { fullName = "Invited Client", email, password = Password, param });

        Assert.Equal(201, Status(register));
        var clientId = Guid.Parse(register.GetProperty("data").GetProperty("id").GetString()!);
        // The link row is read straight from the database, because no endpoint here reports the
        // link status. Its ClientId must equal the id that registration returned.
        var row = await api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Queryable<TblGenerateLink>().FirstAsync(x => x.Email == email);
        Assert.Equal(LinkStatus.Registered, row.Status);
        Assert.Equal(clientId, row.ClientId);
    }

    [Fact]
    public async Task SendOtp_MailsCode_AndVerifyOtp_VerifiesEmail()
    {
        var (email, jwt, _) = await api.RegisterClientAsync(Password);
        var otp = await MailedOtpAsync(email, jwt);

        // VerifyOTP takes only the code. The client is known from the JWT, and success shows up as
        // isEmailVerify in GetSelfInfo.
        var verify = await api.PostAsync("/api/v1/Client/VerifyOTP", new { otp }, jwt);

        Assert.Equal(200, Status(verify));
        Assert.True((await SelfInfoAsync(jwt)).GetProperty("isEmailVerify").GetBoolean());
    }

    [Fact]
    public async Task UpdateClientType_SetsType()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);

        // The client itself sets its type. clientId is sent alongside the client's own JWT and is
        // set to that JWT's jti.
        var updated = await api.PostAsync("/api/v1/Client/UpdateClientType", new { clientId = Jti(jwt), clientType = ClientTypeEnum.Corporate }, jwt);

        Assert.Equal(200, Status(updated));
        Assert.Equal((int)ClientTypeEnum.Corporate, (await SelfInfoAsync(jwt)).GetProperty("clientType").GetInt32());
    }

    [Fact]
    public async Task CompleteInfo_SavesDetailsAndMarksInfoCompleted()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var nric = UniqueNric();

        Assert.Equal(200, Status(await api.PostAsync("/api/v1/Client/CompleteInfo", PersonalInfo("Completed Name", nric), jwt)));

        // CompleteInfo both stores the fields and sets isInfoCompleted, which GetSelfInfo reports.
        // The country is then derived from the Malaysian nationality.
        Assert.True((await SelfInfoAsync(jwt)).GetProperty("isInfoCompleted").GetBoolean());
        var profile = await ProfileAsync(jwt);
        Assert.Equal(nric, profile.GetProperty("nric").GetString());
        Assert.Equal((int)ClientCountryEnum.Malaysia, profile.GetProperty("country").GetInt32());
    }

    [Fact]
    public async Task DocumentAdd_Image_AnswersIdAndType()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);

        var added = await AddDocumentAsync(jwt, DocumentTypeEnum.IC);
        // 99 is cast into the enum only as a value outside its defined members, so the add is
        // refused with status 400 while the valid IC add succeeds.
        var unknownType = await AddDocumentAsync(jwt, (DocumentTypeEnum)99);

        Assert.Equal(200, Status(added));
        Assert.Equal(400, Status(unknownType));
        Assert.Equal((int)DocumentTypeEnum.IC, added.GetProperty("data").GetProperty("documentType").GetInt32());
        var id = added.GetProperty("data").GetProperty("id").GetString();
        Assert.Contains((await ProfileAsync(jwt)).GetProperty("documents").EnumerateArray(), x => x.GetProperty("id").GetString() == id);
    }

    [Fact]
    public async Task DocumentAdd_OcrAddInfo_ShowsMrzFieldInSelfInfo()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        // For OCRAddInfo the extraInfo JSON is kept and later returned as the mrzField object in
        // GetSelfInfo. This test uploads the default PNG along with it.
        var extraInfo = JsonSerializer.Serialize(new { documentNumber = "A1234567", surname = "TAN", givenNames = "MEI LING" });

        Assert.Equal(200, Status(await AddDocumentAsync(jwt, DocumentTypeEnum.OCRAddInfo, extraInfo: extraInfo)));

        var mrz = (await SelfInfoAsync(jwt)).GetProperty("mrzField");
        Assert.Equal("A1234567", mrz.GetProperty("documentNumber").GetString());
        Assert.Equal("TAN", mrz.GetProperty("surname").GetString());
    }

    [Fact]
    public async Task DocumentRemove_DeletesRowAndFile()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var docId = Guid.Parse((await AddDocumentAsync(jwt)).GetProperty("data").GetProperty("id").GetString()!);
        // Uploaded files are stored under ContentRootPath/uploads/client/{clientId}. The test
        // reads that folder to prove that removal deletes the file as well as the row.
        var folder = Path.Combine(api.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "uploads", "client", Jti(jwt).ToString());
        // The client is new and has added exactly one document, so the folder holds a single file
        // before removal.
        Assert.Single(Directory.GetFiles(folder));

        Assert.Equal(200, Status(await api.PostAsync("/api/v1/Client/Document/Remove", new { docId }, jwt)));

        Assert.Empty(Directory.GetFiles(folder));
        Assert.Empty((await ProfileAsync(jwt)).GetProperty("documents").EnumerateArray());
    }

    [Fact]
    public async Task CompleteDoc_OpensPendingSubmissionThatTheAdminDashboardCounts()
    {
        var admin = await api.AdminJwtAsync();
        // This counts pending submissions across every client in the shared database, so the test
        // only checks for a rise, not an exact value.
        async Task<int> PendingAsync() => (await api.PostAsync("/api/v1/Admin/Dashboard", new { }, admin)).GetProperty("data").GetProperty("totalPendingSubmissionsCount").GetInt32();
        var before = await PendingAsync();
        var (_, jwt, _) = await api.RegisterClientAsync(Password);

        Assert.Equal(200, Status(await CompleteDocAsync(api, jwt)));

        Assert.Equal((int)SubmissionStatusEnum.Pending, (await ProfileAsync(jwt)).GetProperty("submissionStatus").GetInt32());
        // At least one more pending submission is expected, since other submissions may also exist
        // or change in the shared database.
        Assert.True(await PendingAsync() >= before + 1);
    }

    [Fact]
    public async Task UpdateProfile_BankInfo_IsSaved()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);

        var updated = await api.PostAsync("/api/v1/Client/UpdateProfile", new { updateType = UpdateClientType.BankInfo, bankInfo = new { bankName = "Test Bank", accountNo = "1234" } }, jwt);

        Assert.Equal(200, Status(updated));
        Assert.Equal("Test Bank", (await ProfileAsync(jwt)).GetProperty("bankInfo").GetProperty("bankName").GetString());
    }

    [Fact]
    public async Task UpdateShareHolder_KeptDocumentKeepsItsFile()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        // The first call creates the holder and one IC document, and its answer supplies the
        // holder id and document id reused below.
        var first = await api.PostFileAsync("/api/v1/Client/UpdateShareHolder", new
        {
            shareHolders = new[] { new { name = "Holder", percentage = 100m, documents = new[] { new { documentType = DocumentTypeEnum.IC, file = Png } } } }
        }, jwt);
        var holder = first.GetProperty("data").GetProperty("shareHolders")[0];
        var holderId = holder.GetProperty("id").GetString();
        var keptId = holder.GetProperty("documents")[0].GetProperty("id").GetString();

        // This sends the kept document by id without a file, and adds a new SSM PDF. It expects
        // the kept document to stay untouched and the holder to end up with two documents.
        var second = await api.PostFileAsync("/api/v1/Client/UpdateShareHolder", new
        {
            shareHolders = new[] { new { id = holderId, name = "Holder Renamed", percentage = 100m, documents = new object[] { new { id = keptId, documentType = DocumentTypeEnum.IC }, new { documentType = DocumentTypeEnum.SSM, file = Pdf } } } }
        }, jwt);

        Assert.Equal(200, Status(second));
        var documents = second.GetProperty("data").GetProperty("shareHolders")[0].GetProperty("documents").EnumerateArray().ToList();
        Assert.Equal(2, documents.Count);
        Assert.Contains(documents, x => x.GetProperty("id").GetString() == keptId);
        // The kept document must still serve the original PNG bytes, which shows that the update
        // did not replace or delete its stored file.
        using var kept = await GetAsync($"/api/v1/Client/ClientViewDocument/{keptId}/{jwt}");
        Assert.Equal(PngBytes, await kept.Content.ReadAsByteArrayAsync());

        // The same holder is listed with only the kept document. Leaving out the SSM document
        // removes it, so one document remains.
        var droppedDocument = await api.PostFileAsync("/api/v1/Client/UpdateShareHolder", new
        {
            shareHolders = new[] { new { id = holderId, name = "Holder Renamed", percentage = 100m, documents = new[] { new { id = keptId, documentType = DocumentTypeEnum.IC } } } }
        }, jwt);
        // An empty shareholder list removes the holder and, as checked below, every document
        // linked to any shareholder of this client.
        var droppedHolder = await api.PostFileAsync("/api/v1/Client/UpdateShareHolder", new { shareHolders = Array.Empty<object>() }, jwt);

        Assert.Single(droppedDocument.GetProperty("data").GetProperty("shareHolders")[0].GetProperty("documents").EnumerateArray());
        Assert.Empty(droppedHolder.GetProperty("data").GetProperty("shareHolders").EnumerateArray());
        var db = api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db;
        // The database is counted directly so that leftover shareholder-linked document rows are
        // caught even if the API answer hides them.
        Assert.Equal(0, await db.Queryable<TblDocument>().Where(x => x.ClientId == Jti(jwt) && x.ShareholderId != null).CountAsync());
    }

    [Fact]
    public async Task GetProfile_GivesOwnDetails()
    {
        var (email, jwt, _) = await api.RegisterClientAsync(Password);

        var profile = await api.PostAsync("/api/v1/Client/GetProfile", new { clientId = Jti(jwt) }, jwt);

        Assert.Equal(200, Status(profile));
        Assert.Equal(email, profile.GetProperty("data").GetProperty("email").GetString());
    }

    [Fact]
    public async Task Dashboard_GivesStatusCountsAndNotifications()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        await CompleteDocAsync(api, jwt);

        var dashboard = await ClientDashboardAsync(jwt);

        Assert.Equal((int)SubmissionStatusEnum.Pending, dashboard.GetProperty("submissionStatus").GetInt32());
        // CompleteDocAsync uploads one document, so documentCount is 1. No admin has reported yet,
        // so reportCount is 0.
        Assert.Equal(1, dashboard.GetProperty("documentCount").GetInt32());
        Assert.Equal(0, dashboard.GetProperty("reportCount").GetInt32());
        // Opening a submission adds a notification whose message starts with "New Submission".
        Assert.Contains(dashboard.GetProperty("notifications").EnumerateArray(), x => x.GetProperty("message").GetString()!.StartsWith("New Submission"));
    }

    [Fact]
    public async Task RefreshSubmission_StartsNewPendingSubmission()
    {
        var admin = await api.AdminJwtAsync();
        var (jwt, _) = await ReportedClientAsync(admin);

        // RefreshSubmission on a rejected, reported client starts a new submission. The dashboard
        // then reports Pending and counts only the new submission's reports, which is zero.
        Assert.Equal(200, Status(await api.PostAsync("/api/v1/Client/RefreshSubmission", new { }, jwt)));

        var dashboard = await ClientDashboardAsync(jwt);
        Assert.Equal((int)SubmissionStatusEnum.Pending, dashboard.GetProperty("submissionStatus").GetInt32());
        Assert.Equal(0, dashboard.GetProperty("reportCount").GetInt32());
    }

    [Fact]
    public async Task ClientViewDocument_GivesOwnFile()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var docId = (await AddDocumentAsync(jwt)).GetProperty("data").GetProperty("id").GetString();

        using var response = await GetAsync($"/api/v1/Client/ClientViewDocument/{docId}/{jwt}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(PngBytes, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ClientViewReport_GivesOwnReport()
    {
        var (jwt, reportId) = await ReportedClientAsync(await api.AdminJwtAsync());

        using var response = await GetAsync($"/api/v1/Client/ClientViewReport/{reportId}/{jwt}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(PdfBytes, await response.Content.ReadAsByteArrayAsync());
    }

    // --- verify ------------------------------------------------------------------------------------

    [Fact]
    public async Task IdentityVerify_Matching_ListsNothing()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var nric = UniqueNric();
        await api.PostAsync("/api/v1/Client/CompleteInfo", PersonalInfo("Siti Aminah", nric), jwt);

        // The name differs in case and has extra spaces, yet it is expected to match. The NRIC and
        // date of birth are the same values stored by CompleteInfo.
        var answer = await IdentityVerifyAsync(jwt, new { fullName = "  siti AMINAH ", nric, dateOfBirth = "1990-05-17" });

        Assert.Equal(200, Status(answer));
        Assert.True(answer.GetProperty("data").GetProperty("isFullNameMatch").GetBoolean());
        Assert.Empty(answer.GetProperty("data").GetProperty("unmatched").EnumerateArray());
    }

    [Fact]
    public async Task IdentityVerify_NotMatching_ListsTheFields()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        await api.PostAsync("/api/v1/Client/CompleteInfo", PersonalInfo("Siti Aminah", UniqueNric()), jwt);

        // Only the NRIC and date of birth differ here; the full name is sent exactly as stored.
        var answer = await IdentityVerifyAsync(jwt, new { fullName = "Siti Aminah", nric = "OTHER-NRIC", dateOfBirth = "1991-01-01" });

        var data = answer.GetProperty("data");
        Assert.False(data.GetProperty("isNRICMatch").GetBoolean());
        Assert.False(data.GetProperty("isDateOfBirthMatch").GetBoolean());
        // The unmatched list holds field names in a fixed order, NRIC before DateOfBirth. A
        // matching field such as the full name is left out.
        Assert.Equal(new[] { "NRIC", "DateOfBirth" }, data.GetProperty("unmatched").EnumerateArray().Select(x => x.GetString()!).ToArray());
    }

    // --- rules -------------------------------------------------------------------------------------

    [Fact]
    public async Task ClientCannotViewAnotherClientsDocument()
    {
        var (_, owner, _) = await api.RegisterClientAsync(Password);
        var docId = (await AddDocumentAsync(owner)).GetProperty("data").GetProperty("id").GetString();
        var (_, other, _) = await api.RegisterClientAsync(Password);

        // This requests the first client's document using the second client's token in the path.
        using var response = await GetAsync($"/api/v1/Client/ClientViewDocument/{docId}/{other}");

        // Another client's document answers 404 rather than 403, so the response does not reveal
        // that the document exists.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task AdminWhoseGroupLacksDocumentView_GetsNothing()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);
        var docId = (await AddDocumentAsync(jwt)).GetProperty("data").GetProperty("id").GetString();
        var super = await api.AdminJwtAsync();
        var rights = (await api.PostAsync("/api/v1/Admin/AccessRight", new { }, super)).GetProperty("data").EnumerateArray();
        // The new group is given only the ClientList right's id. It therefore has no document-view
        // right, which is what the test needs.
        var clientList = rights.Where(x => x.GetProperty("permission").GetInt32() == (int)AdminPermission.ClientList).Select(x => x.GetProperty("id").GetString()).ToArray();
        var group = await api.PostAsync("/api/v1/AdminGroup/Add", new { groupName = $"no-docs-{Guid.NewGuid():N}", accessRight = clientList }, super);
        var username = $"nodocs-{Guid.NewGuid():N}";
        var added = await api.PostAsync("/api/v1/Admin/Add", new { username, password = "Admin#Pass1", name = "No Docs", groupId = group.GetProperty("data").GetProperty("id").GetString() }, super);
        Assert.Equal(201, Status(added));
        // This logs in as the new limited admin, so the view request carries that admin's rights
        // rather than the super admin's.
        var admin = await api.AdminJwtAsync(username, "Admin#Pass1");

        using var response = await GetAsync($"/api/v1/Client/ViewDocument/{docId}/{admin}");

        // Lacking the right gives 404 on the view route, the same answer as a document that does
        // not exist.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task WrongOtp_LeavesEmailUnverified()
    {
        var (email, jwt, _) = await api.RegisterClientAsync(Password);
        var otp = await MailedOtpAsync(email, jwt);
        // Adding one and wrapping at 1,000,000 always yields a different six-digit code. For
        // example "999999" becomes "000000" and "012345" becomes "012346", and D6 keeps the
        // leading zeros.
        var wrong = ((int.Parse(otp) + 1) % 1000000).ToString("D6");

        var verify = await api.PostAsync("/api/v1/Client/VerifyOTP", new { otp = wrong }, jwt);

        Assert.Equal(400, Status(verify));
        Assert.False((await SelfInfoAsync(jwt)).GetProperty("isEmailVerify").GetBoolean());
    }

    [Fact]
    public async Task FileOfWrongType_IsRefused()
    {
        var (_, jwt, _) = await api.RegisterClientAsync(Password);

        // The data URI declares application/json. This MIME type is expected to be refused before
        // anything is stored.
        var added = await AddDocumentAsync(jwt, file: "data:application/json;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")));

        Assert.Equal(400, Status(added));
        // The refusal comes with the WrongFileType error code, and the profile then shows that no
        // document row was created.
        Assert.Equal((int)APIErrorCode.WrongFileType, added.GetProperty("errorCode").GetInt32());
        Assert.Empty((await ProfileAsync(jwt)).GetProperty("documents").EnumerateArray());
    }

    [Fact]
    public async Task RegisteringAnEmailTwice_IsRefused()
    {
        var (email, _, _) = await api.RegisterClientAsync(Password);

        // This reuses the e-mail from the first registration. The duplicate is refused with status
        // 400 and EMAIL_ALREADY_EXIST inside a successful HTTP response.
        var again = await api.PostAsync("/api/v1/Client/register", new { fullName = "Second", email, password = Password });

        Assert.Equal(400, Status(again));
        Assert.Equal((int)APIErrorCode.EMAIL_ALREADY_EXIST, again.GetProperty("errorCode").GetInt32());
    }
}
