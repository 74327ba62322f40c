/*
 * Replaces a client's shareholder list, and each shareholder's documents, with the list sent in a
 * request. Every uploaded file is first checked by its extension. Shareholders and documents whose
 * Id matches a loaded record are updated in place, and the others are created through the
 * document-storing helpers. Records left unmatched are collected and saved through one navigation
 * update. Only after that save succeeds are their document rows and files deleted, the client
 * reloaded and the submission reset according to the caller's role.
 */
using E_KYC.API.Extensions;
using E_KYC.API.ViewModel;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using MimeKit;
using Serilog;
using SqlSugar;
using System.Linq.Expressions;
using System.Text.Json;

namespace E_KYC.API.Services
{
    public partial class ClientService : BaseService, IClientService
    {
        

        /// <summary>
        /// Returns ValidationError with WrongFileType for a rejected file, NotFound for an unknown
        /// client, and Success with the reloaded client. A failed save or any caught exception
        /// returns SystemInternalError.
        /// </summary>
        public async Task<ContentResponseModel<ClientViewModel?>> UpdateShareHolder(ShareHolderUpdateReqModel request, RoleTypeEnum role)
        {
            // This load sits outside the try, so an exception here is not handled by the catch
            // below. A null result is treated as an unknown client further down.
            var client = await _context.Db.Queryable<TblClient>().Includes(x => x.TblShareholders, y => y.TblDocuments)
                                          .FirstAsync(x => x.Id == request.ClientId);

            try
            {
                // Documents gathered here have their rows and files removed only after the save
                // reports success.
                var removedDocs = new List<TblDocument>();
                // Starts true so that a request with no file content passes validation.
                var validFile = true;
                // Only documents carrying File content are checked; entries without a file skip
                // validation entirely.
                foreach (var doc in request.ShareHolders.SelectMany(x => x.Documents).Where(x=>!String.IsNullOrEmpty(x.File)))
                {
                    var file = ParseToFile(doc.File!);

                    ResponseMessageEnum msg;
                    // The extension comes from the parsed file's name with its leading dot. The
                    // switch compares exact strings, so ".PNG" falls to the default case and is
                    // rejected.
                    var fileExt = Path.GetExtension(file.FileName);
                    switch (fileExt)
                    {
                        case ".jpg":
                        case ".png":
                        case ".gif":
                        case ".jpeg":
                            validFile = CheckFileValid(file, FileTypeEnums.Image, out msg);
                            break;

                        case ".pdf":
                            validFile = CheckFileValid(file, FileTypeEnums.Pdf, out msg);
                            break;

                        case ".txt":
                        case ".doc":
                        case ".docx":
                            validFile = CheckFileValid(file, FileTypeEnums.Doc, out msg);
                            break;

                        // Any other extension, or none at all, rejects the request.
                        default:
                            validFile = false;
                            break;
                    }

                    // The loop stops at the first invalid file and checks no further.
                    if (!validFile)
                        break;
                }
                // Validation runs before the client null check, so a bad file is reported even
                // when the client does not exist.
                if (!validFile)
                {
                    return new ContentResponseModel<ClientViewModel?>(APIResult.ValidationError, APIErrorCode.WrongFileType);
                }
                else if (client != null)
                {
                    //remove and update sharehodler and documents
                    if (client.TblShareholders != null)
                    {
                        // Builds the full replacement list in request order; it is assigned to the
                        // client after the loop.
                        var lstShareHolder = new List<TblShareholders>();
                        for (var i = 0; i < request.ShareHolders.Count; i++)
                        {
                            // A null or empty Id means a new shareholder. An Id with no loaded
                            // match also falls through to the create path below.
                            if (request.ShareHolders[i].Id != null && request.ShareHolders[i].Id != Guid.Empty)
                            {
                                var shareHolderRec = client.TblShareholders.Where(x => x.Id == request.ShareHolders[i].Id).FirstOrDefault();

                                if (shareHolderRec != null)
                                {
                                    // Taking the matched record out of the loaded list means that
                                    // a repeated Id in the request finds no match the second time.
                                    // That second entry is then created as a new shareholder.
                                    client.TblShareholders.Remove(shareHolderRec);

                                    var shareHolder = request.ShareHolders[i];
                                    // A missing percentage is stored as 0.
                                    shareHolderRec.Percentage = shareHolder.Percentage??0;
                                    shareHolderRec.Nationality = shareHolder.Nationality;
                                    shareHolderRec.Name = shareHolder.Name;
                                    shareHolderRec.Designation = shareHolder.Designation;
                                    shareHolderRec.Alias = shareHolder.Alias;
                                    shareHolderRec.Email = shareHolder.Email;
                                    shareHolderRec.Address1 = shareHolder.Address1;
                                    shareHolderRec.Address2 = shareHolder.Address2;
                                    shareHolderRec.Address3 = shareHolder.Address3;
                                    shareHolderRec.ContactNo = shareHolder.ContactNo;
                                    shareHolderRec.DateOfBirth = shareHolder.DateOfBirth;
                                    shareHolderRec.ExpiryDate = shareHolder.ExpiryDate;
                                    shareHolderRec.Gender = shareHolder.Gender;
                                    shareHolderRec.IDNumber = shareHolder.IDNumber;
                                    shareHolderRec.IDType = shareHolder.IDType;
                                    shareHolderRec.IssueDate = shareHolder.IssueDate;
                                    shareHolderRec.PlaceOfIssue = shareHolder.PlaceOfIssue;

                                    shareHolderRec.ModifiedDate = DateTime.UtcNow;
                                    shareHolderRec.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();

                                    var documents = new List<TblDocument>();
                                    for (var j = 0; j < request.ShareHolders[i].Documents.Count; j++)
                                    {
                                        // When a document Id matches, the existing document is
                                        // kept unchanged and any File sent with it is ignored.
                                        if (request.ShareHolders[i].Documents[j].Id != null && request.ShareHolders[i].Documents[j].Id != Guid.Empty)
                                        {
                                            var doc = (shareHolderRec.TblDocuments ?? new List<TblDocument>()).Where(x => x.Id == request.ShareHolders[i].Documents[j].Id).FirstOrDefault();
                                            if (doc != null)
                                            {
                                                documents.Add(doc);
                                                // Removal works as at the shareholder level: a
                                                // repeated document Id finds nothing the second time
                                                // and is stored as a new document.
                                                shareHolderRec.TblDocuments!.Remove(doc);
                                                continue;
                                            }
                                        }

                                        // Unmatched documents are stored as new ones under the
                                        // client's Id. A null result is simply left out of the
                                        // list.
                                        var newdoc = await StoreSingleShareHolderDocument(request.ShareHolders[i].Documents[j], client.Id);
                                        if (newdoc != null)
                                            documents.Add(newdoc);
                                    }

                                    // Documents still on the record after matching were not named
                                    // in the request, so their files are deleted from disk once the
                                    // save succeeds; the matched ones were moved into the new list
                                    // first and keep their files.
                                    if (shareHolderRec.TblDocuments != null && shareHolderRec.TblDocuments.Count > 0)
                                        removedDocs.AddRange(shareHolderRec.TblDocuments);

                                    shareHolderRec.TblDocuments = documents;
                                    lstShareHolder.Add(shareHolderRec);

                                    // Skips the create path, which is meant only for unmatched
                                    // entries.
                                    continue;
                                }
                            }


                            //alter, using shareholder model converted to shareholder entity

                            var shareHolderModel = request.ShareHolders[i];
                            // For a new shareholder, every document is stored as new, including
                            // any that carry an Id.
                            var documentsResult = await StoreShareHolderDocument(request.ShareHolders[i].Documents, client.Id);

                            var shareHolderEntity = new TblShareholders(shareHolderModel, documentsResult, _httpContextAccessor.HttpContext?.User.GetAuthorizedName());
                            // The creator is set after construction, alongside the name passed to
                            // the constructor.
                            shareHolderEntity.CreatedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                            lstShareHolder.Add(shareHolderEntity);
                        }

                        // Matched shareholders were taken out of client.TblShareholders, so what
                        // remains here are the shareholders left out of the request; their
                        // documents and files are removed once the save succeeds.
                        var docsToRemove = client.TblShareholders.SelectMany(x => x.TblDocuments).ToList();
                        if (docsToRemove != null && docsToRemove.Count >0)
                            removedDocs.AddRange(docsToRemove);

                        client.TblShareholders = lstShareHolder;
                        lstShareHolder = null;
                    }
                    else
                    {
                        // With no loaded shareholder collection, every entry is created
                        // concurrently. Task.WhenAll keeps the results in request order.
                        var model = await Task.WhenAll(request.ShareHolders.Select(async x => new TblShareholders(x, await StoreShareHolderDocument(x.Documents, client.Id), _httpContextAccessor.HttpContext?.User.GetAuthorizedName())));

                        client.TblShareholders = model.Where(x=>x!=null).ToList();
                    }

                    client.ModifiedBy = _httpContextAccessor.HttpContext?.User.GetAuthorizedName();
                    client.ModifiedDate = DateTime.UtcNow;

                    // The same options are applied to both the shareholder level and the document
                    // level of the save.
                    var updateNavOptions = new UpdateNavOptions
                    {
                        OneToManyInsertOrUpdate = false,
                        IgnoreNullColumns = true
                    };

                    // The save ignores null columns and deletes the shareholders, and the kept
                    // shareholders' documents, that are not in the new list.
                    var result = await _context.Db.UpdateNav(client).Include(x => x.TblShareholders, updateNavOptions).ThenInclude(x=>x.TblDocuments, updateNavOptions).ExecuteCommandAsync();

                    // A false result skips all cleanup and returns SystemInternalError.
                    if (result)
                    {
                        var removedIds = removedDocs.Select(x => x.Id).ToList();
                        // Rows of unmatched documents are deleted only now, after the shareholder
                        // save has run.
                        await _context.Db.Deleteable<TblDocument>().Where(x => removedIds.Contains(x.Id)).ExecuteCommandHasChangeAsync();
                        // Files are removed by their stored Path. An exception here is caught
                        // below and reported as an internal error, even though the save has
                        // already run.
                        removedDocs.ForEach(x => File.Delete(x.Path!));

                        // Reloads the full client graph for the response. Client-level documents
                        // are limited to those with no ShareholderId, so shareholder documents
                        // appear only under their shareholder.
                        client = await _context.Db.Queryable<TblClient>()
                            .Includes(x => x.TblDocuments.Where(y => y.ShareholderId == null).ToList())
                            .Includes(x => x.TblPaymentDetails)
                            .Includes(x => x.TblShareholders, y => y.TblDocuments)
                            .Includes(x => x.TblSubmissions)
                            .Includes(x => x.TblDirectorBoards)
                            .Includes(x => x.TblBeneficiaryInfo)
                            .Includes(x => x.TblCompanyInfo)
                            .Includes(x => x.TblBankInfo)
                            .FirstAsync(x => x.Id == request.ClientId);

                        // An administrator's update always resets the submission and writes an
                        // admin log.
                        if (role == RoleTypeEnum.Admin)
                        {
                            //admin action, reset submission status
                            await RefreshSubmission(client.Id, false);
                            // The log entry records the client's name and the whole request.
                            await AddAdminLog(ActionEnum.ClientModified,"Update Client Shareholder - "+client.FullName, request);

                        }
                        else
                        {
                            //agent action, reset submission status
                            var currentSub = await _context.Db.Queryable<TblSubmission>()
                                .Where(x => x.ClientId == client.Id && x.isCurrent == true)
                                .OrderByDescending(x=>x.CreateDate).FirstAsync();
                            // Only a Submitted submission is refreshed, with true, unlike the
                            // admin path; any other status is left unchanged.
                            if (currentSub != null && currentSub.Status==SubmissionStatusEnum.Submitted)
                            {
                                //reset submission status
                                await RefreshSubmission(client.Id,true);

                            }
                        }

                        // The view model is built from the reloaded client, not from the entity
                        // that was saved.
                        return new ContentResponseModel<ClientViewModel?>(APIResult.Success, "success", new ClientViewModel(client));
                    }

                    return new ContentResponseModel<ClientViewModel?>(APIResult.Error, APIErrorCode.SystemInternalError);
                }
                else
                {
                    return new ContentResponseModel<ClientViewModel?>(APIResult.NotFound, "Client Not Found", null, APIErrorCode.NotExist);
                }
            }
            catch (Exception ex)
            {
                // Only the inner exception's message is logged, or "-" when there is none; the
                // outer message is not written.
                Log.Error($"[ClientService][UpdateShareHolder] Exception: {ex.InnerException?.Message ?? "-"}");
            }
            // Reached only after an exception has been caught, since every other path returns
            // earlier.
            return new ContentResponseModel<ClientViewModel?>(APIResult.Error, APIErrorCode.SystemInternalError);
        }
  
    }
}
