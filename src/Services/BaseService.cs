/*
 * Shared base for API services that gives them the unit of work and HTTP context accessor for
 * writing action-log rows, reading the caller's IP, turning a base64 data URI into an in-memory
 * upload file and checking uploads against size and format limits. Logging builds a TblActionLog
 * from either the current user's claims or values the caller supplies, serializes the request
 * model to JSON and inserts it through SqlSugar. Derived classes pass both dependencies through
 * the constructor.
 */
using E_KYC.API.Extensions;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SqlSugar;
using System.Text.RegularExpressions;

namespace E_KYC.API.Services
{
    public abstract class BaseService
    {
        protected readonly ISugarUnitOfWork<DAL.DbContext.DbContext> _context;
        protected readonly IHttpContextAccessor _httpContextAccessor;


        public BaseService(ISugarUnitOfWork<DAL.DbContext.DbContext> context, IHttpContextAccessor httpContextAccessor)
        {
            _context = context;
            _httpContextAccessor = httpContextAccessor;
        }

        #region tb_action_log UserType

        /// <summary>
        /// Username, id and role come from the current HttpContext user. With no context they
        /// become an empty string, Guid.Empty and "None", and "None" maps to guest. A null request
        /// serializes to the text "null".
        /// </summary>
        public Task<int> AddAdminLog(ActionEnum action, string? description, BaseRequestModel? request = null)
        {
            TblActionLog log = new()
            {
                Username = _httpContextAccessor.HttpContext?.User.GetAuthorizedUsername() ?? string.Empty,
                UserId = _httpContextAccessor.HttpContext?.User.GetAuthorizedUserId() ?? Guid.Empty,
                Action = action,
                ModelString = JsonConvert.SerializeObject(request),
                IpAddress = GetClientIp(),
                CreateDate = DateTime.UtcNow,
                Description = description,
                UserType = getUserType(_httpContextAccessor.HttpContext?.User.GetAuthorizedUserRole() ?? "None")
            };

            // SplitTable makes SqlSugar pick the target table from the entity's split rule. The
            // task yields the affected row count.
            return _context.Db.Insertable(log).SplitTable().ExecuteCommandAsync();
        }

        /// <summary>
        /// Takes the identity and role from the arguments instead of claims, but the IP address and
        /// timestamp still come from the current request.
        /// </summary>
        public Task<int> AddAdminLog(ActionEnum action, UserTypeEnum role, string description, string username, Guid userid, BaseRequestModel? request = null)
        {
            TblActionLog log = new()
            {
                Username = username,
                UserId = userid,
                Action = action,
                ModelString = JsonConvert.SerializeObject(request),
                IpAddress = GetClientIp(),
                CreateDate = DateTime.UtcNow,
                Description = description,
                UserType = role
            };

            return _context.Db.Insertable(log).SplitTable().ExecuteCommandAsync();
        }

        #endregion

        #region Get IP ADDress

        public string GetClientIp()
        {
            // Returns an empty string when no request is active.
            return _httpContextAccessor.HttpContext?.GetIP() ?? "";
        }

        #endregion

        #region Parse to File

        public static IFormFile ParseToFile(string DataUri)
        {
            // The pattern accepts an optional MIME type, at most one key=value parameter, then
            // ";base64," and the payload. For example, "data:image/png;base64,iVBO..." gives type
            // "image/png". A string that does not match leaves the data group empty, so
            // FromBase64String("") produces an empty file named "parseFile.unsupport".
            var match = Regex.Match(DataUri, @"^data:(?<type>[-\w]+\/[-+\w.]+)?(;?\w+=[-\w]+)?;base64,(?<data>.+)$").Groups;
            MemoryStream ms = new MemoryStream(Convert.FromBase64String(match["data"].Value));

            // Headers is assigned before ContentType because FormFile stores the content type in
            // its headers.
            return new FormFile(ms, 0, ms.Length, "parseFile" + GetFileType(match["type"].Value), "parseFile" + GetFileType(match["type"].Value))
            {
                Headers = new HeaderDictionary(),
                ContentType = match["type"].Value
            };
        }

        /// <summary>
        /// An unlisted or empty MIME type falls to ".unsupport".
        /// </summary>
        private static string GetFileType(string dataType)
        {
            return dataType switch
            {
                "image/apng" => ".apng",
                "image/jpeg" => ".jpg",
                "application/json" => ".json",
                "image/png" => ".png",
                "application/pdf" => ".pdf",
                "text/plain" => ".txt",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
                "application/msword" => ".doc",
                _ => ".unsupport",
            };
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Only these three exact, case-sensitive role strings change the result. "Administrator"
        /// maps to user, and anything else, including empty, stays guest.
        /// </summary>
        private UserTypeEnum getUserType(string role)
        {
            UserTypeEnum userType = UserTypeEnum.guest;

            if (!string.IsNullOrEmpty(role))
            {
                switch (role)
                {
                    case "Administrator":
                        userType = UserTypeEnum.user;
                        break;
                    case "Customer":
                        userType = UserTypeEnum.customer;
                        break;
                    case "Staff":
                        userType = UserTypeEnum.staff;
                        break;

                }
            }
            return userType;
        }

        protected bool CheckFileValid(IFormFile file, FileTypeEnums fileType, out ResponseMessageEnum msg)
        {
            bool isValid = false;
            msg = ResponseMessageEnum.Exception;

            // The size is rounded to the nearest whole MB, so the check below accepts 9.4 MB (9)
            // but rejects 9.6 MB (10). The effective limit is therefore just under 9.5 MB.
            double fileSizeMB = Math.Round(file.Length / (1024.0 * 1024.0));

            switch (fileType)
            {
                case FileTypeEnums.Photo:
                    if (fileSizeMB < 10)
                    {
                        string[] formats = new string[] { ".jpg", ".png", ".gif", ".jpeg" };
                        string extension = Path.GetExtension(file.FileName);

                        // The extension comparison is case-sensitive, so "photo.JPG" fails, and
                        // the content type only has to contain "image".
                        if (file.ContentType.Contains("image") && formats.Contains(extension))
                        {
                            isValid = true;
                            msg = ResponseMessageEnum.FileValid;
                        }
                        else
                        {
                            msg = ResponseMessageEnum.InvalidFileFormat;
                        }
                    }
                    else
                    {
                        msg = ResponseMessageEnum.FileTooBig;
                    }
                    break;

                // QR code and form files pass with no size or format check. Any other enum value
                // returns false with msg left as Exception.
                case FileTypeEnums.QRcode:
                    isValid = true;
                    msg = ResponseMessageEnum.FileValid;
                    break;
                case FileTypeEnums.form:
                    isValid = true;
                    msg = ResponseMessageEnum.FileValid;
                    break;
            }
            return isValid;

        }
        #endregion


    }
}
