/*
 * Issues JWTs signed with HMAC-SHA256. RequestToken decrypts a session token with the configured
 * key and IV and parses it as JSON into SessionTokenModel. It checks the token's time through
 * Engine.DateUtil and confirms that an admin or client with the given Id exists. It then returns a
 * 2-minute token with claims read from that user's record; any failed step returns Unauthorized
 * with SessionDoesNotExist. CreateRegisterSession returns a 120-minute token with an email and URL
 * code and no database lookup. Every token uses the configured issuer and the audience "fe".
 */
using E_KYC.API.Extensions;
using E_KYC.API.ViewModel;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Entity;
using E_KYC.DAL.Enum;
using E_KYC.DAL.Models;
using E_KYC.DAL.Settings;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

using Mapster;

using Newtonsoft.Json;

using Serilog;

using SqlSugar;

using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

using Engine;

namespace E_KYC.API.Services
{
    public class TokenService : BaseService, ITokenService
    {
        private readonly JwtSetting _jwtSetting;
        private readonly BaseSetting _baseSetting;

        public TokenService(ISugarUnitOfWork<DbContext> context, IHttpContextAccessor httpContextAccessor,
            IOptions<JwtSetting> option, 
            IOptions<BaseSetting> baseSetting
            ) : base(context, httpContextAccessor)
        {
            _jwtSetting = option.Value;
            _baseSetting = baseSetting.Value;
        }

        public async Task<ContentResponseModel<string>> RequestToken(TokenRequestModel request)
        {
            ContentResponseModel<string> resp = new ContentResponseModel<string>();
            bool isTimeValid = true;

            // Uses the same EncryptionKey and EncryptionIV as the super admin password encryption
            // in InitialService; an empty or null result goes straight to the Unauthorized
            // response.
            var token = request.SessionToken.DecryptBase64(_baseSetting.EncryptionKey, _baseSetting.EncryptionIV);

            if (!string.IsNullOrEmpty(token))
            {
                var data = JsonConvert.DeserializeObject<SessionTokenModel>(token);
                if (data != null)
                {
                    // The session's dt value must pass Engine.DateUtil.CheckTimeSpanMiliSecond
                    // with 540, or the request ends as Unauthorized.
                    isTimeValid = Engine.DateUtil.CheckTimeSpanMiliSecond(data.dt, 540);
                    if (isTimeValid)
                    {
                        var result = false;
                        // An Id that does not parse as a Guid, or a RoleType other than Admin or
                        // Client, leaves result false.
                        if (Guid.TryParse(data.Id, out var sessionUserId))
                        {
                            switch (data.RoleType)
                            {
                                case RoleTypeEnum.Admin:
                                    result = await _context.Db.Queryable<TblAdmin>().AnyAsync(x => x.Id == sessionUserId);
                                    break;

                                case RoleTypeEnum.Client:
                                    result = await _context.Db.Queryable<TblClient>().AnyAsync(x => x.Id == sessionUserId);
                                    break;
                            }
                        }

                        if (result)
                        {
                            // Claims come from a second, synchronous lookup of the same user; the
                            // default arm yields an empty string, but result can only be true for
                            // Admin or Client.
                            resp = new ContentResponseModel<string>
                            {
                                Status = ResponseStatusEnum.OK,
                                Message = "Success",
                                Data = data.RoleType switch
                                {
                                    RoleTypeEnum.Admin => GenerateJWTToken(GetAdminClaims(data.Id, _context), 2, "fe"),
                                    RoleTypeEnum.Client => GenerateJWTToken(GetCustomerClaims(data.Id, _context), 2, "fe"),
                                    _ => "",
                                }
                            };

                            return resp;
                        }
                    }
                }
            }

            // Every failed step ends here: a token that will not decrypt, a null deserialization,
            // a failed time check, a bad Id, an unknown role or no matching user.
            resp.Status = ResponseStatusEnum.Unauthorized;
            resp.ErrorCode = APIErrorCode.SessionDoesNotExist;
            resp.Message = "Session unavailable";

            return resp;
        }

        /// <summary>
        /// Nothing is awaited, so the token is built synchronously and returned as a completed
        /// task.
        /// </summary>
        public async Task<string> CreateRegisterSession(string email, string urlCode)
        {
            return GenerateJWTToken(GetRegisterClaims(email, urlCode), 120, "fe");
        }

        private string GenerateJWTToken(List<Claim> claims, int expiryInMinutes = 2, string audience = "fe")
        {
            // The key bytes are the ASCII encoding of the configured key string. Expires and
            // IssuedAt both come from UtcNow, so a token lasts exactly expiryInMinutes; for
            // example, 2 gives a token valid for two minutes after issue.
            var key = Encoding.ASCII.GetBytes(_jwtSetting.Key);
            var securityKey = new SymmetricSecurityKey(key);
            var creds = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.AddMinutes(expiryInMinutes),
                Issuer = _jwtSetting.Issuer,
                Audience = audience,
                IssuedAt = DateTime.UtcNow,
                SigningCredentials = creds
            };

            var tokenHandler = new JwtSecurityTokenHandler();
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }
        /// <summary>
        /// Registration tokens put the URL code in sub and set amr to Register, which sets them
        /// apart from the Administrator and Client values used in login tokens.
        /// </summary>
        static private List<Claim> GetRegisterClaims(string email, string urlCode)
        {
            return new List<Claim>()
            {
                new Claim("email", email),
                new Claim("sub", urlCode),
                new Claim("amr", "Register"),
            };
        }

        /// <summary>
        /// Looks up the admin again by Id. jti holds the admin Id and sid the GroupId, while sub
        /// and email fall back to an empty string when Email is null.
        /// </summary>
        static private List<Claim> GetAdminClaims(string uid, ISugarUnitOfWork<DbContext> context)
        {
            var entity = context.Db.Queryable<TblAdmin>().First(x => x.Id == new Guid(uid));
            return new List<Claim>()
            {
                new Claim("jti",entity.Id.ToString()),
                new Claim("sub",  entity.Email ?? ""),
                new Claim("sid",  entity.GroupId.ToString()),
                new Claim("email",  entity.Email ?? ""),
                new Claim("given_name",  entity.Username),
                new Claim("name",  entity.Name),
                new Claim("amr", "Administrator"),
            };
        }

        /// <summary>
        /// Client tokens use the email for sub, email and given_name, leave sid empty, put FullName
        /// in name and set amr to Client.
        /// </summary>
        static private List<Claim> GetCustomerClaims(string uid, ISugarUnitOfWork<DbContext> context)
        {
            var entity = context.Db.Queryable<TblClient>().First(x => x.Id == new Guid(uid));
            return new List<Claim>()
            {
                new Claim("jti",entity.Id.ToString()),
                new Claim("sub",  entity.Email),
                new Claim("sid",  ""),
                new Claim("email",  entity.Email),
                new Claim("given_name",  entity.Email),
                new Claim("name",  entity.FullName),
                new Claim("amr", "Client"),
            };
        }
    }
}
