/*
 * Validates token requests, requiring Id and SessionToken alongside the envelope fields checked by
 * BaseValidator.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public class TokenValidator : BaseValidator<TokenRequestModel>
    {
        public TokenValidator() {
            RuleFor(x => x.Id).NotEmpty();
            RuleFor(x => x.SessionToken).NotEmpty();
        }
    }
}
