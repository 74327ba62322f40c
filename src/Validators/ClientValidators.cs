/*
 * Validates client document add and remove requests and shareholder updates; each rule set extends
 * the inherited envelope checks.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public sealed class AddClientDocValidator : BaseValidator<AddClientDocRequestModel>
    {
        public AddClientDocValidator()
        {
            RuleFor(x => x.DocumentType).IsInEnum();
            // NotEmpty fails on a null File, and also on an empty string or empty collection if
            // File is one.
            RuleFor(x => x.File).NotEmpty();
        }
    }  
    public sealed class RemoveClientDocValidator: BaseValidator<RemoveClientDocRequestModel>
    {
        public RemoveClientDocValidator()
        {
            RuleFor(x => x.DocId).NotEmpty();

        }
    }
    public sealed class ShareholderUpdateValidator: BaseValidator<ShareHolderUpdateReqModel>
    {
        public ShareholderUpdateValidator()
        {
            RuleFor(x => x.ClientId).NotEmpty();
        }
    }
}
