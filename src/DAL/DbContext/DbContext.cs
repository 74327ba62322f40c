using SqlSugar;

namespace E_KYC.DAL.DbContext;

/// <summary>
/// The unit of work that the services open through ISugarUnitOfWork.
/// </summary>
public class DbContext : SugarUnitOfWork
{
}
