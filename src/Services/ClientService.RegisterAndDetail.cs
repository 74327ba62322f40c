/*
 * Registers clients and loads a client's full profile through the shared SqlSugar context in
 * _context.Db. ClientRegister rejects a taken email and stores the new row with an encrypted
 * password. It then links an optional invite, writes an admin log, raises a notification and
 * returns a session. GetClientDetail loads the client with its related tables in one query and
 * keeps only the newest document of most types. It then logs the view and wraps the result in a
 * ClientViewModel.
 */
using E_KYC.API.ViewModel;
using Engine;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using Serilog;
using SqlSugar;

namespace E_KYC.API.Services;

public partial class ClientService : BaseService, IClientService
{
    public async Task<ContentResponseModel<ClientBaseViewModel>> ClientRegister(ClientRegisterRequestModel request, Guid? linkId)
    {
        // The email check is an exact match and runs outside the try block, so a database error
        // here reaches the caller instead of becoming an InternalServerError response.
        TblClient? account = await _context.Db.Queryable<TblClient>().Where(x => x.Email == request.Email).FirstAsync();

        if (account != null)
        {
            return new ContentResponseModel<ClientBaseViewModel>
            {
                Status = ResponseStatusEnum.BadRequest,
                ErrorCode = APIErrorCode.EMAIL_ALREADY_EXIST
            };
        }

        // The password is encrypted with the configured key and IV before the entity is built.
        string encryptedPassword = AESUtil.EncryptBase64(request.Password, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);

        var newClient = new TblClient()
        {
            FullName = request.FullName,
            Password = encryptedPassword,
            Email = request.Email,
            IsEmailVerify = false
        };

        try
        {
            // ExecuteReturnEntityAsync returns the inserted row, so result.Id is the generated id
            // that every later step uses.
            var result = await _context.Db.Insertable(newClient).ExecuteReturnEntityAsync();
            if (result != null)
            {
                if (linkId.HasValue)
                {
                    // The changed-row result is not checked, so an unknown linkId does not stop
                    // registration.
                    await _context.Db.Updateable<TblGenerateLink>()
                    .SetColumns(x => new TblGenerateLink()
                    {
                        Status = LinkStatus.Register,
                        ModifiedDate = DateTime.UtcNow,
                        ClientId = result.Id
                    })
                    .Where(x => x.Id == linkId)
                    .ExecuteCommandHasChangeAsync();
                }

                // These steps run after the insert. If one of them throws, the catch reports an
                // error even though the client row already exists.
                await AddAdminLog(ActionEnum.Client_Register, UserTypeEnum.Client, "Client Register", result.FullName, result.Id,
                        request);

                var Addrequest = new AddNotificationRequestModel()
                {
                    ClientId = result.Id,
                    Message = "New Register - " + result.FullName
                };
                await _notifyService.AddNotification(Addrequest, default);

                return new ContentResponseModel<ClientBaseViewModel>
                {
                    Status = ResponseStatusEnum.Created,
                    Data = _authService.CreateClientSession(result, true)
                };
            }

            // This response is returned when the insert yields no entity.
            return new ContentResponseModel<ClientBaseViewModel>
            {
                Status = ResponseStatusEnum.InternalServerError,
                ErrorCode = APIErrorCode.INTERNAL_SERVER_ERROR
            };

        }
        catch (Exception ex)
        {
            Log.Error("[{@Controller}][{@Method}][Request] Register Client: {@Request}", nameof(ClientService), nameof(ClientRegister), ex.InnerException?.Message ?? ex.Message);
            return new ContentResponseModel<ClientBaseViewModel>
            {
                Status = ResponseStatusEnum.InternalServerError,
                ErrorCode = APIErrorCode.INTERNAL_SERVER_ERROR
            };
        }
    }

    public async Task<ContentResponseModel<ClientViewModel>> GetClientDetail(GetClientDetailRequestModel request)
    {
        try
        {
            // Includes fills each navigation list in this call. Only documents with no
            // ShareholderId are loaded, and shareholders come oldest first with their documents.
            // At most one submission is loaded: the newest current one, with its report
            // submissions.
            TblClient? Data = await _context.Db.Queryable<TblClient>()
                .Includes(x => x.TblDocuments.Where(y => y.ShareholderId == null).ToList())
                .Includes(x => x.TblPaymentDetails)
                .Includes(x => x.TblShareholders.OrderBy(z => z.CreateDate).ToList(), y => y.TblDocuments)
                .Includes(x => x.TblSubmissions.Where(y => y.isCurrent).OrderByDescending(y => y.CreateDate).Take(1).ToList(), z => z.TblReportSubmissions)
                .Includes(x => x.TblDirectorBoards)
                .Includes(x => x.TblBeneficiaryInfo)
                .Includes(x => x.TblBankInfo)
                .Includes(x => x.TblCompanyInfo)
                .FirstAsync(x => x.Id == request.ClientId);

            // FirstAsync gives null when no client has the id, which produces NotFound.
            if (Data == null)
            {
                return new ContentResponseModel<ClientViewModel>
                {
                    Status = ResponseStatusEnum.NotFound,
                    ErrorCode = APIErrorCode.USER_ID_NOT_FOUND,
                    Message = $"Admin with {request.ClientId} were not found."
                };
            }
            if (Data.TblDocuments != null)
            {
                // Sorting newest first before grouping makes First pick the latest file of each
                // type, while IC, SSM and OtherFile keep every file. For example, two IC files
                // plus three files of one other type become that type's newest file followed by
                // both IC files, three in all.
                var groupedData = Data.TblDocuments.OrderByDescending(x => x.CreateDate).GroupBy(x => x.DocumentType);
                Data.TblDocuments = groupedData
                .Where(x => x.Key != DocumentTypeEnum.IC
                         && x.Key != DocumentTypeEnum.SSM
                         && x.Key != DocumentTypeEnum.OtherFile)
                .Select(x => x.First())
                .ToList();

                Data.TblDocuments.AddRange(groupedData
                .Where(x => x.Key == DocumentTypeEnum.IC
                         || x.Key == DocumentTypeEnum.SSM
                         || x.Key == DocumentTypeEnum.OtherFile)
                .SelectMany(x => x.ToList()));

            }

            // This AddAdminLog overload takes a message and the request, unlike the one used at
            // registration.
            await AddAdminLog(ActionEnum.View_Client, "View Client Detail - " + Data.FullName,
                            request);

            return new ContentResponseModel<ClientViewModel>
            {
                Status = ResponseStatusEnum.OK,
                Message = "Success",
                Data = new ClientViewModel(Data)
            };

        }
        catch (Exception e)
        {
            // Only the exception's own message is logged, not any inner exception.
            Log.Error("[ClientService][GetClientDetail] Exception: " + e.Message);

            return new ContentResponseModel<ClientViewModel>
            {
                Status = ResponseStatusEnum.InternalServerError,
                ErrorCode = APIErrorCode.INTERNAL_SERVER_ERROR
            };
        }
    }
}
