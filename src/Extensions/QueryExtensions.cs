using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using SqlSugar;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace E_KYC.API.Extensions;

public static class QueryExtensions
{
    /// <summary>
    /// Rows created from the start of <paramref name="from"/> to the end of <paramref name="to"/>; a missing bound is open.
    /// </summary>
    public static ISugarQueryable<T> FilterByDate<T>(this ISugarQueryable<T> query, DateOnly? from, DateOnly? to) where T : BaseEntity
    {
        var start = from?.ToDateTime(TimeOnly.MinValue);
        var end = to?.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return query.WhereIF(start.HasValue, x => x.CreateDate >= start)
                    .WhereIF(end.HasValue, x => x.CreateDate < end);
    }

    public static OrderByType ToOrderByType(this SortTypeEnum sortType)
        => sortType == SortTypeEnum.Asc ? OrderByType.Asc : OrderByType.Desc;

    /// <summary>
    /// The value's [Display(Name)] or, without one, its name.
    /// </summary>
    public static string ToDisplayName(this System.Enum value)
        => value.GetType().GetField(value.ToString())?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? value.ToString();
}
