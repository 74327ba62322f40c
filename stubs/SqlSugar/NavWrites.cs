// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: InsertNav and UpdateNav, which
// write a root entity and the navigations named by Include/ThenInclude, in one transaction.
using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace SqlSugar;

/// <summary>
/// Only Include is offered here; SqlSugar's InsertNav also takes ThenInclude for deeper
/// navigations.
/// </summary>
public class InsertNavProvider<T> where T : class, new()
{
    private readonly SqlSugarClient _db;
    private readonly T _root;
    private readonly List<string> _navs = [];

    internal InsertNavProvider(SqlSugarClient db, T root) => (_db, _root) = (db, root);

    public InsertNavProvider<T> Include<TChild>(Expression<Func<T, TChild>> nav) where TChild : class, new()
    {
        _navs.Add(NavWriter.Name(nav));
        return this;
    }

    public async Task<T> ExecuteReturnEntityAsync()
    {
        await ExecuteCommandAsync();
        return _root;
    }

    public Task<bool> ExecuteCommandAsync() => _db.InTransaction(async ctx =>
    {
        await Rows.Insert(ctx, [_root]);
        foreach (var nav in _navs) await NavWriter.Save(ctx, [_root], nav, null, insert: true);
        return true;
    });
}

public class UpdateNavProvider<T> where T : class, new()
{
    private readonly SqlSugarClient _db;
    private readonly T _root;
    private readonly List<(string[] Path, UpdateNavOptions? Options)> _steps;

    internal UpdateNavProvider(SqlSugarClient db, T root, List<(string[], UpdateNavOptions?)> steps) => (_db, _root, _steps) = (db, root, steps);

    public UpdateNavProvider<T, TChild> Include<TChild>(Expression<Func<T, List<TChild>>> nav, UpdateNavOptions? options = null) where TChild : class, new()
        => Add<TChild>([NavWriter.Name(nav)], options);

    public UpdateNavProvider<T, TChild> Include<TChild>(Expression<Func<T, TChild>> nav, UpdateNavOptions? options = null) where TChild : class, new()
        => Add<TChild>([NavWriter.Name(nav)], options);

    private protected UpdateNavProvider<T, TChild> Add<TChild>(string[] path, UpdateNavOptions? options) where TChild : class, new()
    {
        _steps.Add((path, options));
        return new UpdateNavProvider<T, TChild>(_db, _root, _steps, path);
    }

    /// <summary>Updates the root, then each included navigation in order; false when the root row is not there.</summary>
    public Task<bool> ExecuteCommandAsync() => _db.InTransaction(async ctx =>
    {
        if (await Rows.Update(ctx, _root) == 0) return false;
        foreach (var (path, options) in _steps)
        {
            IEnumerable<object> parents = [_root];
            foreach (var name in path[..^1]) parents = parents.SelectMany(p => NavWriter.Children(p, name)).ToList();
            await NavWriter.Save(ctx, parents, path[^1], options, insert: false);
        }
        return true;
    });
}

/// <summary>After Include(x => x.Children): ThenInclude names a navigation of the children.</summary>
public class UpdateNavProvider<T, TChild> : UpdateNavProvider<T> where T : class, new() where TChild : class, new()
{
    private readonly string[] _path;

    internal UpdateNavProvider(SqlSugarClient db, T root, List<(string[], UpdateNavOptions?)> steps, string[] path) : base(db, root, steps) => _path = path;

    /// <summary>
    /// ThenInclude here takes only list navigations of the children; SqlSugar's also takes single
    /// ones.
    /// </summary>
    public UpdateNavProvider<T, TNext> ThenInclude<TNext>(Expression<Func<TChild, List<TNext>>> nav, UpdateNavOptions? options = null) where TNext : class, new()
        => Add<TNext>([.. _path, NavWriter.Name(nav)], options);
}

internal static class NavWriter
{
    internal static string Name(LambdaExpression nav) => ((MemberExpression)ExpressionTools.StripConvert(ExpressionTools.StripToList(nav).Body)).Member.Name;

