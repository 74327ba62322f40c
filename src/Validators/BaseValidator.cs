/*
 * Defines the rule chain every request validator here builds on. The base constructor runs first,
 * so envelope field rules are registered ahead of any rules a derived constructor adds; list
 * validators layer paging rules on top.
 */
using FluentValidation;

namespace E_KYC.API.Validators
{
    public class BaseValidator<T>: AbstractValidator<T>where T : DAL.Models.BaseRequestModel
    {
        public BaseValidator() {
            RuleFor(x => x.Cmd).NotEmpty();
            RuleFor(x => x.SeqNo).NotEmpty();
            RuleFor(x => x.Signature).NotEmpty();
            RuleFor(x => x.TimeSpan).NotEmpty();
        }
    }
    public class BaseRequestValidator : BaseValidator<DAL.Models.BaseRequestModel>
    {
        public BaseRequestValidator() { }
    }

    public class ListBaseValidator<T>: BaseValidator<T> where T: DAL.Models.ListRequestModel
    {
        public ListBaseValidator()
        {
            // NotEmpty rejects 0 and GreaterThan(0) rejects negatives, so Page = 0 fails both
            // rules while Page = -1 fails only the second.
            RuleFor(x => x.Page).NotEmpty().GreaterThan(0);
            RuleFor(x => x.PageSize).NotEmpty().GreaterThan(0);
        }
    }
    public class ListValidator : ListBaseValidator<DAL.Models.ListRequestModel>
    {
        public ListValidator() { }
    }
}
