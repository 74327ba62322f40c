/*
 * Validates an admin update whose rules depend on two flags: name and email are checked unless
 * StatusOnly is set, password only when ChangePass is set, and Status always.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators;

/// <summary>
/// 
/// </summary>
public sealed class UpdateAdminValidator : BaseValidator<UpdateAdminRequestModel>
{
    /// <summary>
    /// 
    /// </summary>
    public UpdateAdminValidator() : base()
    {
        When(x=>!x.StatusOnly, () =>
        {
            RuleFor(x=>x.Name).NotEmpty();
            RuleFor(x => x.Email).EmailAddress();
        });
        When(x => x.ChangePass, () =>
        {
            RuleFor(x => x.Password).NotEmpty();
        });
        RuleFor(x => x.Status).NotEmpty();
    }
}
