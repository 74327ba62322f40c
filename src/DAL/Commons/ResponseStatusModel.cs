/*
 * Names HTTP 200 as a shared Successful constant for DAL code.
 */
using Microsoft.AspNetCore.Http;

namespace E_KYC.DAL.Commons;

public static class ResponseStatusModel
{
    public const int Successful = StatusCodes.Status200OK;
}
