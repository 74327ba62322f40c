// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: settings and small value types.
namespace SqlSugar;

public enum DbType { MySql }

public enum OrderByType { Asc, Desc }

/// <summary>Connection settings; ConnectionString is a MySqlConnector connection string naming the database.</summary>
public class ConnectionConfig
{
    public string ConnectionString { get; set; } = "";
    public DbType DbType { get; set; } = DbType.MySql;
    public bool IsAutoCloseConnection { get; set; }
}

public class UpdateNavOptions
{
    /// <summary>OneToMany children missing from the list are kept instead of deleted.</summary>
    public bool OneToManyInsertOrUpdate { get; set; }
    /// <summary>Null properties are left unwritten when a row is updated.</summary>
    public bool IgnoreNullColumns { get; set; }
}

/// <summary>A value an async method fills in (the total of ToPageListAsync).</summary>
public class RefAsync<T>
{
    public RefAsync(T value) => Value = value;
    public T Value { get; set; } = default!;
    public static implicit operator RefAsync<T>(T value) => new(value);
    public static implicit operator T(RefAsync<T> r) => r.Value;
}
