/*
 * Serves signed-in users read-only dashboard figures about contracts, clients, departments, route
 * sheets, procedures and signers. Each action runs its queries one after another against the
 * single injected AppDbContext and returns the results as one anonymous object with 200 OK.
 * GetStats covers the whole database. GetTrends sorts recent contracts into daily buckets and
 * works out rolling-window figures from the current UTC time. GetDepartmentStats repeats the
 * status breakdown for one department after checking that the department exists. Nothing is
 * written, so the actions can be called in any order.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;

namespace Ixdezo.Api.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class DashboardController : ControllerBase
{
    /// <summary>
    /// All queries in a request share this context, and each one is awaited before the next starts
    /// because a DbContext does not allow concurrent operations.
    /// </summary>
    private readonly AppDbContext _context;

    public DashboardController(AppDbContext context) => _context = context;

    [HttpGet("stats")]
    public async Task<IActionResult> GetStats()
    {
        // Each count is its own database round trip. The four status counts need not add up to
        // totalContracts if contracts carry other status values.
        var totalClients = await _context.Clients.CountAsync();
        var totalContracts = await _context.Contracts.CountAsync();
        var contractsDraft = await _context.Contracts.CountAsync(c => c.Status == "draft");
        var contractsPending = await _context.Contracts.CountAsync(c => c.Status == "pending_signature");
        var contractsSigned = await _context.Contracts.CountAsync(c => c.Status == "signed");
        var contractsTerminated = await _context.Contracts.CountAsync(c => c.Status == "terminated");
        var totalDepartments = await _context.Departments.CountAsync();
        var totalTemplates = await _context.DocumentTemplates.CountAsync();
        var routeSheetsDraft = await _context.RouteSheets.CountAsync(r => r.Status == "draft");
        var routeSheetsClosed = await _context.RouteSheets.CountAsync(r => r.Status == "closed");

        // Returns the five newest contracts by CreatedAt. A missing client or department gives an
        // empty string instead of a name. The full name is the last, first and middle names joined
        // by spaces.
        var recentContracts = await _context.Contracts
            .Include(c => c.Client)
            .Include(c => c.Department)
            .OrderByDescending(c => c.CreatedAt)
            .Take(5)
            .Select(c => new
            {
                c.Id,
                c.ContractNumber,
                c.Status,
                ClientFullName = c.Client != null ? c.Client.LastName + " " + c.Client.FirstName + " " + c.Client.MiddleName : "",
                DepartmentName = c.Department != null ? c.Department.Name : "",
                c.CreatedAt
            })
            .ToListAsync();

        // Contracts without a department fall under a null key, which is replaced by a fixed
        // fallback label.
        var byDepartment = await _context.Contracts
            .Include(c => c.Department)
            .GroupBy(c => c.Department.Name)
            .Select(g => new { DepartmentName = g.Key ?? "Без отделения", Count = g.Count() })
            .ToListAsync();

        // Clients with no gender value are likewise counted under a fallback label.
        var byGender = await _context.Clients
            .GroupBy(c => c.Gender)
            .Select(g => new { Gender = g.Key ?? "Не указан", Count = g.Count() })
            .ToListAsync();

        // Keeps the twelve most recent year-month pairs that have at least one contract, newest
        // first. Months with no contracts are left out rather than shown as zero, so the list can
        // span more than a year.
        var byMonth = await _context.Contracts
            .GroupBy(c => new { c.CreatedAt.Year, c.CreatedAt.Month })
            .Select(g => new { g.Key.Year, g.Key.Month, Count = g.Count() })
            .OrderByDescending(x => x.Year)
            .ThenByDescending(x => x.Month)
            .Take(12)
            .ToListAsync();

        // Counts completed entries across all route sheets, whatever the sheet's status.
        var completedRouteEntries = await _context.RouteSheetEntries.Where(e => e.Completed).CountAsync();
        var totalProcedures = await _context.Procedures.CountAsync();

        return Ok(new
        {
            TotalClients = totalClients,
            TotalContracts = totalContracts,
            ContractsDraft = contractsDraft,
            ContractsPending = contractsPending,
            ContractsSigned = contractsSigned,
            ContractsTerminated = contractsTerminated,
            TotalDepartments = totalDepartments,
            TotalTemplates = totalTemplates,
            RouteSheetsDraft = routeSheetsDraft,
            RouteSheetsClosed = routeSheetsClosed,
            CompletedRouteEntries = completedRouteEntries,
            TotalProcedures = totalProcedures,
            RecentContracts = recentContracts,
            ContractsByDepartment = byDepartment,
            ClientsByGender = byGender,
            ContractsByMonth = byMonth
        });
    }

    [HttpGet("trends")]
    public async Task<IActionResult> GetTrends()
    {
        // All windows start at UTC midnight. start14 is today minus 13 days, so with today
        // included the range holds 14 calendar days, and start7 gives 7 days the same way. weekAgo
        // and monthAgo reach one day and one calendar month further back. For example, on day 20
        // weekAgo is the midnight that starts day 13.
        var now = DateTime.UtcNow;
        var start14 = now.Date.AddDays(-13);
        var start7 = now.Date.AddDays(-6);
        var weekAgo = now.Date.AddDays(-7);
        var monthAgo = now.Date.AddMonths(-1);

        // Only the creation time and department are loaded for the 14-day window, and the per-day
        // counting then happens in memory.
        var recent = await _context.Contracts
            .Where(c => c.CreatedAt >= start14)
            .Select(c => new { c.CreatedAt, c.DepartmentId })
            .ToListAsync();

        // Produces one entry for each of the 14 days, zero-count days included, by matching each
        // contract's date part to the day. Each Count scans the loaded list once per day.
        var labels14 = Enumerable.Range(0, 14)
            .Select(i => start14.AddDays(i))
            .Select(d => new { Date = d.ToString("yyyy-MM-dd"), Count = recent.Count(c => c.CreatedAt.Date == d) })
            .ToList();

        // Groups in the database by department name, or the fallback label, and by creation date
        // over the last 7 days.
        var byDeptDay = await _context.Contracts
            .Include(c => c.Department)
            .Where(c => c.CreatedAt >= start7)
            .GroupBy(c => new {
                Dept = c.Department != null ? c.Department.Name : "Без отделения",
                Date = c.CreatedAt.Date
            })
            .Select(g => new { Department = g.Key.Dept, g.Key.Date, Count = g.Count() })
            .ToListAsync();

        // Turns the grouped rows into a map from department name to a series that always has 7
        // slots, with index 0 being start7. A day with no row sums to 0, so a department with rows
        // only for today gets six zeros followed by today's count. Departments with no contracts
        // in the window do not appear.
        var deptDayMap = byDeptDay
            .GroupBy(x => x.Department)
            .ToDictionary(
                g => g.Key,
                g => Enumerable.Range(0, 7)
                    .Select(i => start7.AddDays(i))
                    .Select(d => g.Where(x => x.Date == d).Sum(x => x.Count))
                    .ToList()
            );

        var totalContracts = await _context.Contracts.CountAsync();
        // These counts compare with >= against the window starts, so a contract created exactly at
        // the boundary midnight is included.
        var newContractsWeek = await _context.Contracts.CountAsync(c => c.CreatedAt >= weekAgo);
        var newContractsMonth = await _context.Contracts.CountAsync(c => c.CreatedAt >= monthAgo);
        var newClientsWeek = await _context.Clients.CountAsync(c => c.CreatedAt >= weekAgo);
        var signedMonth = await _context.Contracts.CountAsync(c =>
            c.Status == "signed" && c.CreatedAt >= monthAgo);
        var pendingTotal = await _context.Contracts.CountAsync(c => c.Status == "pending_signature");
        // Pending contracts created before weekAgo count as overdue. Subtracting them from
        // pendingTotal leaves those that have been pending for roughly a week or less.
        var pendingOverdue = await _context.Contracts.CountAsync(c =>
            c.Status == "pending_signature" && c.CreatedAt < weekAgo);

        return Ok(new
        {
            ContractsLast14Days = labels14,
            ContractsByDeptLast7Days = deptDayMap,
            Kpi = new
            {
                NewClientsLastWeek = newClientsWeek,
                NewContractsLastWeek = newContractsWeek,
                NewContractsLastMonth = newContractsMonth,
                SignedLastMonth = signedMonth,
                PendingTotal = pendingTotal,
                PendingWithinWeek = pendingTotal - pendingOverdue
            }
        });
    }

    [HttpGet("stats/{departmentId}")]
    public async Task<IActionResult> GetDepartmentStats(int departmentId)
    {
        // A missing department ends the request with 404 before any other query runs.
        var department = await _context.Departments.FindAsync(departmentId);
        if (department == null) return NotFound("Отделение не найдено");

        // The id list is loaded only so that its Count can serve as the department's contract
        // total.
        var contractIds = await _context.Contracts
            .Where(c => c.DepartmentId == departmentId)
            .Select(c => c.Id)
            .ToListAsync();
        var totalContracts = contractIds.Count;

        var draft = await _context.Contracts.CountAsync(c => c.DepartmentId == departmentId && c.Status == "draft");
        var pending = await _context.Contracts.CountAsync(c => c.DepartmentId == departmentId && c.Status == "pending_signature");
        var signed = await _context.Contracts.CountAsync(c => c.DepartmentId == departmentId && c.Status == "signed");
        var terminated = await _context.Contracts.CountAsync(c => c.DepartmentId == departmentId && c.Status == "terminated");

        var recentContracts = await _context.Contracts
            .Include(c => c.Client)
            .Where(c => c.DepartmentId == departmentId)
            .OrderByDescending(c => c.CreatedAt)
            .Take(5)
            .Select(c => new
            {
                c.Id,
                c.ContractNumber,
                c.Status,
                ClientFullName = c.Client != null ? c.Client.LastName + " " + c.Client.FirstName + " " + c.Client.MiddleName : "",
                c.CreatedAt
            })
            .ToListAsync();

        // Procedures are loaded as full entities sorted by SortOrder. The response maps them to
        // id, name and sort order and uses the list size as the total.
        var proceduresList = await _context.Procedures
            .Where(p => p.DepartmentId == departmentId)
            .OrderBy(p => p.SortOrder)
            .ToListAsync();

        // The department's route sheet ids feed the following queries as a Contains filter. With
        // no route sheets, the completed-entry count comes out as 0.
        var routeSheetIds = await _context.RouteSheets
            .Where(r => r.DepartmentId == departmentId)
            .Select(r => r.Id)
            .ToListAsync();

        var completedRouteEntries = await _context.RouteSheetEntries
            .Where(e => routeSheetIds.Contains(e.RouteSheetId) && e.Completed)
            .CountAsync();

        var routeEntries = await _context.RouteSheetEntries
            .Where(e => routeSheetIds.Contains(e.RouteSheetId))
            .GroupBy(e => e.RouteSheetId)
            .Select(g => new
            {
                RouteSheetId = g.Key,
                Completed = g.Count(e => e.Completed),
                Total = g.Count()
            })
            .ToListAsync();

        // Signers are filtered by the same department id, and only id, full name and position are
        // selected.
        var signers = await _context.Signers
            .Where(s => s.DepartmentId == departmentId)
            .Select(s => new { s.Id, s.FullName, s.Position })
            .ToListAsync();

        return Ok(new
        {
            DepartmentId = departmentId,
            DepartmentName = department.Name,
            TotalContracts = totalContracts,
            ContractsDraft = draft,
            ContractsPending = pending,
            ContractsSigned = signed,
            ContractsTerminated = terminated,
            CompletedRouteEntries = completedRouteEntries,
            ProceduresTotal = proceduresList.Count,
            RouteSheetsTotal = routeSheetIds.Count,
            RecentContracts = recentContracts,
            Procedures = proceduresList.Select(p => new { p.Id, p.Name, p.SortOrder }),
            Signers = signers
        });
    }
}
