/*
 * Builds a date-window summary for the reports endpoint. After a permission check it resolves a
 * UTC window and loads non-deleted contracts, work completion acts with their items, and the
 * workflows of those contracts. It then counts and sums them in memory into one anonymous JSON
 * object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Controllers;

public partial class ReportsController : ControllerBase
{
    /// <summary>
    /// GET /api/selletor/reports/summary?startDate=...&endDate=...
    /// Aggregate summary: total contracts, total budget, unsigned/unscanned counts, acts count.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary(
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate)
    {
        // This check runs before any query, so a user without view_reports gets 403 and no data is
        // read.
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports")) return Forbid();

        // SpecifyKind only relabels the value as UTC and does not shift it. Missing bounds default
        // to the last 30 days up to now. The start keeps its time of day, while end is widened to
        // 23:59:59.9999999.
        var start = DateTime.SpecifyKind(startDate ?? DateTime.UtcNow.AddDays(-30), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);
        // Включим полные дни
        end = end.Date.AddDays(1).AddTicks(-1);

        var contracts = await _db.Contracts
            .Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end)
            .ToListAsync();

        // Acts are filtered by their own ActDate, independently of the contracts loaded above.
        var actsQuery = _db.WorkCompletionActs
            .Include(a => a.Items)
            .Where(a => a.ActDate >= start && a.ActDate <= end);
        var acts = await actsQuery.ToListAsync();

        // Workflow-статистика по договорам
        var workflows = await _db.ContractWorkflows
            .Where(w => _db.Contracts.Any(c => c.Id == w.ContractId && !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end))
            .ToListAsync();

        // Stage counts come from workflow timestamps. For example, a workflow that is printed and
        // signed but not scanned counts in waitingScan.
        return Ok(new
        {
            contractsCount = contracts.Count,
            totalBudget = acts.Sum(a => a.TotalAmount),
            uniqueClients = contracts.Select(c => c.ClientId).Distinct().Count(),
            // Количество договоров на каждой стадии
            waitingPrint = workflows.Count(w => w.PrintedAt == null),
            waitingSign = workflows.Count(w => w.PrintedAt != null && w.SignedAt == null),
            waitingScan = workflows.Count(w => w.SignedAt != null && w.ScannedAt == null),
            completed = workflows.Count(w => w.ScannedAt != null),
            // Акты
            actsCount = acts.Count,
            totalActsQuantity = acts.SelectMany(a => a.Items).Sum(i => i.Quantity),
            start,
            end,
        });
    }
}
