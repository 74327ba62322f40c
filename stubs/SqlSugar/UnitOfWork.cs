// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: units of work.
namespace SqlSugar;

public interface ISugarUnitOfWork<T> where T : SugarUnitOfWork, new()
{
    ISqlSugarClient Db { get; }
    T CreateContext(bool isTran = true);
}

/// <summary>Register as a singleton: <c>new SugarUnitOfWork&lt;MyContext&gt;(client)</c>.</summary>
public class SugarUnitOfWork<T>(ISqlSugarClient db) : ISugarUnitOfWork<T> where T : SugarUnitOfWork, new()
{
    public ISqlSugarClient Db { get; } = db;

    public T CreateContext(bool isTran = true)
    {
        var context = new T();
        context.Begin(Db, isTran);
        return context;
    }
}

/// <summary>A context from CreateContext: with isTran its writes share one transaction until Commit; Dispose without Commit rolls back.</summary>
public class SugarUnitOfWork : IDisposable
{
    private SqlSugarClient? _tran;
    private bool _done;

    public ISqlSugarClient Db { get; private set; } = null!;

    internal void Begin(ISqlSugarClient db, bool isTran)
    {
        if (isTran && db is SqlSugarClient client) _tran = client.BeginTran();
        Db = (ISqlSugarClient?)_tran ?? db;
    }

    public SugarSet<TEntity> Set<TEntity>() where TEntity : class, new() => new(Db);

    public bool Commit()
    {
        if (_tran != null && !_done) _tran.Transaction!.Commit();
        _done = true;
        return true;
    }

    public void Dispose()
    {
        if (_tran != null)
        {
            if (!_done) _tran.Transaction!.Rollback();
            _tran.Transaction!.Dispose();
            _tran.TranConnection!.Dispose();
            _tran = null;
        }
        _done = true;
        GC.SuppressFinalize(this);
    }
}

/// <summary>The repository of one entity type inside a unit of work.</summary>
public class SugarSet<T>(ISqlSugarClient db) where T : class, new()
{
    public IInsertable<T> AsInsertable(List<T> insertObjs) => db.Insertable(insertObjs);
    public async Task<bool> InsertAsync(T insertObj) => await db.Insertable(insertObj).ExecuteCommandAsync() > 0;
}
