// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: the client.
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace SqlSugar;

public interface ISqlSugarClient
{
    ISugarQueryable<T> Queryable<T>() where T : class, new();
    IInsertable<T> Insertable<T>(T insertObj) where T : class, new();
    IInsertable<T> Insertable<T>(List<T> insertObjs) where T : class, new();
    IUpdateable<T> Updateable<T>(T updateObj) where T : class, new();
    IUpdateable<T> Updateable<T>() where T : class, new();
    IDeleteable<T> Deleteable<T>() where T : class, new();
    InsertNavProvider<T> InsertNav<T>(T rootObject) where T : class, new();
    UpdateNavProvider<T> UpdateNav<T>(T rootObject) where T : class, new();
    CodeFirstProvider CodeFirst { get; }
    DbMaintenanceProvider DbMaintenance { get; }
    AdoProvider Ado { get; }
}

/// <summary>
/// Thread-safe: every operation runs on a fresh EF Core context. A client made by a transactional
/// SugarUnitOfWork runs everything on its one connection and transaction.
/// </summary>
public class SqlSugarClient : ISqlSugarClient
{
    internal static readonly ServerVersion Server = new MariaDbServerVersion(new Version(10, 11));
    private readonly Lazy<DbContextOptions> _options;
    internal readonly DbConnection? TranConnection;
    internal readonly DbTransaction? Transaction;

    public SqlSugarClient(ConnectionConfig config) : this(config, null, null) { }

    private SqlSugarClient(ConnectionConfig config, DbConnection? connection, DbTransaction? transaction)
    {
        CurrentConnectionConfig = config;
        // Pomelo needs these two on a connection that it is handed (the unit of work's).
        ConnectionString = new MySqlConnectionStringBuilder(config.ConnectionString) { AllowUserVariables = true, UseAffectedRows = false }.ConnectionString;
        (TranConnection, Transaction) = (connection, transaction);
        _options = new(() =>
        {
            var b = new DbContextOptionsBuilder<SugarEfContext>().UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
            void My(Microsoft.EntityFrameworkCore.Infrastructure.MySqlDbContextOptionsBuilder o) =>
                o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery).TranslateParameterizedCollectionsToConstants();
            return (connection != null ? b.UseMySql(connection, Server, My) : b.UseMySql(ConnectionString, Server, My)).Options;
        });
        CodeFirst = new CodeFirstProvider(this);
        DbMaintenance = new DbMaintenanceProvider(this);
        Ado = new AdoProvider(this);
    }

    public ConnectionConfig CurrentConnectionConfig { get; }
    internal string ConnectionString { get; }
    public CodeFirstProvider CodeFirst { get; }
    public DbMaintenanceProvider DbMaintenance { get; }
    public AdoProvider Ado { get; }

    public ISugarQueryable<T> Queryable<T>() where T : class, new() => new SugarQueryable<T, T>(this);
    public IInsertable<T> Insertable<T>(T insertObj) where T : class, new() => new InsertableProvider<T>(this, [insertObj]);
    public IInsertable<T> Insertable<T>(List<T> insertObjs) where T : class, new() => new InsertableProvider<T>(this, insertObjs);
    public IUpdateable<T> Updateable<T>(T updateObj) where T : class, new() => new UpdateableProvider<T>(this, updateObj);
    public IUpdateable<T> Updateable<T>() where T : class, new() => new UpdateableProvider<T>(this, null);
    public IDeleteable<T> Deleteable<T>() where T : class, new() => new DeleteableProvider<T>(this);
    public InsertNavProvider<T> InsertNav<T>(T rootObject) where T : class, new() => new(this, rootObject);
    public UpdateNavProvider<T> UpdateNav<T>(T rootObject) where T : class, new() => new(this, rootObject, []);

    /// <summary>A fresh EF context, joined to this client's transaction when there is one.</summary>
    internal SugarEfContext NewContext()
    {
        var ctx = new SugarEfContext(_options.Value);
        if (Transaction != null) ctx.Database.UseTransaction(Transaction);
        return ctx;
    }

    /// <summary>Runs work on one context inside a transaction (this client's, or a new one committed at the end).</summary>
    internal async Task<TResult> InTransaction<TResult>(Func<SugarEfContext, Task<TResult>> work)
    {
        await using var ctx = NewContext();
        if (Transaction != null) return await work(ctx);
        await using var tx = await ctx.Database.BeginTransactionAsync();
        var result = await work(ctx);
        await tx.CommitAsync();
        return result;
    }

    internal SqlSugarClient BeginTran()
    {
        var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        return new SqlSugarClient(CurrentConnectionConfig, connection, connection.BeginTransaction());
    }
}
