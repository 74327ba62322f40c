// Stand-in for the SqlSugar ORM (SqlSugarCore is not served), built on EF Core: CodeFirst (database and table
// creation from the EF Core model), DbMaintenance (SQL dump through MySqlBackup.NET) and Ado (the connection).
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using MySqlConnector;

namespace SqlSugar;

public class CodeFirstProvider
{
    private readonly SqlSugarClient _db;
    private bool _databaseReady;

    internal CodeFirstProvider(SqlSugarClient db) => _db = db;

    public SplitCodeFirstProvider SplitTables() => new(this);

    /// <summary>Creates the database when missing and the entity's table when missing (columns and primary key only);
    /// an existing table is left as it is.</summary>
    public void InitTables(Type entityType)
    {
        var settings = new MySqlConnectionStringBuilder(_db.ConnectionString);
        if (!_databaseReady)
        {
            var server = new MySqlConnectionStringBuilder(settings.ConnectionString) { Database = "" };
            Execute(server.ConnectionString, $"CREATE DATABASE IF NOT EXISTS `{settings.Database}` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci");
            _databaseReady = true;
        }

        using var ctx = _db.NewContext();
        var table = ctx.Model.FindEntityType(entityType)?.GetTableName();
        if (table == null) return;
        using (var connection = new MySqlConnection(settings.ConnectionString))
        {
            connection.Open();
            using var exists = new MySqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @t", connection);
            exists.Parameters.AddWithValue("@t", table);
            if (Convert.ToInt64(exists.ExecuteScalar()) > 0) return;
        }

        var model = ctx.GetService<IDesignTimeModel>().Model;
        var create = ctx.GetService<IMigrationsModelDiffer>().GetDifferences(null, model.GetRelationalModel())
            .OfType<CreateTableOperation>().Where(o => o.Name == table).ToList();
        foreach (var op in create)
        {
            op.ForeignKeys.Clear();
            op.UniqueConstraints.Clear();
        }
        foreach (var command in ctx.GetService<IMigrationsSqlGenerator>().Generate(create, model))
            Execute(settings.ConnectionString, command.CommandText);
    }

    private static void Execute(string connectionString, string sql)
    {
        using var connection = new MySqlConnection(connectionString);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }
}

public class SplitCodeFirstProvider
{
    private readonly CodeFirstProvider _codeFirst;
    internal SplitCodeFirstProvider(CodeFirstProvider codeFirst) => _codeFirst = codeFirst;

    /// <summary>The stand-in does not split: one table.</summary>
    public void InitTables<T>() => _codeFirst.InitTables(typeof(T));
}

public class DbMaintenanceProvider
{
    private readonly SqlSugarClient _db;
    internal DbMaintenanceProvider(SqlSugarClient db) => _db = db;

    /// <summary>Writes an SQL dump of the database to the file, creating its folder; true on success.</summary>
    public bool BackupDataBase(string databaseName, string fullFileName)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fullFileName))!);
            var settings = new MySqlConnectionStringBuilder(_db.ConnectionString)
            {
                Database = databaseName, ConvertZeroDateTime = true
            };
            using var connection = new MySqlConnection(settings.ConnectionString);
            using var command = connection.CreateCommand();
            using var backup = new MySqlBackup(command);
            connection.Open();
            backup.ExportToFile(fullFileName);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public class AdoProvider
{
    private readonly SqlSugarClient _db;
    private readonly Lazy<DbConnection> _connection;

    internal AdoProvider(SqlSugarClient db)
    {
        _db = db;
        _connection = new(() => new MySqlConnection(db.ConnectionString));
    }

    /// <summary>The open connection: the transaction's in a unit of work, else one kept by this client.</summary>
    public DbConnection Connection
    {
        get
        {
            if (_db.TranConnection != null) return _db.TranConnection;
            var connection = _connection.Value;
            lock (connection)
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            return connection;
        }
    }
}
