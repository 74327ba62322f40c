/*
 * Declares token issuance and the creation of register-link sessions from an email and a URL code.
 */
using E_KYC.DAL.Models;


namespace E_KYC.API.Services;
public interface ITokenService
{
    Task<ContentResponseModel<string>> RequestToken(TokenRequestModel request);

    Task<string> CreateRegisterSession(string email, string urlCode);
}
