/*
 * Validates admin login and two-factor verification requests, requiring credentials or a
 * verification code besides the inherited envelope fields.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public class LoginRequestValidator : BaseValidator<LoginRequestModel>
    {
        public LoginRequestValidator() {
            RuleFor(x => x.Username).NotEmpty();
            RuleFor(x=>x.Password).NotEmpty();
        }
    }
    public class Auth2FAVerifyRequestValidator:BaseValidator<Auth2FAVerifyRequestModel>
    {
        public Auth2FAVerifyRequestValidator()
        {
            RuleFor(x => x.verify_code).NotEmpty();
        }
    }
}
