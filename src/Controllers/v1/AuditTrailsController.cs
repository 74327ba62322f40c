/*
 * Serves audit-trail records: an internal add action, a paged list that returns an encrypted
 * string like the other controllers, and an Excel export over GET. The list and add actions follow
 * the log, CheckValidation, service, EncryptResponseString pattern. The export carries
 * [AllowAnonymous], which overrides the class-level [Authorize]. Instead, it checks a token passed
 * in the query string with VerifyToken. It then fetches one page of up to 500 records, builds a
 * DataTable that ClosedXML turns into a worksheet, records an audit entry for the export itself
 * and returns the workbook bytes as an .xlsx file.
 */
using E_KYC.DAL.Enum;
using E_KYC.API.Authorization;
using E_KYC.API.Filters;
using E_KYC.API.Services;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using ClosedXML.Excel;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Serilog;
using System.Data;
using System.IdentityModel.Tokens.Jwt;

namespace E_KYC.API.Controllers.v1
{
    /// <summary>
    /// 稽核日誌
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [ServiceFilter(typeof(DecryptionFilter))]
    public class AuditTrailsController : BaseController
    {
        /// <summary>
        /// Used both for reading records and for writing the audit entry produced by an export.
        /// </summary>
        private readonly IAuditTrailsService _auditTrailsService;
        /// <summary>
        /// Hands the bound BaseSetting value to BaseController, which supplies CheckValidation,
        /// EncryptResponseString and VerifyToken.
        /// </summary>
        public AuditTrailsController(IOptions<BaseSetting> option, IAuditTrailsService auditTrailsService) : base(option.Value)
        {
            _auditTrailsService = auditTrailsService;
        }

        /// <summary>
        /// 新增稽核紀錄
        /// </summary>
        /// <response code="201">建立成功</response>
        /// <response code="200">內部要求建立</response>
        /// <returns></returns>
        [HttpPost("Add")]
        [WithPermission(AdminPermission.AdminLoginRecord)]
        private async Task<string> AddAuditTrails(AddAuditTrailRequestModel request, [FromServices] IValidator<AddAuditTrailRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(AddAuditTrails), request);

            // Uses the injected FluentValidation validator for AddAuditTrailRequestModel; only a
            // Status of 200 lets the entry reach the service.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(AddAuditTrails), validator);
            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // The same service method is called directly by ExportAuditTrail to log the
                // export.
                var response = await _auditTrailsService.AddAuditTrails(request);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(AddAuditTrails), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(AddAuditTrails), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// 稽核紀錄
        /// </summary>
        /// <remarks>
        /// 
        /// ```
        /// POST
        /// {
        ///     "searchKey":"testaccountname",   //搜尋關鍵字
        ///     "fromDate":"2025-01-31",         //資料的起始日期(含)
        ///     "toDate":"2025-01-31",           //資料的結束日期(含)
        ///     "page":1,                       //目前頁數
        ///     "pageSize":10                   //每頁筆數
        /// }
        /// ```
        ///
        /// 回覆
        /// {
        ///     "totalPages":1, //總頁數
        ///     "totalCount":1, //總數
        ///     "page":1,       //目前頁數
        ///     "pageSize":10,   //每頁數量
        ///     "data":[
        ///         {
        ///             "actionTypes":1, //(1: web後台, 2: web前台, 3: app)
        ///             "actionCode":301, //(300:登出, 318:修改管理員頭貼)
        ///             "action":"修改管理員頭貼", //(300:登出, 318:修改管理員頭貼)
        ///             "userRole":3, //(1:一般會員, 2:管理員, 3:系統管理員)
        ///             "referenceID":null, //對應到retailer, lp, admin account等資料表的referenceID
        ///             "referenceCode":null, //對應到retailer, lp, admin account等資料表的referenceCode
        ///             "description":"404tn2uiqpN3nbDXvt0Qg==", //描述操作行為
        ///             "userName":"使用者名稱", //使用者名稱(e.g. retailer username, lp username, admin username)
        ///             "fullName":"content management admin", //使用者全名(e.g. retailer fullName, admin fullName)
        ///             "deviceToken":null, //客戶端設備之裝置識別碼, if actionTypes is not 3, then deviceToken is null
        ///             "ipAddress":"操作IP", //操作IP
        ///             "createDate":"2025-01-31T02:29:18.627Z" //操作時間
        ///         }
        ///     ]
        /// }
        /// </remarks>
        /// <param name="request">查詢稽核紀錄需要付上的參數</param>
        /// <param name="validator">請求驗證器</param>
        /// <returns></returns>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [Consumes("text/plain")]
        [Produces("text/plain")]
        [HttpPost("List")]
        [WithPermission(AdminPermission.AdminLoginRecord)]
        public async Task<string> AuditTrailList(GetAuditTrailsRequestModel request, [FromServices] IValidator<ListRequestModel> validator)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(AuditTrailList), request);

