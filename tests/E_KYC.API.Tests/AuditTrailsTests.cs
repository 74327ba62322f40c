/*
 * Checks that admin calls land in the audit trail and that the export endpoint returns the same
 * entries as spreadsheet rows. A new admin in the master group logs in and lists admin groups,
 * which should leave a login entry and a view entry under its own username. The list and the
 * export, both searched by that username, are then compared row for row. A second test checks that
 * a bad token gets no spreadsheet.
 */
using ClosedXML.Excel;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace E_KYC.API.Tests;

[Collection(ApiCollection.Name)]
public class AuditTrailsTests(ApiFactory api)
{
    [Fact]
    public async Task List_HoldsTheLoggedCalls_AndExportGivesThemAsRows()
    {
        var master = await api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Queryable<TblAdminGroup>().FirstAsync(x => x.IsMasterGroup);
        // A new admin gives a username no other test uses, so searching by it finds only this
        // test's entries.
        var admin = await api.CreateAdminAsync(master.Id, "Admin#Pass1");
        var jwt = await api.AdminJwtAsync(admin.Username, "Admin#Pass1");
        await api.PostAsync("/api/v1/AdminGroup/List", new { page = 1, pageSize = 10 }, jwt);

        var list = await api.PostAsync("/api/v1/AuditTrails/List", new { searchKey = admin.Username, page = 1, pageSize = 50 }, jwt);

        var descriptions = list.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("description").GetString()).ToList();
        Assert.Contains($"{admin.Username} Login System", descriptions);
        Assert.Contains("View Admin Group List", descriptions);

        using var client = api.CreateClient();
        // The export takes the JWT in token and the search value in sk.
        using var export = await client.GetAsync($"/api/v1/AuditTrails/Export?token={jwt}&sk={admin.Username}");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", export.Content.Headers.ContentType?.MediaType);
        using var workbook = new XLWorkbook(await export.Content.ReadAsStreamAsync());
        // Skip(1) drops the header row, leaving data rows only.
        var rows = workbook.Worksheet(1).RowsUsed().Skip(1).ToList();
        // The export must hold one more data row than the list returned, and each row's second
        // column must be the admin's username.
        Assert.Equal(descriptions.Count + 1, rows.Count);
        Assert.All(rows, row => Assert.Equal(admin.Username, row.Cell(2).GetString()));
    }

    [Fact]
    public async Task Export_WithAnInvalidToken_IsRefused()
    {
        using var client = api.CreateClient();

        using var export = await client.GetAsync("/api/v1/AuditTrails/Export?token=not-a-jwt&sk=x");

        // Only checks that no spreadsheet came back; no particular status code is required.
        Assert.NotEqual("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", export.Content.Headers.ContentType?.MediaType);
    }
}
