/*
 * Sort keys and directions that list requests carry in OrderBy and SortType.
 */
namespace E_KYC.DAL.Enum;

public enum SortOrderEnum
{
    Id,
    CreatedDate,
    ModifiedDate,
    UpdatedDate,
    DateCreated,
    DateUpdated,
    Name,
    UserName,
    Key,
}

public enum SortTypeEnum
{
    Asc,
    Desc,
}