            // A Status of 200 from CheckValidation is required before the service is queried.
            BaseResponseModel validationResponse = CheckValidation(request, nameof(AuditTrailList));

            if (validationResponse.Status == StatusCodes.Status200OK)
            {
                // The list passes true as the second argument, while the export passes false; the
                // service decides what that flag changes.
                var response = await _auditTrailsService.AuditTrails(request, true);
                Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(AuditTrailList), response);

                return EncryptResponseString(response);
            }

            Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(AuditTrailList), validationResponse);

            return EncryptResponseString(validationResponse);
        }

        /// <summary>
        /// Because of AllowAnonymous, no bearer header is needed here; the token arrives as the
        /// token query parameter and VerifyToken alone gates the download.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("Export")]
        [WithPermission(AdminPermission.AdminLoginRecord)]
        public async Task<IActionResult> ExportAuditTrail(string token,DateOnly? sd, DateOnly? td, string sk)
        {
            Log.Information("[{@Controller}][{@Method}][Request] {@Request}", nameof(AdminController), nameof(ExportAuditTrail), new { sd, td, sk });

            // Item1 is the pass/fail flag; Item2 is carried into the export's audit entry as its
            // SecurityToken.
            var check = VerifyToken(token);
            if (check.Item1)
            {
                // The query parameters map onto the same model as the list endpoint, fixed to page
                // 1 with a page size of 500 and All set to false.
                GetAuditTrailsRequestModel getdata = new()
                {
                    All = false,
                    FromDate = sd,
                    ToDate = td,
                    Page = 1,
                    PageSize = 500,
                    SearchKey = sk
                };

                var response = await _auditTrailsService.AuditTrails(getdata, false);
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                // Missing dates fall back to fixed words: with neither sd nor td given, the name
                // is "Init-Current_AuditTrail.xlsx".
                var fileName = $"{sd?.ToString("yyyyMMdd") ?? "Init"}" + "-" + $"{td?.ToString("yyyyMMdd") ?? "Current"}" + "_AuditTrail.xlsx";

                using (var workbook = new XLWorkbook())
                {
                    // The table name becomes the worksheet name, and the five columns must stay in
                    // the same order as the values added per row.
                    DataTable dataTable = new DataTable($"Audit Trail");
                    dataTable.Columns.Add("No.", typeof(int));
                    dataTable.Columns.Add("Username", typeof(string));
                    dataTable.Columns.Add("Ip", typeof(string));
                    dataTable.Columns.Add("Description", typeof(string));
                    dataTable.Columns.Add("Date", typeof(string));

                    // The No. column is one-based, so the first record is numbered 1.
                    for (int i = 0; i < response.Data.Count; i++)
                    {
                        // SpecifyKind only relabels CreateDate as UTC without shifting it, and
                        // ToOffset then moves it to +08:00; a stored 14:05:00 prints as "10:05:00
                        // PM GMT+08:00", because "hh tt" gives 12-hour time.
                        dataTable.Rows.Add(i + 1, response.Data[i].Username, response.Data[i].IpAddress, response.Data[i].Description, new DateTimeOffset(DateTime.SpecifyKind(response.Data[i].CreateDate, DateTimeKind.Utc)).ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd, hh:mm:ss tt 'GMT'zzz"));
                    }

                    // ClosedXML builds the sheet from the DataTable, using the column names as the
                    // header row.
                    var worksheet = workbook.Worksheets.Add(dataTable);

                    using (var stream = new MemoryStream())
                    {
                        // The export is itself recorded as a web action by a system user before
                        // the file is written; if this call throws, no file is returned.
                        AddAuditTrailRequestModel addAuditTrailRequest = new AddAuditTrailRequestModel
                        {
                            ActionType = ActionTypeEnum.Web,
                            Action = ActionEnum.ExportList,
                            SecurityToken = check.Item2,
                            Role = UserTypeEnum.System,
                            Description = $"Export Audit Trails"
                        };
                        await _auditTrailsService.AddAuditTrails(addAuditTrailRequest);
                        Log.Information("[{@Controller}][{@Method}][Response] {@Response}", nameof(AdminController), nameof(ExportAuditTrail), response);

                        // The bytes are copied with ToArray while the stream and workbook are
                        // still open, so they remain valid after both using blocks dispose them.
                        workbook.SaveAs(stream);
                        return File(stream.ToArray(), contentType, fileName);
                    }
                }
            }

            // Reached only when VerifyToken reports failure; no records are read and no audit
            // entry is written.
            return Forbid();
        }
    }
}
