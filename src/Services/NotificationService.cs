/*
 * Finds signed contracts whose latest closed route sheet closes between now and a given number of
 * days ahead, returning them as ExpiringContract rows with the largest day count first. Each call
 * opens its own dependency-injection scope for a database context, loads every signed contract
 * with its client and department, then queries route sheets separately for each contract.
 */
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;

namespace Ixdezo.Api.Services;

public class NotificationService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<NotificationService> _logger;

    public NotificationService(IServiceScopeFactory scopeFactory, ILogger<NotificationService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<List<ExpiringContract>> GetExpiringContractsAsync(int daysAhead = 7)
    {
        // The context lives only as long as this scope and is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var threshold = DateTime.UtcNow.AddDays(daysAhead);

        var contracts = await db.Contracts
            .Include(c => c.Client)
            .Include(c => c.Department)
            .Where(c => c.Status == "signed")
            .ToListAsync();

        var result = new List<ExpiringContract>();
        foreach (var contract in contracts)
        {
            // One extra database query per signed contract.
            var routes = await db.RouteSheets
                .Where(r => r.ContractId == contract.Id)
                .ToListAsync();

            var route = routes
                .Where(r => r.ClosedAt != null)
                .OrderByDescending(r => r.ClosedAt)
                .FirstOrDefault();

            // Contracts with no closed route sheet are skipped entirely.
            if (route == null) continue;
            var closedAt = route.ClosedAt!.Value;
            // TimeSpan.Days truncates toward zero: a close time 2 days 23 hours ahead gives 2, and
            // one 10 hours in the past gives 0, so it still passes the range check below.
            var daysLeft = (closedAt - DateTime.UtcNow).Days;

            if (daysLeft <= daysAhead && daysLeft >= 0)
            {
                result.Add(new ExpiringContract
                {
                    ContractId = contract.Id,
                    ContractNumber = contract.ContractNumber,
                    ClientFullName = contract.Client != null
                        ? $"{contract.Client.LastName} {contract.Client.FirstName} {contract.Client.MiddleName}"
                        : "",
                    DepartmentName = contract.Department?.Name ?? "",
                    ClosedAt = closedAt,
                    DaysUntilExpiry = daysLeft
                });
            }
        }

        // Descending order puts contracts furthest from their close date first.
        return result.OrderByDescending(c => c.DaysUntilExpiry).ToList();
    }
}

public class ExpiringContract
{
    public int ContractId { get; set; }
    public string ContractNumber { get; set; } = "";
    public string ClientFullName { get; set; } = "";
    public string DepartmentName { get; set; } = "";
    public DateTime ClosedAt { get; set; }
    public int DaysUntilExpiry { get; set; }
}
