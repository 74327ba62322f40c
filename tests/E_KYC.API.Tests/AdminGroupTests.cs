/*
 * Integration tests for the admin group endpoints, run through the shared ApiFactory fixture with
 * an admin JWT; each test reads fields off the JSON envelope that comes back. Group access rights
 * are sent as row ids, not permission numbers. The helpers therefore first read the access-right
 * table straight from the database and map each permission to an id, then post a new group with
 * the ids for the requested permissions. Each group name carries a fresh Guid, so searching and
 * counting by name only finds the group that test created.
 */
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using System.Net;

namespace E_KYC.API.Tests;

/// <summary>
/// The collection attribute puts this class with the other API test classes, so they share one
/// ApiFactory and do not run in parallel with each other.
/// </summary>
[Collection(ApiCollection.Name)]
public class AdminGroupTests(ApiFactory api)
{
    /// <summary>
    /// Reads every access-right row and keys it by permission, keeping the first row's id where
    /// several share a permission, so ToDictionary never meets a duplicate key; a permission with
    /// no row is simply absent and indexing it below throws KeyNotFoundException.
    /// </summary>
    private async Task<Dictionary<AdminPermission, Guid>> AccessRightsAsync()
        => (await api.Services.GetRequiredService<ISugarUnitOfWork<DbContext>>().Db.Queryable<TblAccessRight>().ToListAsync())
            .GroupBy(x => x.Permission).ToDictionary(x => x.Key, x => x.First().Id);

    private async Task<System.Text.Json.JsonElement> AddGroupAsync(string jwt, string name, params AdminPermission[] permissions)
    {
        var rights = await AccessRightsAsync();
        // Each requested permission is turned into its access-right id here, since the Add body
        // takes ids under accessRight.
        return await api.PostAsync("/api/v1/AdminGroup/Add", new { groupName = name, accessRight = permissions.Select(x => rights[x]) }, jwt);
    }

    [Fact]
    public async Task Add_WithAccessRights_ThenDetailAndList()
    {
        var jwt = await api.AdminJwtAsync();
        var name = $"Group {Guid.NewGuid():N}";

        var added = await AddGroupAsync(jwt, name, AdminPermission.ClientList, AdminPermission.ReportView);

        // The created code is read from the status field of the body, not from the HTTP status.
        Assert.Equal(201, added.GetProperty("status").GetInt32());
        var id = added.GetProperty("data").GetProperty("id").GetGuid();
        var detail = await api.PostAsync("/api/v1/AdminGroup/Detail", new { adminGroupId = id }, jwt);
        Assert.Equal(name, detail.GetProperty("data").GetProperty("groupName").GetString());
        // The permission numbers from Detail are sorted before the comparison, so the expected
        // array has to be listed in ascending enum order, ClientList before ReportView.
        Assert.Equal(new[] { (int)AdminPermission.ClientList, (int)AdminPermission.ReportView },
            detail.GetProperty("data").GetProperty("accessRights").EnumerateArray().Select(x => x.GetProperty("permission").GetInt32()).Order());

        var list = await api.PostAsync("/api/v1/AdminGroup/List", new { searchKey = name, page = 1, pageSize = 10 }, jwt);
        // Because the name is unique, searching by it should match this one group only.
        Assert.Equal(1, list.GetProperty("total").GetInt32());
        Assert.Equal(id, list.GetProperty("data")[0].GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Update_RenamesAndReplacesAccessRights()
    {
        var jwt = await api.AdminJwtAsync();
        var added = await AddGroupAsync(jwt, $"Group {Guid.NewGuid():N}", AdminPermission.ClientList);
        var id = added.GetProperty("data").GetProperty("id").GetGuid();
        var rights = await AccessRightsAsync();
        var name = $"Renamed {Guid.NewGuid():N}";

        // Update carries the whole group again, with status true and DocumentView as its only
        // right; the Single check below then shows ClientList was dropped, so the rights are
        // replaced, not merged.
        var updated = await api.PostAsync("/api/v1/AdminGroup/Update", new { adminGroupId = id, groupName = name, status = true, accessRight = new[] { rights[AdminPermission.DocumentView] } }, jwt);

        Assert.Equal(200, updated.GetProperty("status").GetInt32());
        var detail = await api.PostAsync("/api/v1/AdminGroup/Detail", new { adminGroupId = id }, jwt);
        Assert.Equal(name, detail.GetProperty("data").GetProperty("groupName").GetString());
        Assert.Equal((int)AdminPermission.DocumentView, detail.GetProperty("data").GetProperty("accessRights").EnumerateArray().Single().GetProperty("permission").GetInt32());
    }

    [Fact]
    public async Task AdminWhoseGroupLacksThePermission_IsRefused()
    {
        var jwt = await api.AdminJwtAsync();
        var added = await AddGroupAsync(jwt, $"Group {Guid.NewGuid():N}", AdminPermission.ClientList);
        // The new admin belongs to a group holding only ClientList, and logging in with its own
        // password gives a JWT limited to that right.
        var admin = await api.CreateAdminAsync(added.GetProperty("data").GetProperty("id").GetGuid(), "Admin#Pass1");
        var limited = await api.AdminJwtAsync(admin.Username, "Admin#Pass1");

        // Sent through SendAsync with a hand-encrypted body, filler cmd, seqNo, signature and
        // timeSpan fields included, so the raw HTTP status can be checked; a group with only
        // ClientList is expected to get 403 here.
        using var response = await api.SendAsync("/api/v1/AdminGroup/List", api.Encrypt("""{"cmd":"t","seqNo":"1","signature":"t","timeSpan":1,"page":1,"pageSize":10}"""), limited);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task Add_WithAnUnknownAccessRight_IsRefused()
    {
        var jwt = await api.AdminJwtAsync();

        // A freshly made Guid matches no access-right row, so Add must answer 400 with
        // AccessRightInvalid.
        var added = await api.PostAsync("/api/v1/AdminGroup/Add", new { groupName = $"Group {Guid.NewGuid():N}", accessRight = new[] { Guid.NewGuid() } }, jwt);

        Assert.Equal(400, added.GetProperty("status").GetInt32());
        Assert.Equal((int)APIErrorCode.AccessRightInvalid, added.GetProperty("errorCode").GetInt32());
    }
}
