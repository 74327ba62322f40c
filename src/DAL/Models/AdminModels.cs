/*
 * Request bodies for the admin, admin-group and invitation-link endpoints. Each one inherits the
 * request envelope from BaseRequestModel, and the list requests also inherit paging, sorting and
 * date filters from ListRequestModel.
 */
using E_KYC.DAL.Enum;

namespace E_KYC.DAL.Models;

public class GetAdminGroupListRequestModel : ListRequestModel
{
    public bool? Status { get; set; }
}

public class GetAdminGroupDetailRequestModel : BaseRequestModel
{
    public Guid AdminGroupId { get; set; }
}

public class AddAdminGroupRequestModel : BaseRequestModel
{
    public string GroupName { get; set; } = string.Empty;
    /// <summary>
    /// Ids of access rights; this starts as an empty list, so an omitted field binds as no rights
    /// rather than null.
    /// </summary>
    public List<Guid> AccessRight { get; set; } = [];
}

/// <summary>
/// Adds the group id and status to the name and access rights of AddAdminGroupRequestModel, so any
/// change to the add request also changes what update accepts.
/// </summary>
public class UpdateAdminGroupRequestModel : AddAdminGroupRequestModel
{
    public Guid AdminGroupId { get; set; }
    public bool Status { get; set; }
    public bool StatusOnly { get; set; }
}

public class GetAdminListRequestModel : ListRequestModel
{
    public bool? Status { get; set; }
}

public class GetAdminDetailRequestModel : BaseRequestModel
{
    public Guid AdminId { get; set; }
}

public class AddAdminRequestModel : BaseRequestModel
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? ContactNo { get; set; }
    public Guid GroupId { get; set; }
}

/// <summary>
/// Unlike the group update, this doesn't inherit from the add request, so it has no Username;
/// Password comes with a ChangePass flag.
/// </summary>
public class UpdateAdminRequestModel : BaseRequestModel
{
    public Guid AdminId { get; set; }
    public bool Status { get; set; }
    public bool StatusOnly { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? ContactNo { get; set; }
    public Guid GroupId { get; set; }
    public bool ChangePass { get; set; }
    public string Password { get; set; } = string.Empty;
}

public class LinkGenerateRequestModel : BaseRequestModel
{
    public string Email { get; set; } = string.Empty;
    public DateTime? ExpireDate { get; set; }
}

public class LinkGeneratorListRequestModel : ListRequestModel
{
    /// <summary>
    /// Nullable, unlike the update's Status, so a list request may leave the status out.
    /// </summary>
    public LinkStatus? Status { get; set; }
}

public class LinkGeneratorUpdateRequestModel : BaseRequestModel
{
    public Guid LinkId { get; set; }
    /// <summary>
    /// Not nullable, so an omitted value binds as Generated, the zero member.
    /// </summary>
    public LinkStatus Status { get; set; }
}
