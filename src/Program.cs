/*
 * Configures and starts the API. It binds the settings sections named after their classes, and
 * registers a shared SqlSugar MySQL unit of work, a Redis connection and the scoped services. It
 * also sets up JWT bearer authentication and permission-based authorization. Before it serves
 * requests, it migrates the database and seeds the super admin.
 */
using E_KYC.API.Authorization;
using E_KYC.API.Filters;
using E_KYC.API.Services;
using E_KYC.DAL.DbContext;
using E_KYC.DAL.Settings;
using FluentValidation;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using SqlSugar;
using StackExchange.Redis;
using System.Text;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseSerilog((context, logger) => logger.ReadFrom.Configuration(context.Configuration));

builder.Services.Configure<BaseSetting>(builder.Configuration.GetSection(nameof(BaseSetting)));
builder.Services.Configure<JwtSetting>(builder.Configuration.GetSection(nameof(JwtSetting)));
// Read here as well as bound, because the bearer options below capture its Key and Issuer; a
// missing section makes Get return null.
var jwtSetting = builder.Configuration.GetSection(nameof(JwtSetting)).Get<JwtSetting>()!;

// One SqlSugarClient is shared by all requests; IsAutoCloseConnection closes the connection after
// each operation.
builder.Services.AddSingleton<ISugarUnitOfWork<DbContext>>(new SugarUnitOfWork<DbContext>(new SqlSugarClient(new ConnectionConfig
{
    ConnectionString = builder.Configuration.GetConnectionString("EKYC"),
    DbType = DbType.MySql,
    IsAutoCloseConnection = true,
})));
// The factory connects on the first resolve of the multiplexer, and that one connection is then
// shared.
builder.Services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(builder.Configuration.GetConnectionString("Redis")!));
builder.Services.AddScoped<IRedisRepository, RedisRepository>();

builder.Services.AddScoped<IInitialService, InitialService>();
builder.Services.AddScoped<IAuthService, AuthService>();
builder.Services.AddScoped<ITokenService, TokenService>();
builder.Services.AddScoped<IAdminService, AdminService>();
builder.Services.AddScoped<IAdminGroupService, AdminGroupService>();
builder.Services.AddScoped<IAuditTrailsService, AuditTrailsService>();
builder.Services.AddScoped<INotifyService, NotifyService>();
builder.Services.AddScoped<IClientService, ClientService>();
builder.Services.AddScoped<IVerifyService, VerifyService>();
// Registered as a service so it can be resolved with its IOptions dependency.
builder.Services.AddScoped<DecryptionFilter>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddValidatorsFromAssemblyContaining<Program>();

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        // Keeps claim names such as jti, amr and sid exactly as issued, because ClaimsExtensions
        // and the policies below read them by those names.
        options.MapInboundClaims = false;
        // A token passes only if its issuer is the configured one, its audience is fe, and it is
        // signed with the key's ASCII bytes; its name and role are read from the name and amr
        // claims.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = jwtSetting.Issuer,
            ValidAudience = "fe",
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwtSetting.Key)),
            NameClaimType = "name",
            RoleClaimType = "amr",
        };
    });
builder.Services.AddAuthorization(options =>
{
    // Each role policy requires the amr claim to equal that role's name.
    options.AddPolicy(AuthRoleName.Admin, policy => policy.RequireClaim("amr", AuthRoleName.Admin));
    options.AddPolicy(AuthRoleName.Client, policy => policy.RequireClaim("amr", AuthRoleName.Client));
});
// Replaces the default policy provider as a singleton, while the permission handler is created per
// request.
builder.Services.AddSingleton<IAuthorizationPolicyProvider, PermissionAuthorizationPolicyProvider>();
builder.Services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();

builder.Services.AddControllers(options =>
    {
        // DecryptionFilter leaves JSON in the text/plain body.
        options.InputFormatters.OfType<SystemTextJsonInputFormatter>().First().SupportedMediaTypes.Add("text/plain");
    })
    .ConfigureApiBehaviorOptions(options => options.SuppressModelStateInvalidFilter = true);

var app = builder.Build();

// A scope of its own is needed because the service is scoped. Migration runs before the super
// admin is seeded, and both finish before the app starts listening.
using (var scope = app.Services.CreateScope())
{
    var initialService = scope.ServiceProvider.GetRequiredService<IInitialService>();
    initialService.BeginMigration();
    await initialService.InitSuperAdmin();
}

// Authentication must run before authorization, so that policies see the user taken from the
// token.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program
{
}
