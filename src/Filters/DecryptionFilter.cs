/*
 * A resource filter, registered in Program, that runs before model binding. It reads the whole
 * request body, decrypts it with the configured key and IV, and puts a new stream of the plain
 * JSON in its place for the input formatter.
 */
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;
using Engine;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using System.Text;
using System.Text.Json;

namespace E_KYC.API.Filters;

/// <summary>
/// Turns the encrypted text body into the JSON that model binding reads; a body that does not
/// decrypt gets the encrypted 400 answer. Requests without a body pass untouched.
/// </summary>
public class DecryptionFilter : IAsyncResourceFilter
{
    private readonly BaseSetting _baseSetting;

    public DecryptionFilter(IOptions<BaseSetting> option)
    {
        _baseSetting = option.Value;
    }

    public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
    {
        var request = context.HttpContext.Request;
        // Disposing the reader also closes the original body stream, so the body has to be
        // replaced below even when it is empty.
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var body = (await reader.ReadToEndAsync()).Trim();

        if (body.Length > 0)
        {
            var json = AESUtil.DecryptBase64(body, _baseSetting.EncryptionKey, _baseSetting.EncryptionIV);
            // DecryptBase64 returns an empty string on any failure, so bad Base64, a wrong key,
            // and ciphertext of empty text all end up here.
            if (string.IsNullOrEmpty(json))
            {
                var response = new BaseResponseModel { Status = ResponseStatusEnum.BadRequest, ErrorCode = APIErrorCode.InvalidRequest, Message = "Invalid request body" };
                // Setting Result ends the pipeline without calling next. The error is sent as
                // Web-option JSON, encrypted with the same key and IV.
                context.Result = new ContentResult
                {
                    Content = AESUtil.EncryptBase64(JsonSerializer.Serialize(response, JsonSerializerOptions.Web), _baseSetting.EncryptionKey, _baseSetting.EncryptionIV),
                    ContentType = "text/plain",
                };
                return;
            }

            body = json;
        }

        // Also runs for an empty body, because the original stream has already been read and
        // closed.
        request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        await next();
    }
}
