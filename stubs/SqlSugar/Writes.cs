// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: inserts, updates and deletes.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

public interface IInsertable<T>
{
    IInsertable<T> SplitTable();
    Task<int> ExecuteCommandAsync();
    Task<T> ExecuteReturnEntityAsync();
    Task<bool> ExecuteCommandIdentityIntoEntityAsync();
    Task<List<TKey>> ExecuteReturnPkListAsync<TKey>();
}

public interface IUpdateable<T>
{
    /// <summary>x => new T { A = .., B = .. }: only the named columns are written, on the rows that Where picks.</summary>
    IUpdateable<T> SetColumns(Expression<Func<T, T>> columns);
    IUpdateable<T> Where(Expression<Func<T, bool>> expression);
    Task<int> ExecuteCommandAsync();
    Task<bool> ExecuteCommandHasChangeAsync();
}

public interface IDeleteable<T>
{
    IDeleteable<T> Where(Expression<Func<T, bool>> expression);
    Task<bool> ExecuteCommandHasChangeAsync();
}

/// <summary>Single-row writes on a context. Rows are written as copies of their columns, so navigations are never touched.</summary>
internal static class Rows
{
    internal static object? Key(DbContext ctx, object row) => ctx.Entity(row.GetType()).KeyProperty().GetValue(row);

    /// <summary>Gives an empty Guid key a new Guid; true when it did.</summary>
    internal static bool FillKey(DbContext ctx, object row)
    {
        var key = ctx.Entity(row.GetType()).KeyProperty();
        if (key.PropertyType != typeof(Guid) || (Guid)key.GetValue(row)! != Guid.Empty) return false;
        key.SetValue(row, Guid.NewGuid());
        return true;
    }

    private static Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry Track(DbContext ctx, object row, EntityState state)
    {
        var et = ctx.Entity(row.GetType());
        var copy = Activator.CreateInstance(row.GetType())!;
        foreach (var p in et.GetProperties()) p.PropertyInfo!.SetValue(copy, p.PropertyInfo.GetValue(row));
        var entry = ctx.Entry(copy);
        entry.State = state;
        return entry;
    }

    private static async Task<int> Save(DbContext ctx)
    {
        try { return await ctx.SaveChangesAsync(); }
        catch (DbUpdateConcurrencyException) { return 0; } // an update of a row that is not there
        finally { ctx.ChangeTracker.Clear(); }
    }

    internal static Task<int> Insert(DbContext ctx, IEnumerable<object> rows)
    {
        foreach (var row in rows)
        {
            FillKey(ctx, row);
            Track(ctx, row, EntityState.Added);
        }
        return Save(ctx);
    }

    /// <summary>Updates every column of the row by its key (with ignoreNull, the non-null ones).</summary>
    internal static Task<int> Update(DbContext ctx, object row, bool ignoreNull = false)
    {
        var entry = Track(ctx, row, EntityState.Unchanged);
        foreach (var p in entry.Properties.Where(p => !p.Metadata.IsPrimaryKey() && !(ignoreNull && p.CurrentValue == null)))
            p.IsModified = true;
        return Save(ctx);
    }

    /// <summary>Inserts the row when its key is empty or not in the table, else updates it.</summary>
    internal static async Task Upsert(DbContext ctx, object row, bool ignoreNull)
    {
        if (!FillKey(ctx, row))
        {
            var found = await ctx.FindAsync(row.GetType(), Key(ctx, row));
            ctx.ChangeTracker.Clear();
            if (found != null)
            {
                await Update(ctx, row, ignoreNull);
                return;
            }
        }
        await Insert(ctx, [row]);
    }
}

internal sealed class InsertableProvider<T>(SqlSugarClient db, List<T> rows) : IInsertable<T> where T : class, new()
{
    /// <summary>
    /// This does nothing here, so every row goes into the entity's one mapped table, unlike
    /// SqlSugar, where SplitTable() sends each row to the split table its split field picks.
    /// </summary>
    public IInsertable<T> SplitTable() => this;

    public async Task<int> ExecuteCommandAsync()
    {
        await using var ctx = db.NewContext();
        return await Rows.Insert(ctx, rows);
    }

    public async Task<T> ExecuteReturnEntityAsync()
    {
        await ExecuteCommandAsync();
        return rows.FirstOrDefault()!;
    }

    /// <summary>
    /// Only an empty Guid key is filled in the caller's row here. The row that is saved is a copy,
    /// and keys are set to ValueGeneratedNever, so a database-generated id never comes back.
    /// SqlSugar, unlike this, writes the new identity into the entity.
    /// </summary>
    public async Task<bool> ExecuteCommandIdentityIntoEntityAsync() => await ExecuteCommandAsync() > 0;

    public async Task<List<TKey>> ExecuteReturnPkListAsync<TKey>()
    {
        await using var ctx = db.NewContext();
        await Rows.Insert(ctx, rows);
        return rows.Select(r => (TKey)Rows.Key(ctx, r)!).ToList();
    }
}

internal sealed class UpdateableProvider<T>(SqlSugarClient db, T? row) : IUpdateable<T> where T : class, new()
{
    private Expression<Func<T, T>>? _columns;
    private Expression<Func<T, bool>>? _where;

    public IUpdateable<T> SetColumns(Expression<Func<T, T>> columns) { _columns = columns; return this; }
    public IUpdateable<T> Where(Expression<Func<T, bool>> expression) { _where = ExpressionTools.Fix(expression); return this; }
    public async Task<bool> ExecuteCommandHasChangeAsync() => await ExecuteCommandAsync() > 0;

    public async Task<int> ExecuteCommandAsync()
    {
        await using var ctx = db.NewContext();
        if (_columns == null) return row != null ? await Rows.Update(ctx, row) : throw new InvalidOperationException("Nothing to update.");
        if (_where == null) throw new InvalidOperationException("SetColumns needs Where.");

        var init = (MemberInitExpression)ExpressionTools.StripConvert(_columns.Body);
        var setters = init.Bindings.Cast<MemberAssignment>().Select(b => (b.Member.Name, Value: Expression.Lambda<Func<T, object?>>(
            Expression.Convert(b.Expression, typeof(object)), _columns.Parameters).Compile())).ToList();
        var rows = await ctx.Set<T>().AsTracking().Where(_where).ToListAsync();
        foreach (var r in rows)
        {
            var entry = ctx.Entry(r);
            foreach (var (name, value) in setters)
            {
                entry.Property(name).CurrentValue = value(r);
                entry.Property(name).IsModified = true;
            }
        }
        await ctx.SaveChangesAsync();
        return rows.Count;
    }
}

internal sealed class DeleteableProvider<T>(SqlSugarClient db) : IDeleteable<T> where T : class, new()
{
    private readonly List<Expression<Func<T, bool>>> _wheres = [];

    public IDeleteable<T> Where(Expression<Func<T, bool>> expression) { _wheres.Add(ExpressionTools.Fix(expression)); return this; }

    public async Task<bool> ExecuteCommandHasChangeAsync()
    {
        await using var ctx = db.NewContext();
        IQueryable<T> q = ctx.Set<T>();
        foreach (var w in _wheres) q = q.Where(w);
        return await q.ExecuteDeleteAsync() > 0;
    }
}
