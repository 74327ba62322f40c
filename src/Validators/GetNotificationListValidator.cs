/*
 * Applies only the inherited envelope and paging rules to notification list requests.
 */
using E_KYC.DAL.Models;
using FluentValidation;

namespace E_KYC.API.Validators
{
    public sealed class GetNotificationListValidator : ListBaseValidator<GetNotificationList>
    {
        public GetNotificationListValidator()
        {
        }
    }
}
