// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: the EF Core model, built from
// the Sugar attributes of every [SugarTable] class in the loaded assemblies.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace SqlSugar;

internal sealed class SugarEfContext(DbContextOptions options) : DbContext(options)
{
    // EF Core caches the model per context type, so this runs once per process.
    protected override void OnModelCreating(ModelBuilder modelBuilder) => SugarModel.Build(modelBuilder);
}

internal static class SugarModel
{
    private static readonly HashSet<Type> Scalars =
    [
        typeof(string), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double),
        typeof(decimal), typeof(Guid), typeof(DateTime), typeof(DateTimeOffset), typeof(DateOnly), typeof(TimeOnly),
        typeof(TimeSpan), typeof(byte[])
    ];

    internal static bool IsScalar(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsEnum || Scalars.Contains(t);
    }

    internal static Type ElementType(Type t) =>
        t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : t;

    internal static NavigateAttribute? Nav(PropertyInfo p) => p.GetCustomAttribute<NavigateAttribute>();

    private static IEnumerable<Type> EntityTypes()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);
        return assemblies.SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); }
            })
            .Where(t => t.IsClass && !t.IsAbstract && t.GetCustomAttribute<SugarTableAttribute>(false) != null)
            .Distinct();
    }

    internal static void Build(ModelBuilder mb)
    {
        var types = EntityTypes().ToList();
        foreach (var t in types)
        {
            var b = mb.Entity(t);
            b.ToTable(t.GetCustomAttribute<SugarTableAttribute>(false)!.TableName);
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (Nav(p) != null) continue;
                var col = p.GetCustomAttribute<SugarColumnAttribute>();
                // IsIgnore is not read here, so any settable scalar is mapped; SqlSugar leaves
                // columns marked IsIgnore out.
                if (p.SetMethod == null || p.GetIndexParameters().Length > 0 || !IsScalar(p.PropertyType))
                {
                    b.Ignore(p.Name);
                    continue;
                }
                var pb = b.Property(p.Name);
                if (col?.IsPrimaryKey == true)
                {
                    b.HasKey(p.Name);
                    // Keys are never database-generated here, so an IsIdentity key is not read
                    // back as SqlSugar does.
                    pb.ValueGeneratedNever();
                }
                else if (p.PropertyType == typeof(string)) pb.IsRequired(false);
                if (col?.ColumnDataType != null) pb.HasColumnType(col.ColumnDataType);
            }
        }

        foreach (var t in types)
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (Nav(p) is { } nav) Relate(mb, t, p, nav);
    }

    /// <summary>The single-valued navigation in <paramref name="owner"/> to <paramref name="target"/> whose own fk is <paramref name="fk"/>.</summary>
    private static string? ReferenceWithFk(Type owner, Type target, string fk) =>
        owner.GetProperties().FirstOrDefault(p => p.PropertyType == target && Nav(p) is { MappingType: null, Name2: null } n
                                                  && n.NavigatType != NavigateType.OneToMany && n.Name == fk)?.Name;

    private static void Relate(ModelBuilder mb, Type t, PropertyInfo p, NavigateAttribute nav)
    {
        var other = ElementType(p.PropertyType);
        var b = mb.Entity(t);
        if (nav.MappingType != null)
        {
            b.HasMany(other, p.Name).WithMany().UsingEntity(nav.MappingType,
                r => r.HasOne(other, ReferenceWithFk(nav.MappingType, other, nav.MappingBId!)).WithMany().HasForeignKey(nav.MappingBId!),
                l => l.HasOne(t, ReferenceWithFk(nav.MappingType, t, nav.MappingAId!)).WithMany().HasForeignKey(nav.MappingAId!));
        }
        else if (nav.NavigatType == NavigateType.OneToMany)
        {
            b.HasMany(other, p.Name).WithOne(ReferenceWithFk(other, t, nav.Name)).HasForeignKey(nav.Name);
        }
        else if (nav.Name2 != null)
        {
            b.HasOne(other, p.Name).WithOne(ReferenceWithFk(other, t, nav.Name2)).HasForeignKey(other, nav.Name2).HasPrincipalKey(t, nav.Name);
        }
        else
        {
            // Configured from the other side when that side names this fk (OneToMany or OneToOne(key, fk)).
            var inverse = other.GetProperties().Any(q => Nav(q) is { MappingType: null } n && ElementType(q.PropertyType) == t &&
                (n.NavigatType == NavigateType.OneToMany && n.Name == nav.Name || n.Name2 == nav.Name));
            if (!inverse) b.HasOne(other, p.Name).WithMany().HasForeignKey(nav.Name);
        }
    }

    internal static IEntityType Entity(this DbContext ctx, Type t) =>
        ctx.Model.FindEntityType(t) ?? throw new InvalidOperationException($"{t.Name} is not a [SugarTable] entity.");

    internal static PropertyInfo KeyProperty(this IEntityType et) => et.FindPrimaryKey()!.Properties[0].PropertyInfo!;
}
