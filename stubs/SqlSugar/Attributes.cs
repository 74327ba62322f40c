// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: the mapping attributes.
namespace SqlSugar;

/// <summary>Marks an entity class and names its table.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class SugarTableAttribute(string tableName) : Attribute
{
    public string TableName { get; set; } = tableName;
}

/// <summary>Column settings.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SugarColumnAttribute : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public string? ColumnDataType { get; set; }
}

public enum NavigateType { OneToOne, OneToMany, ManyToMany }

/// <summary>
/// A navigation. OneToOne(fk): fk in this class points at the other class's key. OneToOne(key, fk): key in this
/// class, fk in the other class. OneToMany(fk): fk in the child class. ManyToMany: map entity, its fk to this
/// class, its fk to the other class.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class NavigateAttribute : Attribute
{
    public NavigateAttribute(NavigateType navigatType, string name) => (NavigatType, Name) = (navigatType, name);
    public NavigateAttribute(NavigateType navigatType, string name, string name2) => (NavigatType, Name, Name2) = (navigatType, name, name2);
    public NavigateAttribute(Type mappingTableType, string typeAiId, string typeBId)
        => (NavigatType, MappingType, MappingAId, MappingBId, Name) = (NavigateType.ManyToMany, mappingTableType, typeAiId, typeBId, typeAiId);

    public NavigateType NavigatType { get; }
    public string Name { get; }
    public string? Name2 { get; }
    public Type? MappingType { get; }
    public string? MappingAId { get; }
    public string? MappingBId { get; }
}
