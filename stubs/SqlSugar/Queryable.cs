// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: queries. Like SqlSugar's
// builder the calls add clauses to this query (includes, where, order, take) whatever their order.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using static SqlSugar.ExpressionTools;

namespace SqlSugar;

public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Includes<TReturn1>(Expression<Func<T, TReturn1>> include1);
    ISugarQueryable<T> Includes<TReturn1, TReturn2>(Expression<Func<T, List<TReturn1>>> include1, Expression<Func<TReturn1, TReturn2>> include2);
    ISugarQueryable<T> Includes<TReturn1, TReturn2>(Expression<Func<T, TReturn1>> include1, Expression<Func<TReturn1, TReturn2>> include2);
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression);
    ISugarQueryable<T> Take(int num);
    ISugarQueryable<T> In<TKey>(List<TKey> pkValues);
    ISugarQueryable<T> SplitTable();
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression);
    T First(Expression<Func<T, bool>>? expression = null);
    Task<T> FirstAsync(Expression<Func<T, bool>>? expression = null);
    Task<bool> AnyAsync(Expression<Func<T, bool>> expression);
    Task<int> CountAsync();
    Task<List<T>> ToListAsync(CancellationToken token = default);
    Task<List<TResult>> ToListAsync<TResult>(Expression<Func<T, TResult>> expression);
    Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber, CancellationToken token = default);
    Task<List<TResult>> ToPageListAsync<TResult>(int pageIndex, int pageSize, RefAsync<int> totalNumber, Expression<Func<T, TResult>> expression);
}

/// <summary>A query over entity TSrc giving T: T is TSrc until Select, which projects in memory after the query.</summary>
internal sealed class SugarQueryable<TSrc, T> : ISugarQueryable<T> where TSrc : class
{
    private static readonly MethodInfo IncludeMethod = typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Single(m => m.Name == "Include" && m.GetGenericArguments().Length == 2);
    private static readonly MethodInfo[] ThenIncludes = typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Where(m => m.Name == "ThenInclude").OrderBy(m => m.GetParameters()[0].ParameterType.GetGenericArguments()[1].IsGenericParameter).ToArray();

    private readonly SqlSugarClient _db;
    private readonly Func<TSrc, T>? _map;
    private readonly List<Func<IQueryable<TSrc>, IQueryable<TSrc>>> _includes;
    private readonly List<Expression<Func<TSrc, bool>>> _wheres;
    private readonly List<(LambdaExpression Key, bool Desc)> _orders;
    private int? _take;

    internal SugarQueryable(SqlSugarClient db) : this(db, null, [], [], [], null) { }

    private SugarQueryable(SqlSugarClient db, Func<TSrc, T>? map, List<Func<IQueryable<TSrc>, IQueryable<TSrc>>> includes,
        List<Expression<Func<TSrc, bool>>> wheres, List<(LambdaExpression, bool)> orders, int? take)
        => (_db, _map, _includes, _wheres, _orders, _take) = (db, map, includes, wheres, orders, take);

    private Expression<Func<TSrc, TX>> Src<TX>(Expression<Func<T, TX>> e) => _map == null
        ? (Expression<Func<TSrc, TX>>)(object)Fix(e)
        : throw new NotSupportedException("Only ToList/First/Count/paging may follow Select.");

    private ISugarQueryable<T> With(Action add) { add(); return this; }

    public ISugarQueryable<T> Includes<TReturn1>(Expression<Func<T, TReturn1>> include1) => AddInclude(Src(include1), null);
    public ISugarQueryable<T> Includes<TReturn1, TReturn2>(Expression<Func<T, List<TReturn1>>> include1, Expression<Func<TReturn1, TReturn2>> include2)
        => AddInclude(Src(include1), include2);
    public ISugarQueryable<T> Includes<TReturn1, TReturn2>(Expression<Func<T, TReturn1>> include1, Expression<Func<TReturn1, TReturn2>> include2)
        => AddInclude(Src(include1), include2);

    private ISugarQueryable<T> AddInclude(LambdaExpression nav, LambdaExpression? then) => With(() => _includes.Add(q =>
    {
        nav = StripToList(nav);
        var included = IncludeMethod.MakeGenericMethod(typeof(TSrc), nav.ReturnType).Invoke(null, [q, nav])!;
        if (then == null) return (IQueryable<TSrc>)included;
        then = StripToList(then);
        var element = Element(nav.ReturnType);
        var thenInclude = element != null
            ? ThenIncludes[0].MakeGenericMethod(typeof(TSrc), element, then.ReturnType)
            : ThenIncludes[1].MakeGenericMethod(typeof(TSrc), nav.ReturnType, then.ReturnType);
        return (IQueryable<TSrc>)thenInclude.Invoke(null, [included, then])!;
    }));

