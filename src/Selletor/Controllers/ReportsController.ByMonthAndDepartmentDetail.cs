/*
 * Two report endpoints check the view_reports permission, then load completion acts with their
 * items, non-deleted contracts and adjustments for a UTC date range and aggregate them in memory.
 * ByMonth builds one row per calendar month that has acts or contracts. DepartmentDetail builds,
 * for each active department, period totals, a day-by-day breakdown and the list of its
 * adjustments. In both, the deltas from AdjustmentService.SumDeltas are added on top of counts and
 * sums taken from acts and contracts. The end date is first widened to the last tick of its day,
 * so the whole final day is included.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

public partial class ReportsController : ControllerBase
{
    /// <summary>
    /// Помесячная статистика (расширенный обзор - все периоды)
    /// </summary>
    [HttpGet("by-month")]
    public async Task<IActionResult> ByMonth(
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate)
    {
        // The check runs before any database access, so a user without view_reports gets a Forbid
        // result and nothing is loaded.
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        // Defaults to the last 12 months up to now. SpecifyKind only relabels the kind and does
        // not shift the clock value, so a local time passed in is read as if it were UTC.
        var start = DateTime.SpecifyKind(startDate ?? DateTime.UtcNow.AddMonths(-12), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);

        // Приводим конец периода к концу дня, чтобы включить все записи этого дня
        end = end.Date.AddDays(1).AddTicks(-1);

        // Получаем все акты в периоде
        var acts = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Where(a => a.ActDate >= start && a.ActDate <= end)
            .ToListAsync();

        // Получаем все договоры в периоде (новых клиентов)
        var contracts = await _db.Contracts
            .Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end)
            .ToListAsync();

        // Получаем корректировки в периоде
        var adjustments = await _adjustmentService.GetAdjustmentsAsync(start, end);

        // Группируем акты по месяцам
        var actMonths = acts
            .GroupBy(a => new { a.ActDate.Year, a.ActDate.Month })
            .Select(g => new { g.Key.Year, g.Key.Month });

        // Группируем договоры по месяцам
        var contractMonths = contracts
            .GroupBy(c => new { c.CreatedAt.Year, c.CreatedAt.Month })
            .Select(g => new { g.Key.Year, g.Key.Month });

        // Объединяем и получаем уникальные месяцы
        var allMonths = actMonths.Union(contractMonths)
            .Distinct()
            .OrderBy(m => m.Year)
            .ThenBy(m => m.Month);

        // Months come only from acts and contracts, so a month that has adjustments but neither
        // acts nor contracts gets no row.
        var result = allMonths.Select(m =>
        {
            // The month is zero-padded, so month 3 becomes 03 and the keys sort as text in the
            // same order as the rows.
            var monthKey = $"{m.Year}-{m.Month:D2}";

            // Acts and contracts are rescanned for every month, so the cost grows with months
            // times records.
            var monthActs = acts.Where(a => a.ActDate.Year == m.Year && a.ActDate.Month == m.Month).ToList();
            var monthContracts = contracts.Where(c => c.CreatedAt.Year == m.Year && c.CreatedAt.Month == m.Month).ToList();

            // The predicate keeps only adjustments dated in this month; the four returned deltas
            // are added to the matching figures below.
            var (revenueDelta, contractsDelta, actsDelta, proceduresDelta) = AdjustmentService.SumDeltas(
                adjustments, a => a.Date.Year == m.Year && a.Date.Month == m.Month);

            // Example: 3 acts totalling 1500 with item quantities 2, 2 and 1, a revenue delta of
            // -200 and all other deltas zero give acts 3, revenue 1300 and procedures 5.
            return new
            {
                month = monthKey,
                contracts = monthContracts.Count + contractsDelta,
                revenue = monthActs.Sum(a => a.TotalAmount) + revenueDelta,
                acts = monthActs.Count + actsDelta,
                procedures = monthActs.SelectMany(a => a.Items).Sum(i => i.Quantity) + proceduresDelta
            };
        }).ToList();

        // Rows are ordered by year, then month.
        return Ok(result);
    }

    /// <summary>
    /// Детальная аналитика по отделам (за текущий месяц если даты не указаны)
    /// </summary>
    [HttpGet("department-detail")]
    public async Task<IActionResult> DepartmentDetail(
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        // Defaults to midnight on the first day of the current UTC month.
        var start = DateTime.SpecifyKind(startDate ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);

        // Приводим конец периода к концу дня
        end = end.Date.AddDays(1).AddTicks(-1);

        // Получаем все активные отделы
        var departments = await _db.Departments
            .Where(d => d.IsActive)
            .ToListAsync();

        // Получаем все договоры за период
        var contracts = await _db.Contracts
            .Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end)
            .ToListAsync();

        // Получаем все акты за период с связанными данными
        var acts = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Include(a => a.Contract)
            .Where(a => a.ActDate >= start && a.ActDate <= end)
            .ToListAsync();

        // Корректировки за период (для всех отделов)
        var adjustments = await _adjustmentService.GetAdjustmentsAsync(start, end);

        var result = departments.Select(d =>
        {
            // Acts reach a department only through their contract, so an act whose Contract is
            // null is counted in no department.
            var deptActs = acts.Where(a => a.Contract?.DepartmentId == d.Id).ToList();
            var deptContracts = contracts.Where(c => c.DepartmentId == d.Id).ToList();
            // Adjustments whose DepartmentId matches no active department appear nowhere in this
            // report.
            var deptAdj = adjustments.Where(a => a.DepartmentId == d.Id).ToList();

            // Общая сумма
            var totalRevenue = deptActs.Sum(a => a.TotalAmount);
            var totalProcedures = deptActs.SelectMany(a => a.Items).Sum(i => i.Quantity);

            // deptAdj is already limited to this department and period, so these deltas adjust the
            // summary totals.
            var (revenueDelta, contractsDelta, actsDelta, proceduresDelta) = AdjustmentService.SumDeltas(deptAdj, null);

            // По дням периода (включая корректировки)
            var daily = Enumerable.Range(0, Math.Max(0, (int)(end.Date - start.Date).TotalDays + 1))
                .Select(i => start.Date.AddDays(i))
                .Select(day =>
                {
                    // Days run from start.Date to end.Date inclusive: a start on day 1 and an end
                    // on day 5 give 5 entries. If start is after end, Math.Max makes the breakdown
                    // empty.
                    var dayActs = deptActs.Where(a => a.ActDate.Date == day).ToList();
                    // hasAdjustment is true whenever any adjustment falls on the day, even if all
                    // its deltas are zero.
                    var (rDelta, cDelta, aDelta, pDelta) = AdjustmentService.SumDeltas(deptAdj, a => a.Date.Date == day);
                    return new
                    {
                        date = day.ToString("yyyy-MM-dd"),
                        contracts = deptContracts.Count(c => c.CreatedAt.Date == day) + cDelta,
                        acts = dayActs.Count + aDelta,
                        revenue = dayActs.Sum(a => a.TotalAmount) + rDelta,
                        procedures = dayActs.SelectMany(a => a.Items).Sum(i => i.Quantity) + pDelta,
                        hasAdjustment = deptAdj.Any(a => a.Date.Date == day)
                    };
                })
                .ToList();

            // totalClients counts distinct ClientId values from the period's contracts and takes
            // no delta. Act revenue and the adjustment delta are returned both separately and
            // summed. The adjustment list is newest first, and its revenue comes from
            // EffectiveRevenueDelta rather than a raw field.
            return new
            {
                departmentId = d.Id,
                departmentName = d.Name,
                summary = new
                {
                    totalContracts = deptContracts.Count + contractsDelta,
                    totalActs = deptActs.Count + actsDelta,
                    totalClients = deptContracts.Select(c => c.ClientId).Distinct().Count(),
                    totalProcedures = totalProcedures + proceduresDelta,
                    // Признанная выручка (только акты)
                    totalRevenue,
                    // Дельта от корректировок
                    adjustmentRevenue = revenueDelta,
                    // Итого (признанная + дельта)
                    totalRevenueWithAdjustments = totalRevenue + revenueDelta
                },
                dailyBreakdown = daily,
                adjustments = deptAdj
                    .OrderByDescending(a => a.Date)
                    .Select(a => new
                    {
                        id = a.Id,
                        departmentId = a.DepartmentId,
                        revenueDelta = AdjustmentService.EffectiveRevenueDelta(a),
                        contractsDelta = a.ContractsDelta,
                        actsDelta = a.ActsDelta,
                        proceduresDelta = a.ProceduresDelta,
                        reason = a.Reason,
                        date = a.Date,
                        createdAt = a.CreatedAt
                    })
                    .ToList()
            };
        }).ToList();

        // Every active department gets an entry, even with no activity: zero totals and a daily
        // list that still covers each day.
        return Ok(result);
    }
}
