/*
 * Base types for every request and response. BaseModel serializes itself with Newtonsoft.Json, and
 * BaseRequestModel adds the envelope fields. ListRequestModel adds search, date range, paging and
 * sorting. The response types wrap a status, a message and an error code around one item or a page
 * of items.
 */
using E_KYC.DAL.Enum;
using Newtonsoft.Json;

namespace E_KYC.DAL.Models;

public class BaseModel
{
    public string ToJson() => JsonConvert.SerializeObject(this);
}

/// <summary>
/// The envelope every request carries.
/// </summary>
public class BaseRequestModel : BaseModel
{
    public string? Cmd { get; set; }
    public string? SeqNo { get; set; }
    public string? Signature { get; set; }
    /// <summary>
    /// A long, not a System.TimeSpan, despite the name.
    /// </summary>
    public long TimeSpan { get; set; }
}

/// <summary>
/// A request whose <see cref="Data"/> holds the JSON of the inner request (files inside are data URIs).
/// </summary>
public class FileTransferRequestModel : BaseRequestModel
{
    public string? Data { get; set; }
}

public class ListRequestModel : BaseRequestModel
{
    public string? SearchKey { get; set; }
    public DateOnly? FromDate { get; set; }
    public DateOnly? ToDate { get; set; }
    /// <summary>
    /// Defaults when omitted: page 1, 10 rows, OrderBy Id (the zero sort key) and SortType Desc.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    public bool All { get; set; }
    public SortOrderEnum OrderBy { get; set; }
    public SortTypeEnum SortType { get; set; } = SortTypeEnum.Desc;
}

public class BaseResponseModel
{
    public int Status { get; set; }
    public string? Message { get; set; }
    public APIErrorCode? ErrorCode { get; set; }

    /// <summary>
    /// SUCCESS is 200, the same value as ResponseStatusEnum.OK.
    /// </summary>
    public static class BaseStatus
    {
        public const int SUCCESS = Microsoft.AspNetCore.Http.StatusCodes.Status200OK;
    }
}

public class ContentResponseModel<T> : BaseResponseModel
{
    public T? Data { get; set; }

    public ContentResponseModel() { }

    public ContentResponseModel(int status, string? message, T? data, APIErrorCode? errorCode = null)
    {
        Status = status;
        Message = message;
        Data = data;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Leaves Message and Data null, for error answers that carry only a status and a code.
    /// </summary>
    public ContentResponseModel(int status, APIErrorCode errorCode)
    {
        Status = status;
        ErrorCode = errorCode;
    }
}

public class ListResponseModel<T> : BaseResponseModel
{
    public List<T> Data { get; set; } = [];
    /// <summary>
    /// Set separately from Data, so it isn't tied to Data.Count.
    /// </summary>
    public int Total { get; set; }
}