    private static Type? Element(Type t) => (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? t
        : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)))?.GetGenericArguments()[0];

    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression) => With(() => _wheres.Add(Src(expression)));
    public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;
    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
        => With(() => _orders.Add((Src(expression), type == OrderByType.Desc)));
    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression) => OrderBy(expression, OrderByType.Desc);
    public ISugarQueryable<T> Take(int num) => With(() => _take = num);
    /// <summary>
    /// This does nothing here, so the query reads only the entity's one mapped table, unlike
    /// SqlSugar, where SplitTable() makes the query run over the entity's split tables.
    /// </summary>
    public ISugarQueryable<T> SplitTable() => this;

    public ISugarQueryable<T> In<TKey>(List<TKey> pkValues)
    {
        var x = Expression.Parameter(typeof(TSrc), "x");
        var key = typeof(TSrc).GetProperties().FirstOrDefault(p => p.GetCustomAttribute<SugarColumnAttribute>()?.IsPrimaryKey == true)
                  ?? typeof(TSrc).GetProperty("Id")!;
        var body = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [typeof(TKey)], Expression.Constant(pkValues), Expression.Property(x, key));
        return With(() => _wheres.Add(Expression.Lambda<Func<TSrc, bool>>(body, x)));
    }

    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression)
    {
        var includes = _includes.ToList();
        if (_map == null)
            foreach (var path in NavigationPaths(expression))
                includes.Add(q => q.Include(path));
        var select = expression.Compile();
        Func<TSrc, TResult> map = _map == null ? r => select((T)(object)r) : r => select(_map(r));
        return new SugarQueryable<TSrc, TResult>(_db, map, includes, _wheres.ToList(), _orders.ToList(), _take);
    }

    private IQueryable<TSrc> Build(SugarEfContext ctx, Expression<Func<T, bool>>? extra = null, bool take = true)
    {
        IQueryable<TSrc> q = ctx.Set<TSrc>();
        foreach (var include in _includes) q = include(q);
        foreach (var where in _wheres) q = q.Where(where);
        if (extra != null) q = q.Where(Src(extra));
        for (var i = 0; i < _orders.Count; i++)
        {
            var body = StripConvert(_orders[i].Key.Body);
            var name = (i == 0 ? "OrderBy" : "ThenBy") + (_orders[i].Desc ? "Descending" : "");
            q = q.Provider.CreateQuery<TSrc>(Expression.Call(typeof(Queryable), name, [typeof(TSrc), body.Type], q.Expression,
                Expression.Quote(Expression.Lambda(body, _orders[i].Key.Parameters))));
        }
        return take && _take is { } n ? q.Take(n) : q;
    }

    private List<T> Map(List<TSrc> rows) => _map == null ? (List<T>)(object)rows : rows.ConvertAll(r => _map(r));
    private T MapOne(TSrc? row) => row == null ? default! : _map == null ? (T)(object)row : _map(row);

    public T First(Expression<Func<T, bool>>? expression = null)
    {
        using var ctx = _db.NewContext();
        return MapOne(Build(ctx, expression).FirstOrDefault());
    }

    public async Task<T> FirstAsync(Expression<Func<T, bool>>? expression = null)
    {
        await using var ctx = _db.NewContext();
        return MapOne(await Build(ctx, expression).FirstOrDefaultAsync());
    }

    public async Task<bool> AnyAsync(Expression<Func<T, bool>> expression)
    {
        await using var ctx = _db.NewContext();
        return await Build(ctx, expression).AnyAsync();
    }

    public async Task<int> CountAsync()
    {
        await using var ctx = _db.NewContext();
        return await Build(ctx).CountAsync();
    }

    public async Task<List<T>> ToListAsync(CancellationToken token = default)
    {
        await using var ctx = _db.NewContext();
        return Map(await Build(ctx).ToListAsync(token));
    }

    public Task<List<TResult>> ToListAsync<TResult>(Expression<Func<T, TResult>> expression) => Select(expression).ToListAsync();

    public async Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber, CancellationToken token = default)
    {
        await using var ctx = _db.NewContext();
        totalNumber.Value = await Build(ctx, take: false).CountAsync(token);
        var page = Build(ctx, take: false).Skip((Math.Max(pageIndex, 1) - 1) * pageSize).Take(pageSize);
        return Map(await page.ToListAsync(token));
    }

    public Task<List<TResult>> ToPageListAsync<TResult>(int pageIndex, int pageSize, RefAsync<int> totalNumber, Expression<Func<T, TResult>> expression)
        => Select(expression).ToPageListAsync(pageIndex, pageSize, totalNumber);
}
