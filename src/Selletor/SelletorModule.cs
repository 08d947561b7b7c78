/*
 * Registers the Selletor database context, per-request services, shared singletons and a
 * background service with the application's dependency injection container.
 */
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor;

public static partial class SelletorModule
{
    public static void RegisterServices(WebApplicationBuilder builder)
    {
        // Both the context and its options are scoped, so each request gets its own context on the
        // "Selletor" PostgreSQL connection string.
        builder.Services.AddDbContext<SelletorDbContext>(opt =>
            opt.UseNpgsql(builder.Configuration.GetConnectionString("Selletor")),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        builder.Services.AddScoped<PermissionService>();
        builder.Services.AddScoped<AuditService>();
        builder.Services.AddScoped<SigningService>();
        builder.Services.AddScoped<ActSigningService>();
        builder.Services.AddScoped<AdjustmentService>();
        // These are created once and shared by all requests.
        builder.Services.AddSingleton<IxdezoConversionService>();
        builder.Services.AddSingleton<TemplateDocxService>();
        builder.Services.AddSingleton<DocumentGeneratorService>();
        builder.Services.AddSingleton<ReportExportService>();
        // The host starts this when the application starts.
        builder.Services.AddHostedService<AutoBackupService>();
    }
}
