/*
 * Constants for responses: HTTP status numbers taken from ASP.NET Core's StatusCodes, the error
 * codes that BaseResponseModel.ErrorCode carries, file-check message keys, and content types for
 * report files. Several names share one value, so a response's Status never shows which name set
 * it.
 */
using Microsoft.AspNetCore.Http;

namespace E_KYC.DAL.Enum;

/// <summary>
/// The HTTP codes that a response model carries in its Status.
/// </summary>
public static class ResponseStatusEnum
{
    public const int OK = StatusCodes.Status200OK;
    /// <summary>
    /// Same 200 as OK; the two names can be swapped without changing any response.
    /// </summary>
    public const int Success = StatusCodes.Status200OK;
    public const int Created = StatusCodes.Status201Created;
    public const int BadRequest = StatusCodes.Status400BadRequest;
    public const int Unauthorized = StatusCodes.Status401Unauthorized;
    public const int Forbidden = StatusCodes.Status403Forbidden;
    public const int NotFound = StatusCodes.Status404NotFound;
    public const int ServerError = StatusCodes.Status500InternalServerError;
    /// <summary>
    /// ServerError, InternalServerError and InternalError are all 500.
    /// </summary>
    public const int InternalServerError = StatusCodes.Status500InternalServerError;
    public const int InternalError = StatusCodes.Status500InternalServerError;
}

/// <summary>
/// Result codes of the newer services; the same HTTP codes as <see cref="ResponseStatusEnum"/>.
/// </summary>
public static class APIResult
{
    public const int Success = StatusCodes.Status200OK;
    public const int ValidationError = StatusCodes.Status400BadRequest;
    public const int NotFound = StatusCodes.Status404NotFound;
    public const int Error = StatusCodes.Status500InternalServerError;
}

public enum APIErrorCode
{
    /// <summary>
    /// Codes start at 1000 and each later member adds one, so GENERAL_ERROR is 1001 and ServerError
    /// 1002. Inserting or removing a member shifts every later value, which changes codes already
    /// sent to clients or stored.
    /// </summary>
    GeneralError = 1000,
    GENERAL_ERROR,
    ServerError,
    InternalServerError,
    INTERNAL_SERVER_ERROR,
    SystemInternalError,
    SYS_INTERNAL_ERR,
    DatabaseError,
    InvalidRequest,
    InvalidInput,
    InvalidFieldValue,
    PARAM_INVALID,
    InvalidUser,
    InvalidVerifyOrToken,
    SessionDoesNotExist,
    DataNotFound,
    RecordNotFound,
    NotExist,
    ClientNotFound,
    USER_ID_NOT_FOUND,
    USR_NOT_FOUND,
    AccountNotFoundOrVerify,
    EMAIL_ALREADY_EXIST,
    USER_INUSE,
    INVALID_ADM_GROUP,
    GroupNameAlreadyExist,
    AccessRightInvalid,
    VerificationLinkExpired,
    SYS_LINK_EXPIRED,
    WrongFileType,
}

public enum ResponseMessageEnum
{
    Exception,
    FileValid,
    InvalidFileFormat,
    FileTooBig,
}

/// <summary>
/// Content types of report files.
/// </summary>
public static class ApplicationType
{
    /// <summary>
    /// Content type of .docx files; WORD below is for the older .doc format.
    /// </summary>
    public const string WORD_X = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    public const string WORD = "application/msword";
}
