/*
 * Validates link generation, report submission and link status update requests, each adding field
 * rules to the envelope checks inherited from BaseValidator.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public sealed class LinkGenerateValidator : BaseValidator<LinkGenerateRequestModel>
    {
        public LinkGenerateValidator()
        {
            RuleFor(x => x.Email).NotEmpty().EmailAddress();
        }
    }
    public sealed class SubmitReportValidator : BaseValidator<SubmitReportRequestModel>
    {
        public SubmitReportValidator()
        {
            RuleFor(x => x.ClientId).NotEmpty();
            // Rejects a null list as well as an empty one, so a submission must carry at least one
            // file.
            RuleFor(x => x.Files).Must(x => x != null && x.Count > 0)
                .WithMessage("At Least one fils is needed");
            // IsInEnum fails for any number that is not a defined Status member.
            RuleFor(x => x.Status).IsInEnum();
        }
    }
    public sealed class LinkGeneratorUpdateValidator: BaseValidator<LinkGeneratorUpdateRequestModel>
    {
        public LinkGeneratorUpdateValidator()
        {
            RuleFor(x => x.LinkId).NotEmpty().NotEqual(Guid.Empty);
            RuleFor(x => x.Status).IsInEnum();
        }
    }
}
