/*
 * Id and audit fields that view models such as AdminViewModel inherit.
 */
namespace E_KYC.API.ViewModel;

public class BaseViewModel
{
    public Guid Id { get; set; }
    public DateTime CreateDate { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
}
