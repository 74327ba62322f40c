namespace E_KYC.API.Services
{
    public partial class ClientService : BaseService, IClientService
    {
    }
}
