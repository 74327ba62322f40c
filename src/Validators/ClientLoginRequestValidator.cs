/*
 * Validates client login requests: an email in valid address format and a password, plus the
 * inherited envelope fields.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public class ClientLoginRequestValidator : BaseValidator<ClientLoginRequestModel>
    {
        public ClientLoginRequestValidator() {
            RuleFor(x => x.Email).NotEmpty().EmailAddress();
            RuleFor(x=>x.Password).NotEmpty();
        }
    }
}
