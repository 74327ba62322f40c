/*
 * Validates audit trail requests; adding an entry needs defined enum values for Action and
 * ActionType plus a description.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public class AddAuditTrailsValidator : BaseValidator<AddAuditTrailRequestModel>
    {
        public AddAuditTrailsValidator() {
           RuleFor(x => x.Action).IsInEnum();
            RuleFor(x =>x.ActionType).IsInEnum();
            RuleFor(x =>x.Description).NotEmpty();
        }    
    }
    public sealed class AuditTrailsValidator :BaseValidator<GetAuditTrailsRequestModel>
    {
        /// <summary>
        /// No extra rules, so only the inherited envelope fields are checked.
        /// </summary>
        public AuditTrailsValidator() { }
    }
}
