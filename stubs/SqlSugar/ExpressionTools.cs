// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: expression rewrites so that
// SqlSugar-style lambdas translate in EF Core.
using System.Linq.Expressions;

namespace SqlSugar;

internal static class ExpressionTools
{
    /// <summary>Like SqlSugar, evaluates the parts that do not read the row (DateTime.UtcNow.Date.Add(..), new Guid(..))
    /// before translation, as parameters; drops the StringComparison argument of string methods
    /// (Contains(s, OrdinalIgnoreCase) → Contains(s)): MariaDB's collation already ignores case.</summary>
    internal static Expression<TDelegate> Fix<TDelegate>(Expression<TDelegate> e) => (Expression<TDelegate>)new Fixer().Visit(e)!;

    private sealed class Fixer : ExpressionVisitor
    {
        public override Expression? Visit(Expression? node)
        {
            if (node is null or ConstantExpression or LambdaExpression or ParameterExpression or UnaryExpression { NodeType: ExpressionType.Quote } || node.Type == typeof(void)
                || typeof(IQueryable).IsAssignableFrom(node.Type) || ReadsParameter.Check(node))
                return base.Visit(node);
            var value = Expression.Lambda(node).Compile(preferInterpretation: true).DynamicInvoke();
            var box = Activator.CreateInstance(typeof(System.Runtime.CompilerServices.StrongBox<>).MakeGenericType(node.Type), value);
            return Expression.Field(Expression.Constant(box), "Value");
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            if (m.Object?.Type == typeof(string) && m.Arguments.Count > 0 && m.Arguments[^1].Type == typeof(StringComparison))
            {
                var args = m.Arguments.Take(m.Arguments.Count - 1).ToList();
                var plain = typeof(string).GetMethod(m.Method.Name, args.Select(a => a.Type).ToArray());
                if (plain != null) return Expression.Call(Visit(m.Object), plain, args.Select(a => Visit(a)!));
            }
            return base.VisitMethodCall(m);
        }
    }

    /// <summary>Whether the expression reads a parameter that it does not declare itself (the row).</summary>
    private sealed class ReadsParameter : ExpressionVisitor
    {
        private readonly HashSet<ParameterExpression> _declared = [];
        private bool _found;
        internal static bool Check(Expression e) { var v = new ReadsParameter(); v.Visit(e); return v._found; }
        public override Expression? Visit(Expression? node) => _found ? node : base.Visit(node);
        protected override Expression VisitLambda<TDelegate>(Expression<TDelegate> node) { _declared.UnionWith(node.Parameters); return base.VisitLambda(node); }
        protected override Expression VisitParameter(ParameterExpression node) { _found |= !_declared.Contains(node); return node; }
    }

    /// <summary>x => x.Items.Where(..).Take(n).ToList() becomes x => (IEnumerable&lt;Item&gt;)x.Items.Where(..).Take(n).</summary>
    internal static LambdaExpression StripToList(LambdaExpression l)
    {
        if (l.Body is MethodCallExpression { Method.Name: "ToList", Method.DeclaringType: var d } call && d == typeof(Enumerable))
        {
            var element = call.Method.GetGenericArguments()[0];
            var type = typeof(Func<,>).MakeGenericType(l.Parameters[0].Type, typeof(IEnumerable<>).MakeGenericType(element));
            return Expression.Lambda(type, call.Arguments[0], l.Parameters);
        }
        return l;
    }

    internal static Expression StripConvert(Expression e) =>
        e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u ? StripConvert(u.Operand) : e;

    /// <summary>The navigation paths ("A" or "A.B") that a selector reads, so that they can be included.</summary>
    internal static List<string> NavigationPaths(LambdaExpression selector)
    {
        var finder = new NavFinder(selector.Parameters[0]);
        finder.Visit(selector.Body);
        return finder.Paths.ToList();
    }

    private sealed class NavFinder(ParameterExpression root) : ExpressionVisitor
    {
        internal readonly HashSet<string> Paths = [];

        protected override Expression VisitMember(MemberExpression node)
        {
            var chain = new List<System.Reflection.MemberInfo>();
            Expression? e = node;
            while (e is MemberExpression m) { chain.Insert(0, m.Member); e = m.Expression; }
            if (e == root)
            {
                var navs = chain.TakeWhile(m => m is System.Reflection.PropertyInfo p && SugarModel.Nav(p) != null).Select(m => m.Name).ToList();
                if (navs.Count > 0) Paths.Add(string.Join('.', navs));
                return node;
            }
            return base.VisitMember(node);
        }
    }
}
