/*
 * Validates client create, update, type change and registration requests, each stacking its own
 * rules on the envelope checks from BaseValidator.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public sealed class AddClientValidator : BaseValidator<AddClientRequestModel>
    {
        public AddClientValidator()
        {
            RuleFor(x => x.FullName).NotEmpty();
            RuleFor(x => x.NRIC).NotEmpty();
            // IsInEnum accepts only defined members, so an out-of-range numeric Nationality or
            // Gender fails.
            RuleFor(x => x.Nationality).IsInEnum();
            RuleFor(x => x.Gender).IsInEnum();
            RuleFor(x => x.FullName).NotEmpty();
            RuleFor(x => x.PlaceOfIssue).NotEmpty();
            // NotEmpty fails on null or, for a value type, on its default value, so an unset date
            // fails.
            RuleFor(x => x.DateOfIssue).NotEmpty();
            RuleFor(x => x.DateOfExpiry).NotEmpty();
        }
    }
    public sealed class UpdateClientValidator : BaseValidator<UpdateClientRequestModel>
    {
        public UpdateClientValidator()
        {
            // Only ClientId is required; the other update fields are not checked here.
            RuleFor(x => x.ClientId).NotEmpty();
        }
    }
    public sealed class ClientTypeUpdateValidator : BaseValidator<ClientTypeUpdateRequestModel>
    {
        public ClientTypeUpdateValidator()
        {
            RuleFor(x => x.ClientId).NotEmpty();
            // ClientType must be a defined member of its enum.
            RuleFor(x => x.ClientType).IsInEnum();
        }
    }
    public sealed class ClientRegisterValidator: BaseValidator<ClientRegisterRequestModel>
    {
        public ClientRegisterValidator()
        {
            RuleFor(x => x.Password).NotEmpty();
            RuleFor(x => x.FullName).NotEmpty();
            RuleFor(x => x.Email).NotEmpty().EmailAddress();
        }
    }
}
