/*
 * Fixed English texts for a response's Message; changing one changes what clients read.
 */
namespace E_KYC.DAL.Models;

public static class ResponseMessage
{
    public const string Success = "Success";
    public const string Created = "Created";
    public const string UsernameHasUsed = "Username has been used";
    public const string AccessRightNotFound = "Access right not found";
    public const string InvalidToken = "Invalid token";
}
