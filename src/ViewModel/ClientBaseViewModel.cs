/*
 * Builds a short client summary from a client entity plus an upload flag supplied by the caller.
 * It covers identity, email and info progress, 2FA binding, client type and last login.
 */
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;

namespace E_KYC.API.ViewModel;

/// <summary>
/// 
/// </summary>
public class ClientBaseViewModel : BaseViewModel
{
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
    public bool IsEmailVerify { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public bool IsInfoCompleted { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public bool IsUploadDocument { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public bool IsBind2fa { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public string? Token { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public ClientTypeEnum? ClientType { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public mrzField? mrzField { get; set; }
    /// <summary>
    /// 
    /// </summary>
    public DateTime? LastLogin { get; set; }

    /// <summary>
    /// Leaves all properties at their defaults, which are null or false.
    /// </summary>
    public ClientBaseViewModel() { }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="client"></param>
    /// <param name="uploaded"></param>
    public ClientBaseViewModel(TblClient client, bool uploaded)
    {
        // Token and mrzField are not set by this constructor and stay null unless assigned later.
        Id = client.Id;
        CreateDate = client.CreateDate;
        CreatedBy = client.CreatedBy;
        ModifiedBy = client.ModifiedBy;
        ModifiedDate = client.ModifiedDate;
        FullName = client.FullName; 
        Email = client.Email;
        IsEmailVerify = client.IsEmailVerify;
        IsInfoCompleted = client.IsInfoCompleted;
        // The upload state comes from the uploaded argument, not the entity, so the caller must
        // work it out before building this view.
        IsUploadDocument = uploaded;
        // IsBind2fa carries the entity's BindAuth value under a different name.
        IsBind2fa = client.BindAuth;
        ClientType = client.ClientType;
        LastLogin = client.LastLogin;
    }
}
