using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;

using System.Threading.Tasks;

namespace E_KYC.API.Services;
public interface IInitialService
{
    /// <summary>
    /// Runs database migration, before InitSuperAdmin.
    /// </summary>
    void BeginMigration();
    /// <summary>
    /// Add Super Admin when it's first deployment
    /// </summary>
    Task InitSuperAdmin();
    /// <summary>
    /// Back up DB
    /// </summary>
    (bool, string) BackUpDB();
}
