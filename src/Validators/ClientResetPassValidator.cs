/*
 * Validates client password reset and change requests. Reset needs Email and ChangePassUrl
 * present, with no address format check on Email; change needs Param and NewPass.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public class ResetPassRequestValidator : BaseValidator<ResetPassReqModel>
    {
        public ResetPassRequestValidator()
        {
            RuleFor(x => x.Email).NotEmpty();
            RuleFor(x => x.ChangePassUrl).NotEmpty();
        }
    }
    public class ChangePassRequestValidator : BaseValidator<ChangePassReqModel>
    {
        public ChangePassRequestValidator()
        {
            RuleFor(x => x.Param).NotEmpty();
            RuleFor(x => x.NewPass).NotEmpty();
        }
    }
}
