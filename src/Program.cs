/*
 * Boots the API. It registers the PostgreSQL context, HTTP helpers, controllers and application
 * services, lets SelletorModule add its own services, and configures JWT bearer authentication and
 * a per-address rate limit. After Build it applies migrations, seeds built-in role permission rows
 * and awaits SelletorModule initialization. It then wires the middleware and serves, so migration
 * and seeding finish before any request is accepted.
 */
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Ixdezo.Api.Selletor;
using Ixdezo.Api.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

// Connection string "Default" comes from configuration, and AddDbContext registers the context as
// scoped.
builder.Services.AddDbContext<AppDbContext>(o => o.UseNpgsql(config.GetConnectionString("Default")));
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
// IgnoreCycles writes null where an object would reappear in its own serialization path, so
// entities with two-way navigations can be returned without a cycle exception.
builder.Services.AddControllers()
    .AddJsonOptions(o => o.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);

builder.Services.AddScoped<Ixdezo.Api.Services.PermissionService>();
builder.Services.AddScoped<SmsService>();
// Singletons share one instance across all requests for the whole app lifetime, while the scoped
// services here are created once per request scope.
builder.Services.AddSingleton<NotificationService>();
builder.Services.AddScoped<BackupService>();
builder.Services.AddHostedService<BackupWorker>();
builder.Services.AddSingleton<CryptoProService>();
builder.Services.AddScoped<SignatureJournalService>();
builder.Services.AddScoped<Ixdezo.Api.Services.SigningService>();
builder.Services.AddScoped<Ixdezo.Api.Services.ActSigningService>();
// Runs on the builder, so it must stay before builder.Build(); services cannot be added after the
// container is built.
SelletorModule.RegisterServices(builder);

// Tokens are checked against the configured issuer, audience and symmetric key. A missing Jwt:Key
// makes GetBytes throw when these options are first built, not when they are registered.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = config["Jwt:Issuer"],
        ValidAudience = config["Jwt:Audience"],
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["Jwt:Key"]!)),
    });
builder.Services.AddAuthorization();
// Политика "auth" (вход и двухфакторное подтверждение): не больше 100 запросов в минуту с одного адреса
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each remote IP gets its own fixed one-minute window of 100 permits, so the 101st request
    // from one address inside a window gets 429. Requests with no known address all share the
    // empty-string partition.
    o.AddPolicy("auth", http => RateLimitPartition.GetFixedWindowLimiter(
        http.Connection.RemoteIpAddress?.ToString() ?? "",
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 100, Window = TimeSpan.FromMinutes(1) }));
});

var app = builder.Build();

// A scope is needed to resolve the scoped AppDbContext outside a request. MigrateAsync runs before
// seeding so the permission table exists.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    await db.Database.MigrateAsync();

    // Встроенные роли (PermissionsController.BuiltInRoles): UsersController назначает только роли, у которых есть строка прав
    var builtIn = new[]
    {
        new RolePermissions { Role = "superadmin", Label = "Системный администратор",
            ClientsView = true, ClientsCreate = true, ClientsEdit = true, ClientsDelete = true,
            ContractsView = true, ContractsCreate = true, ContractsEdit = true, ContractsDelete = true,
            RouteSheetsView = true, RouteSheetsCreate = true, RouteSheetsEdit = true, RouteSheetsDelete = true,
            SelletorView = true, SelletorCreate = true, SelletorEdit = true, SelletorDelete = true,
            TemplatesView = true, TemplatesEdit = true, SettingsView = true, UsersView = true, UsersEdit = true,
            AuditView = true, BackupsView = true, BackupsManage = true, PermissionsEdit = true, DataCorrection = true },
        new RolePermissions { Role = "admin", Label = "Администратор отделения",
            ClientsView = true, ClientsCreate = true, ClientsEdit = true, ClientsDelete = true,
            ContractsView = true, ContractsCreate = true, ContractsEdit = true, ContractsDelete = true,
            RouteSheetsView = true, RouteSheetsCreate = true, RouteSheetsEdit = true, RouteSheetsDelete = true,
            SelletorView = true, SelletorCreate = true, SelletorEdit = true, SelletorDelete = true,
            TemplatesView = true, TemplatesEdit = true, SettingsView = true, UsersView = true, UsersEdit = true,
            AuditView = true, BackupsView = true },
        new RolePermissions { Role = "head", Label = "Заведующий отделением",
            ClientsView = true, ClientsCreate = true, ClientsEdit = true,
            ContractsView = true, ContractsCreate = true, ContractsEdit = true,
            RouteSheetsView = true, RouteSheetsCreate = true, RouteSheetsEdit = true,
            SelletorView = true, SelletorCreate = true, SelletorEdit = true, TemplatesView = true, AuditView = true },
        new RolePermissions { Role = "employee", Label = "Сотрудник",
            ClientsView = true, ClientsCreate = true, ClientsEdit = true, ContractsView = true, ContractsCreate = true,
            RouteSheetsView = true, RouteSheetsEdit = true, SelletorView = true, SelletorCreate = true },
    };
    // Adds only roles that have no row yet, so edited permissions survive restarts and reruns
    // create no duplicates. Every addition is written by the single SaveChangesAsync that follows.
    foreach (var rp in builtIn)
        if (!await db.RolePermissionsSet.AnyAsync(r => r.Role == rp.Role))
            db.RolePermissionsSet.Add(rp);
    await db.SaveChangesAsync();
}
// Runs after the main migration and seed and is awaited, so an exception here stops startup before
// the app serves.
await SelletorModule.InitializeAsync(app);

app.UseAuthentication();
// Sits between authentication and authorization, so it runs after the request's user is
// established and before access is decided; moving it changes what either step sees.
app.UseMiddleware<SelletorAuthBridge>();
app.UseAuthorization();
// "auth" is a named policy, so it limits only endpoints that request it by name.
app.UseRateLimiter();
app.MapControllers();

app.Run();
