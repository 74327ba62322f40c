using System.ComponentModel.DataAnnotations;

namespace E_KYC.API.ViewModel;

/// <summary>
/// 
/// </summary>
public class ClientRegisterViewModel
{
    /// <summary>
    /// 
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? FullName { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Email { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? SessionToken { get; set; }
}
