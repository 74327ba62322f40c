/*
 * Validates admin group create and update requests on top of the envelope checks inherited from
 * BaseValidator; updates also require Status to be present.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public sealed class AddAdminGroupValidator : BaseValidator<AddAdminGroupRequestModel>
    {
        public AddAdminGroupValidator()
        {
            RuleFor(x => x.GroupName).NotEmpty();
        }
    }
    public sealed class UpdateAdminGroupValidator : BaseValidator<UpdateAdminGroupRequestModel>
    {
        public UpdateAdminGroupValidator()
        {
            RuleFor(x => x.GroupName).NotEmpty();
            // NotEmpty fails on null, on an empty string, or on a value type's default value.
            RuleFor(x => x.Status).NotEmpty();
        }
    }
}