    internal static List<object> Children(object parent, string name) => parent.GetType().GetProperty(name)!.GetValue(parent) switch
    {
        null => [],
        IEnumerable items => items.Cast<object>().ToList(),
        var one => [one]
    };

    private static string Column(IEntityType et, string property) => et.FindProperty(property)!.GetColumnName();

    /// <summary>Writes navigation <paramref name="name"/> of each parent; a null navigation is left alone.</summary>
    internal static async Task Save(DbContext ctx, IEnumerable<object> parents, string name, UpdateNavOptions? options, bool insert)
    {
        var ignoreNull = options?.IgnoreNullColumns == true;
        foreach (var parent in parents)
        {
            var prop = parent.GetType().GetProperty(name)!;
            var nav = SugarModel.Nav(prop) ?? throw new InvalidOperationException($"{name} has no [Navigate].");
            if (prop.GetValue(parent) == null) continue;
            var children = Children(parent, name);
            var childType = ctx.Entity(SugarModel.ElementType(prop.PropertyType));

            if (nav.MappingType != null)
            {
                // Children that exist are linked as they are; the mapping rows are replaced.
                foreach (var child in children)
                    if (Rows.FillKey(ctx, child) || await ctx.FindAsync(child.GetType(), Rows.Key(ctx, child)) == null)
                        await Rows.Insert(ctx, [child]);
                ctx.ChangeTracker.Clear();
                var parentKey = Rows.Key(ctx, parent);
                var map = ctx.Entity(nav.MappingType);
                if (!insert)
                    await ctx.Database.ExecuteSqlRawAsync($"DELETE FROM `{map.GetTableName()}` WHERE `{Column(map, nav.MappingAId!)}` = {{0}}", parentKey!);
                await Rows.Insert(ctx, children.Select(child =>
                {
                    var link = Activator.CreateInstance(nav.MappingType)!;
                    nav.MappingType.GetProperty(nav.MappingAId!)!.SetValue(link, parentKey);
                    nav.MappingType.GetProperty(nav.MappingBId!)!.SetValue(link, Rows.Key(ctx, child));
                    return link;
                }).ToList());
            }
            else if (nav.NavigatType == NavigateType.OneToMany || nav.Name2 != null)
            {
                // The children hold the fk: OneToMany(fk) or OneToOne(parentKey, fk).
                var fk = nav.Name2 ?? nav.Name;
                var parentKey = nav.Name2 != null ? parent.GetType().GetProperty(nav.Name)!.GetValue(parent) : Rows.Key(ctx, parent);
                foreach (var child in children)
                {
                    child.GetType().GetProperty(fk)!.SetValue(child, parentKey);
                    await Rows.Upsert(ctx, child, ignoreNull);
                }
                if (!insert && nav.NavigatType == NavigateType.OneToMany && options?.OneToManyInsertOrUpdate != true)
                {
                    var keep = children.Select(c => Rows.Key(ctx, c)!).ToList();
                    var keyColumn = childType.FindPrimaryKey()!.Properties[0].GetColumnName();
                    var sql = $"DELETE FROM `{childType.GetTableName()}` WHERE `{Column(childType, fk)}` = {{0}}" + (keep.Count == 0 ? ""
                        : $" AND `{keyColumn}` NOT IN ({string.Join(", ", keep.Select((_, i) => $"{{{i + 1}}}"))})");
                    await ctx.Database.ExecuteSqlRawAsync(sql, keep.Prepend(parentKey!).ToArray());
                }
            }
            else
            {
                // The parent holds the fk: write the child, point the parent at it.
                await Rows.Upsert(ctx, children[0], ignoreNull);
                parent.GetType().GetProperty(nav.Name)!.SetValue(parent, Rows.Key(ctx, children[0]));
                await Rows.Update(ctx, parent, ignoreNull);
            }
        }
    }
}
