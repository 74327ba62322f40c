using E_KYC.API.ViewModel;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using Serilog;
using SqlSugar;

namespace E_KYC.API.Services;

public interface IClientService
{
    /// <summary>
    /// Register Merchant
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public Task<ContentResponseModel<ClientBaseViewModel>> ClientRegister(ClientRegisterRequestModel request, Guid? linkId);/// <summary>
                                                                                                                               /// Get Merchant Detail
                                                                                                                               /// </summary>
                                                                                                                               /// <param name="request"></param>
                                                                                                                               /// <returns></returns>
    public Task<ContentResponseModel<ClientViewModel>> GetClientDetail(GetClientDetailRequestModel request);
    public Task<ContentResponseModel<ClientViewModel>> ShareHolderUpdate(ShareHolderUpdateReqModel request, RoleTypeEnum role);
}

public partial class ClientService : BaseService, IClientService
{
    public async Task<ContentResponseModel<ClientBaseViewModel>> ClientRegister(ClientRegisterRequestModel request, Guid? linkId)
    {
        TblClient? account = await _context.Db.Queryable<TblClient>().Where(x => x.Email == request.Email).FirstAsync();

        if (account != null)
        {
            return new ContentResponseModel<ClientBaseViewModel>
            {
                Status = ResponseStatusEnum.BadRequest,
                ErrorCode = APIErrorCode.EMAIL_ALREADY_EXIST
            };
        }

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
            var result = await _context.Db.Insertable(newClient).ExecuteReturnEntityAsync();
            if (result != null)
            {
                if (linkId.HasValue)
                {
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
            Log.Error("[ClientService][GetClientDetail] Exception: " + e.Message);

            return new ContentResponseModel<ClientViewModel>
            {
                Status = ResponseStatusEnum.InternalServerError,
                ErrorCode = APIErrorCode.INTERNAL_SERVER_ERROR
            };
        }
    }

    public async Task<ContentResponseModel<ClientViewModel>> ShareHolderUpdate(ShareHolderUpdateReqModel request, RoleTypeEnum role)
    {
        try
        {

            var account = await _context.Db.Queryable<TblClient>().Includes(x => x.TblShareholders).FirstAsync(x => x.Id == request.ClientId);

            if (account == null)
            {
                return new ContentResponseModel<ClientViewModel>
                {
                    Status = ResponseStatusEnum.NotFound,
                    ErrorCode = APIErrorCode.USER_ID_NOT_FOUND
                };
            }

            List<TblShareholders> newSH = new();

            if (request.ShareHolder?.Count > 0)
            {
                newSH = request.ShareHolder.Where(x => x.Id == null).Select(x => new TblShareholders
                {
                    ClientId = account.Id,
                    Name = x.Name,
                    IdNumber = x.IdNumber,
                    Designation = x.Designation,
                    OwnershipShares = x.OwnershipShares,
                    Nationality = x.Nationality,
                    CreateBy = _baseSetting.Values.MASTER_ADMIN_ID
                }).ToList();

                foreach (var item in request.ShareHolder)
                {
                    if (item.Id.HasValue)
                    {
                        TblShareholders? Holder = account.TblShareholders.Find(x => x.Id == item.Id);
                        if (Holder != null)
                        {
                            Holder.Name = item.Name;
                            Holder.IdNumber = item.IdNumber;
                            Holder.Designation = item.Designation;
                            Holder.OwnershipShares = item.OwnershipShares;
                            Holder.Nationality = item.Nationality;
                            Holder.ModifiedBy = role == RoleTypeEnum.Admin ? _loginUser.UserId.Value : null;
                        }
                    }
                }

                account.TblShareholders = null;
            }

            if (request.Documents?.Count > 0)
            {
                foreach (var item in request.Documents)
                {
                    if (item.OldFileKey != item.NewFileKey)
                    {
                        TblDocument document = new()
                        {
                            ClientId = account.Id,
                            ConsentGivenBy = item.ConsentGivenBy,
                            FileName = item.FileName,
                            FileFolder = item.FileFolder,
                            FileSize = item.FileSize,
                            ReferenceFileName = item.NewFileKey,
                            DocumentType = item.DocumentType,
                            ShareholderId = item.ShareholderId,
                            CreateBy = _baseSetting.Values.MASTER_ADMIN_ID

                        };

                        var res = await _context.Db.Insertable(document).ExecuteReturnEntityAsync();

                        if (res != null)
                        {
                            await _context.Db.Deleteable<TblDocument>().Where(x => x.ReferenceFileName == item.OldFileKey).ExecuteCommandHasChangeAsync();
                        }

                    }
                }
            }

            if (request.OtherFile?.Count > 0)
            {
                request.OtherFile.Where(x => x.Id == null).ToList().ForEach(x =>
                {
                x.CreateBy = _baseSetting.Values.MASTER_ADMIN_ID;
            });
                await _context.Db.Insertable(request.OtherFile.Where(x => x.Id == null).ToList()).ExecuteReturnEntityAsync();
            if (request.OtherFile.Find(x => x.ModifiedDate != null) != null)
            {
                var otherFiles = request.OtherFile.Where(x => x.ModifiedDate != null)
                    .Select(x => x.ToEntity())
                    .ToList();

                otherFiles.ForEach(x =>
                {
                    x.ModifiedBy = _baseSetting.Values.MASTER_ADMIN_ID;
                    x.ModifiedDate = DateTime.UtcNow;
                });

                var updateable = _context.Db.Updateable(otherFiles);
                updateable = updateable.UpdateColumns(new[] { "FileName", "FileSize", "FileFolder" });
                await updateable.ExecuteCommandAsync();
            }

            if (request.OtherFile.Find(x => x.RemarkApprove != null) != null)
            {
                var otherFiles = request.OtherFile.Where(x => x.RemarkApprove != null)
                    .Select(x => x.ToEntity())
                    .ToList();

                otherFiles.ForEach(x =>
                {
                    x.ApproveBy = _baseSetting.Values.MASTER_ADMIN_ID;
                });

                var updateable = _context.Db.Updateable(otherFiles);
                updateable = updateable.UpdateColumns(new[] { "ApproveStatus" });
                await updateable.ExecuteCommandAsync();
            }
        }

            if (request.DirectorBoard?.Count > 0)
            {
                request.DirectorBoard.Where(x => x.Id == null).ToList().ForEach(x =>
                 {
                 x.CreateBy = _baseSetting.Values.MASTER_ADMIN_ID;
             });
            await _context.Db.Insertable(request.DirectorBoard.Where(x => x.Id == null).ToList()).ExecuteReturnEntityAsync();

                // Perform the update with specified columns
            var updateEntity = request.DirectorBoard.Where(x => x.Id != null).Select(x => x.ToEntity()).ToList();
            updateEntity.ForEach(x =>
           {
               x.ModifiedBy = _baseSetting.Values.MASTER_ADMIN_ID;
               x.ModifiedDate = DateTime.UtcNow;
           });
            var updateable = _context.Db.Updateable(updateEntity);
            updateable = updateable.UpdateColumns(new[] { "Name", "Designation", "IdentityNumber" });
            await updateable.ExecuteCommandAsync();
            if (request.DirectorBoard.Find(x => x.RemarkApprove != null) != null)
            {
                var dirs = request.DirectorBoard.Where(x => x.RemarkApprove != null)
                    .Select(x => x.ToEntity())
                    .ToList();

                dirs.ForEach(x =>
               {
                   x.ApproveBy = _baseSetting.Values.MASTER_ADMIN_ID;
               });

                var updateable2 = _context.Db.Updateable(dirs);
                updateable2 = updateable2.UpdateColumns(new[] { "ApproveStatus" });
                await updateable2.ExecuteCommandAsync();
            }
        }
            if (request.BeneficiaryInfo != null)
            {
                await _context.Db.Updateable<TblBeneficiaryInfo>()
                .SetColumns(x => new TblBeneficiaryInfo()
                {
                    BeneficiaryName = request.BeneficiaryInfo.BeneficiaryName,
                    Nationality = request.BeneficiaryInfo.Nationality,
                    Tin = request.BeneficiaryInfo.Tin,
                    Nric = request.BeneficiaryInfo.Nric,
                    ModifiedBy = _baseSetting.Values.MASTER_ADMIN_ID,
                    ModifiedDate = DateTime.UtcNow
                })
                .Where(x => x.Id == request.BeneficiaryInfo.Id)
                .ExecuteCommandHasChangeAsync();

            if (request.BeneficiaryInfo.RemarkApprove != null)
            {
                var info = await _context.Db.Updateable<TblBeneficiaryInfo>()
                    .SetColumns(x => new TblBeneficiaryInfo()
                    {
                        ApprovalStatus = request.BeneficiaryInfo.ApprovalStatus,
                        RemarkApprove = request.BeneficiaryInfo.RemarkApprove,
                        ApproveBy = _baseSetting.Values.MASTER_ADMIN_ID
                    })
                    .Where(x => x.Id == request.BeneficiaryInfo.Id)
                    .ExecuteCommandAsync();
            }
        }

            if (request.BankInfo != null)
            {
                await _context.Db.Updateable<TblBankInfo>()
                .SetColumns(x => new TblBankInfo()
                {
                    BankName = request.BankInfo.BankName,
                    AccountName = request.BankInfo.AccountName,
                    AccountType = request.BankInfo.AccountType,
                    SwiftCode = request.BankInfo.SwiftCode,
                    AccountNumber = request.BankInfo.AccountNumber,
                    ModifiedBy = _baseSetting.Values.MASTER_ADMIN_ID,
                    ModifiedDate = DateTime.UtcNow
                })
                .Where(x => x.Id == request.BankInfo.Id)
                .ExecuteCommandHasChangeAsync();

            if (request.BankInfo.RemarkApprove != null)
            {
                var info = await _context.Db.Updateable<TblBankInfo>()
                    .SetColumns(x => new TblBankInfo()
                    {
                        ApprovalStatus = request.BankInfo.ApprovalStatus,
                        RemarkApprove = request.BankInfo.RemarkApprove,
                        ApproveBy = _baseSetting.Values.MASTER_ADMIN_ID
                    })
                    .Where(x => x.Id == request.BankInfo.Id)
                    .ExecuteCommandAsync();
            }
        }

            if (request.RejectReason?.Count > 0)
            {
                var reasons = request.RejectReason.Select(x => x.ToEntity()).ToList();
                await _context.Db.Storageable(reasons).ExecuteCommandAsync();
            }

            if (request.CompanyInfo != null)
            {
                await _context.Db.Updateable<TblCompanyInfo>()
                .SetColumns(x => new TblCompanyInfo()
                {
                    CompanyName = request.CompanyInfo.CompanyName,
                    CompanyAddress = request.CompanyInfo.CompanyAddress,
                    RegisterNumber = request.CompanyInfo.RegisterNumber,
                    EntityType = request.CompanyInfo.EntityType,
                    BusinessAddress = request.CompanyInfo.BusinessAddress,
                    CompanyTin = request.CompanyInfo.CompanyTin,
                    Unit = request.CompanyInfo.Unit,
                    Street = request.CompanyInfo.Street,
                    PostCode = request.CompanyInfo.PostCode,
                    City = request.CompanyInfo.City,
                    State = request.CompanyInfo.State,
                    LineOfBusiness = request.CompanyInfo.LineOfBusiness,
                    ModifiedBy = _baseSetting.Values.MASTER_ADMIN_ID,
                    ModifiedDate = DateTime.UtcNow
                })
                .Where(x => x.Id == request.CompanyInfo.Id)
                .ExecuteCommandHasChangeAsync();

                if (request.CompanyInfo.RemarkApprove != null)
                {
                    var info = await _context.Db.Updateable<TblCompanyInfo>()
                        .SetColumns(x => new TblCompanyInfo()
                        {
                            ApprovalStatus = request.CompanyInfo.ApprovalStatus,
                            RemarkApprove = request.CompanyInfo.RemarkApprove,
                            ApproveBy = _baseSetting.Values.MASTER_ADMIN_ID
                        })
                        .Where(x => x.Id == request.CompanyInfo.Id)
                        .ExecuteCommandAsync();
                }
            }

            if (request.StatusIsVerify != null)
            {
                account.IsVerify = request.StatusIsVerify.Value;
            }

            account.HasChangesReq = false;
            if (request.ClientRemark != null)
            {
                account.RemarkApprove = request.ClientRemark;
            }

            if (role == RoleTypeEnum.Admin)
            {
                request.ClientApprovalStatus = request.ClientRemark == null ? ApprovalStatusEnum.Approved : ApprovalStatusEnum.Rejected;
            }
            else
            {
                if (request.ClientApprovalStatus == ApprovalStatusEnum.Pending)
                {
                    account.HasChangesReq = true;
                }
            }

            account.ApprovalStatus = request.ClientApprovalStatus;


            await _context.Db.Storageable(newSH).ExecuteCommandAsync();

            var r = await _context.Db.Updateable(account)
                .IgnoreColumns(true)
                .UpdateColumns(x => new
                {
                    IsVerify = x.IsVerify,
                    RemarkApprove = x.RemarkApprove,
                    ModifiedDate = DateTime.UtcNow,
                    ModifiedBy = role == RoleTypeEnum.Admin ? (Guid?)_loginUser.UserId.Value : null,
                    ApproveBy = role == RoleTypeEnum.Admin ? (Guid?)_loginUser.UserId.Value : null,
                    HasChangesReq = x.HasChangesReq,
                    ApprovalStatus = x.ApprovalStatus
                }).ExecuteCommandHasChangeAsync();


            var detail = await _context.Db.Queryable<TblClient>().Includes(x => x.TblSubmissions).FirstAsync(t => t.Id == request.ClientId);

            if (role == RoleTypeEnum.Admin)
            {
                await AddAdminLog(ActionEnum.Edit_Client_Profile, UserTypeEnum.Admin, "Client Info", detail.FullName, detail.Id, request);
            }
            else
            {
                await AddAdminLog(ActionEnum.Edit_Profile, UserTypeEnum.Client, "Client Info", detail.FullName, detail.Id, request);
            }


            var SubRequest = new SubmissionCreateRequestModel()
            {
                UserId = request.ClientId,
                ClientId = request.ClientId,
                SubmissionId = detail.TblSubmissions.Find(x => x.isCurrent).Id,
                SubmissionType = SubmissionTypeEnum.UpdateAccount,
                ClientStatus = request.ClientApprovalStatus,
                SubmissionStatusEnum = SubmissionStatusEnum.Pending
            };

            var ress = await Submission(SubRequest, role == RoleTypeEnum.Admin ? UserTypeEnum.Admin : UserTypeEnum.Client);


            return new ContentResponseModel<ClientViewModel>
            {
                Status = ResponseStatusEnum.OK,
                Message = "Success",
                Data = new ClientViewModel(await _context.Db.Queryable<TblClient>().Includes(t => t.TblDocuments).Includes(t => t.TblPaymentDetails).Includes(t => t.TblShareholders, y => y.TblDocuments).Includes(t => t.TblSubmissions.Where(y => y.isCurrent).OrderByDescending(y => y.CreateDate).Take(1).ToList(), z => z.TblReportSubmissions).Includes(t => t.TblDirectorBoards).Includes(t => t.TblBeneficiaryInfo).Includes(t => t.TblBankInfo).Includes(t => t.TblCompanyInfo).FirstAsync(t => t.Id == request.ClientId))
            };
    }
    catch (Exception e)
    {
        Log.Error("[ClientService][ShareHolderUpdate] Exception: " + e.Message);

        return new ContentResponseModel<ClientViewModel>
        {
            Status = ResponseStatusEnum.InternalServerError,
            ErrorCode = APIErrorCode.INTERNAL_SERVER_ERROR
        };
    }
}
}
