/*
 * Serves permission-gated report endpoints that summarize contract workflows, department totals
 * and daily totals. Each endpoint first checks the caller's "view_reports" permission through
 * PermissionService. The date-ranged reports load contracts and work completion acts into memory
 * and group them there. They then merge in adjustments from AdjustmentService for the same range.
 * Adjusted counts replace raw ones per department, while per-day reports add adjustment deltas to
 * raw sums.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor/reports")]
[Authorize]
public partial class ReportsController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly PermissionService _permissionService;
    private readonly ReportExportService _export;
    private readonly AdjustmentService _adjustmentService;

    public ReportsController(SelletorDbContext db, PermissionService permissionService, ReportExportService export, AdjustmentService adjustmentService)
    {
        _db = db;
        _permissionService = permissionService;
        _export = export;
        _adjustmentService = adjustmentService;
    }

    /// <summary>
    /// Falls back to 0 when the NameIdentifier claim is missing or not an integer, so the
    /// permission check then runs for user id 0.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    [HttpGet("workflow-funnel")]
    public async Task<IActionResult> WorkflowFunnel()
    {
        var hasPermission = await _permissionService.HasPermissionAsync(UserId, "view_reports");
        if (!hasPermission)
            return Forbid();

        // Loads every workflow row into memory, and the counts below run in memory over that list;
        // total is simply the row count.
        var workflows = await _db.ContractWorkflows.ToListAsync();
        return Ok(new
        {
            total = workflows.Count,
            printed = workflows.Count(w => !w.PrintedAt.HasValue),
            signed = workflows.Count(w => w.PrintedAt.HasValue && !w.SignedAt.HasValue),
            scanned = workflows.Count(w => w.SignedAt.HasValue && !w.ScannedAt.HasValue),
            archived = workflows.Count(w => w.ScannedAt.HasValue)
        });
    }

    [HttpGet("by-department")]
    public async Task<IActionResult> ByDepartment([FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate)
    {

        var hasPermission = await _permissionService.HasPermissionAsync(UserId, "view_reports");
        if (!hasPermission)
            return Forbid();

        // SpecifyKind only relabels the value as UTC without converting it, and start keeps its
        // time of day; the default start is the current moment minus 30 days.
        var start = DateTime.SpecifyKind(startDate ?? DateTime.UtcNow.AddDays(-30), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);
        // Widens end to the last tick of its calendar day, so an end of noon becomes
        // 23:59:59.9999999 that day and the inclusive comparisons below cover the whole day.
        end = end.Date.AddDays(1).AddTicks(-1);

        var departments = await _db.Departments.Where(d => d.IsActive).ToListAsync();

        var contracts = await _db.Contracts
            .Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end)
            .ToListAsync();

        // Contract is included because the department of an act is read through its contract; an
        // act without a loaded contract yields a null DepartmentId and falls into the
        // no-department row.
        var acts = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Include(a => a.Contract)
            .Where(a => a.ActDate >= start && a.ActDate <= end)
            .ToListAsync();

        var adjustments = await _adjustmentService.GetAdjustmentsAsync(start, end);

        var result = departments.Select(d =>
        {
            var deptContractCount = contracts.Count(c => c.DepartmentId == d.Id);
            var deptActCount = acts.Count(a => a.Contract?.DepartmentId == d.Id);
            var deptRevenue = acts.Where(a => a.Contract?.DepartmentId == d.Id).Sum(a => a.TotalAmount);
            var deptItemCount = acts.Where(a => a.Contract?.DepartmentId == d.Id).Sum(a => a.Items.Sum(i => i.Quantity));

            // Apply takes the adjustments matching this department together with the raw figures
            // and returns the adjusted revenue, contract, act and item counts, which replace the
            // raw values in the row; uniqueClients is never adjusted.
            var (deptAdjRevenue, deptAdjContractCount, deptAdjActCount, deptAdjItemCount) =
                AdjustmentService.Apply(adjustments, a => a.DepartmentId == d.Id,
                    deptRevenue, deptContractCount, deptActCount, deptItemCount);

            return new
            {
                departmentId = d.Id,
                name = d.Name,
                contractCount = deptAdjContractCount,
                uniqueClients = contracts.Where(c => c.DepartmentId == d.Id).Select(c => c.ClientId).Distinct().Count(),
                totalActAmount = deptAdjRevenue,
                actCount = deptAdjActCount,
                actItemCount = deptAdjItemCount
            };
        }).ToList();

        var noDeptCount = contracts.Count(c => c.DepartmentId == null);
        // The extra row is added only when some contract or act has no department; adjustments
        // tagged with Guid.Empty do not trigger it on their own.
        if (noDeptCount > 0 || acts.Any(a => a.Contract?.DepartmentId == null))
        {
            var noDeptRevenue = acts.Where(a => a.Contract?.DepartmentId == null).Sum(a => a.TotalAmount);
            var noDeptActCount = acts.Count(a => a.Contract?.DepartmentId == null);
            var noDeptItemCount = acts.Where(a => a.Contract?.DepartmentId == null).Sum(a => a.Items.Sum(i => i.Quantity));

            var (noDeptAdjRevenue, noDeptAdjContractCount, noDeptAdjActCount, noDeptAdjItemCount) =
                AdjustmentService.Apply(adjustments, a => a.DepartmentId == Guid.Empty,
                    noDeptRevenue, noDeptCount, noDeptActCount, noDeptItemCount);

            result.Add(new
            {
                departmentId = Guid.Empty,
                name = "Без отделения",
                contractCount = noDeptAdjContractCount,
                uniqueClients = contracts.Where(c => c.DepartmentId == null).Select(c => c.ClientId).Distinct().Count(),
                totalActAmount = noDeptAdjRevenue,
                actCount = noDeptAdjActCount,
                actItemCount = noDeptAdjItemCount
            });
        }

        return Ok(result);
    }

    [HttpGet("by-day")]
    public async Task<IActionResult> ByDay([FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate)
    {
        var hasPermission = await _permissionService.HasPermissionAsync(UserId, "view_reports");
        if (!hasPermission)
            return Forbid();

        var start = DateTime.SpecifyKind(startDate ?? DateTime.UtcNow.AddDays(-30), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);
        end = end.Date.AddDays(1).AddTicks(-1);

        var acts = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Where(a => a.ActDate >= start && a.ActDate <= end)
            .ToListAsync();

        var contracts = await _db.Contracts
            .Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end)
            .ToListAsync();

        var adjustments = await _adjustmentService.GetAdjustmentsAsync(start, end);

        // Builds one entry per calendar day, both ends included; for example, the default 30-day
        // range spans 31 days, since (end.Date - start.Date) is 30 and one is added.
        var result = Enumerable.Range(0, (int)(end.Date - start.Date).TotalDays + 1)
            .Select(i => start.Date.AddDays(i))
            .Select(day =>
            {
                // SumDeltas returns per-day deltas, matched by the adjustment's calendar date,
                // which are added to the raw counts below rather than replacing them.
                var (adjRevenue, adjContractCount, adjActCount, adjItemCount) =
                    AdjustmentService.SumDeltas(adjustments, a => a.Date.Date == day);

                return new
                {
                    date = day.ToString("yyyy-MM-dd"),
                    contractCount = contracts.Count(c => c.CreatedAt.Date == day) + adjContractCount,
                    totalAmount = acts.Where(a => a.ActDate.Date == day).Sum(a => a.TotalAmount) + adjRevenue,
                    actCount = acts.Count(a => a.ActDate.Date == day) + adjActCount,
                    itemCount = acts.Where(a => a.ActDate.Date == day).SelectMany(a => a.Items).Sum(i => i.Quantity) + adjItemCount
                };
            })
            .ToList();

        return Ok(result);
    }
}
