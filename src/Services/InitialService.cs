/*
 * Sets up the database schema and seed data and writes database backups. BeginMigration scans the
 * public types in the assembly that holds BaseEntity and creates or updates a table for each
 * matching entity class. It then sets up TblActionLog separately as a split table. InitSuperAdmin
 * makes sure a master admin group exists with one access right per AdminPermission value, adds
 * rights for any values the group lacks, and creates a super admin account in that group if none
 * exists. BackUpDB writes a timestamped .sql dump under a backup folder in the content root and
 * returns its path.
 */
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Settings;

using Engine;

using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;

using SqlSugar;

namespace E_KYC.API.Services
{
    public class InitialService : IInitialService
    {
        private readonly BaseSetting _baseSetting;
        private readonly ISugarUnitOfWork<DbContext> _context;
        private readonly IWebHostEnvironment _webHostEnvironment;

        /// <summary>
        /// Entity names skipped by the generic pass in BeginMigration; TblActionLog is set up
        /// afterwards through SplitTables, so listing it here keeps it from also being set up as an
        /// ordinary table.
        /// </summary>
        private readonly string[] _tableWithNoMigration =
        [
            "TblActionLog"
        ];

        public InitialService(ISugarUnitOfWork<DbContext> context, IOptions<BaseSetting> option, IWebHostEnvironment webHostEnvironment)
        {
            _baseSetting = option.Value;
            _context = context;
            _webHostEnvironment = webHostEnvironment;
        }

        public void BeginMigration()
        {
            // IsEntityTables keeps only public, non-abstract classes that derive from BaseEntity,
            // have names starting with "Tbl" and are not in the exclusion list.
            var tableList = typeof(BaseEntity).Assembly.GetExportedTypes().Where(IsEntityTables);
            var tableInitializer = _context.Db.CodeFirst;
            foreach (var t in tableList)
            {
                tableInitializer.InitTables(t);
            }

            // The split-table path sets up TblActionLog on its own, because the filter above
            // leaves it out.
            tableInitializer.SplitTables()
                .InitTables<TblActionLog>();
        }

        public async Task InitSuperAdmin()
        {
            // Int values of every AdminPermission member, compared below against the master
            // group's stored rights; the null check below covers a failed cast.
            var currentEnum = Enum.GetValues(typeof(AdminPermission)) as int[];
            // The group's access rights are loaded with it, so the count and membership checks
            // below can see the existing rights.
            var groupEntity = await _context.Db.Queryable<TblAdminGroup>().Includes(x => x.TblAccessRights).FirstAsync(x => x.IsMasterGroup);
            if (groupEntity == null)
            {
                // A new master group gets one access right per permission and is saved together
                // with its rights through InsertNav, so the top-up step below finds nothing to
                // add.
                groupEntity = new TblAdminGroup()
                {
                    IsMasterGroup = true,
                    GroupName = "Master Group",
                    TblAccessRights = []
                };
                foreach (AdminPermission val in Enum.GetValues(typeof(AdminPermission)))
                {
                    groupEntity.TblAccessRights.Add(new TblAccessRight
                    {
                        Permission = val
                    });
                }

                groupEntity = await _context.Db.InsertNav(groupEntity).Include(x => x.TblAccessRights).ExecuteReturnEntityAsync();
            }

            // One transaction covers the added rights, their group mappings and the super admin
            // insert; all are committed together at the end.
            using var context = _context.CreateContext(isTran: true);
            // The count comparison is a quick pre-check: for example, 10 enum values against 8
            // stored rights enters the block, and the Where below then picks the values that no
            // stored Permission matches.
            if (currentEnum != null && currentEnum.Length > groupEntity.TblAccessRights.Count())
            {
                var absentAccessRight = currentEnum.Where(
                    x => !groupEntity.TblAccessRights.Any(y => (int)y.Permission == x)).ToList();
                if (absentAccessRight != null && absentAccessRight.Count > 0)
                {
                    var addList = absentAccessRight.Select(x => new TblAccessRight
                    {
                        Permission = (AdminPermission)x
                    }).ToList(); ;
                    // The Guid keys of the newly inserted rights become TblAdminAccessRightMap
                    // rows that link each new right to the master group.
                    var returnAccessRights = await context.Set<TblAccessRight>().AsInsertable(addList).ExecuteReturnPkListAsync<Guid>();
                    var adminAccessRightMaps = returnAccessRights.Select(x => new TblAdminAccessRightMap
                    {
                        AccessRightId = x,
                        GroupId = groupEntity.Id
                    }).ToList();
                    await context.Set<TblAdminAccessRightMap>().AsInsertable(adminAccessRightMaps).ExecuteCommandAsync();
                }
            }
            var superAdmin = await _context.Db.Queryable<TblAdmin>().FirstAsync(x => x.IsSuperAdmin);
            if (superAdmin == null)
            {
                // The seeded account belongs to the master group; its password is stored as the
                // EncryptBase64 result under the configured EncryptionKey and EncryptionIV.
                var entity = new TblAdmin
                {
                    Email = "sadmin@portal.example",
                    Username = "sadmin",
                    Password = "<SUPER_ADMIN_PASSWORD>".EncryptBase64(_baseSetting.EncryptionKey, _baseSetting.EncryptionIV),
                    Name = "SuperAdmin",
                    IsSuperAdmin = true,
                    GroupId = groupEntity.Id,
                    Status = true
                };
                await context.Set<TblAdmin>().InsertAsync(entity);
            }
            context.Commit();
        }

        public (bool,string) BackUpDB()
        {
            try
            {
                // The file name ends in a yyyyMMddHHmm local timestamp, so two backups in the same
                // minute resolve to the same path.
                var pathToSave = Path.Combine(_webHostEnvironment.ContentRootPath, "backup", $"EKYCDB_{DateTime.Now.ToString("yyyyMMddHHmm")}" + ".sql");
                var success = _context.Db.DbMaintenance.BackupDataBase(_context.Db.Ado.Connection.Database, pathToSave);
                return (success, pathToSave);
            } catch (Exception)
            {
                // Any exception, whether from building the path or from the backup itself, returns
                // (false, "") instead of propagating.
                return(false,"");
            }
           
        }

        private bool IsEntityTables(Type t)
            => t.IsSubclassOf(typeof(BaseEntity))
                && t.IsClass
                && t.Name.StartsWith("Tbl")
                && !t.IsAbstract
                && !_tableWithNoMigration.Contains(t.Name);
    }
}
