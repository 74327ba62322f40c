/*
 * Validates an add-admin request: the email must be a valid address, and the password, username
 * and group id must each be non-empty.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators;

/// <summary>
/// 
/// </summary>
public sealed class AddAdminValidator : BaseValidator<AddAdminRequestModel>
{
    /// <summary>
    /// 
    /// </summary>
    public AddAdminValidator() : base()
    {
        RuleFor(x => x.Email).EmailAddress();
        RuleFor(x => x.Password).NotEmpty();
        RuleFor(x => x.Username).NotEmpty();
        RuleFor(x => x.GroupId).NotEmpty();
    }
}
