/*
 * Serves a reporting dashboard that splits contracts, work completion acts and manual adjustments
 * into mobile, children and other groups. It gives totals for a requested period and per-day
 * series for the 30 days ending on the period's last day. GetDashboard checks the permission,
 * resolves the dates and gets the group scopes from GetDepartmentScopesAsync. It then loads each
 * entity set into memory and runs local filter and aggregation functions over those lists.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using System.Security.Claims;
using System.Text.Json.Nodes;

namespace Ixdezo.Api.Selletor.Controllers;

/// <summary>
/// Дашборд планово-экономического отдела.
/// Try-it-out: GET /api/selletor/reports/dashboard?startDate=2026-01-01&endDate=2026-02-24
/// </summary>
public partial class ReportsController : ControllerBase
{
    [HttpGet("dashboard")]
    public async Task<IActionResult> GetDashboard(
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate)
    {
        // Without the view_reports permission the request ends with 403 before any data is
        // queried.
        var hasPermission = await _permissionService.HasPermissionAsync(UserId, "view_reports");
        if (!hasPermission) return Forbid();

        // SpecifyKind only relabels the value as UTC without shifting it, and any time of day on
        // startDate is kept. With no startDate the period begins at midnight on the first day of
        // the current UTC month.
        var start = DateTime.SpecifyKind(startDate ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);
        // Moves end to the last tick of its day, so for endDate 2026-02-24 every record up to
        // 23:59:59.9999999 on that date is included.
        end = end.Date.AddDays(1).AddTicks(-1);

        // Only the department lists, signer lists and child contract type ids are used here; the
        // three null slots are discarded.
        var (mobileDeptIds, childrenDeptIds, mobileSignerIds, childrenSignerIds, childTypeIds, _, _, _) = await GetDepartmentScopesAsync();

        // Договоры за период
        var contracts = await _db.Contracts
            .Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end)
            .ToListAsync();

        // Акты выполненных работ за период
        var acts = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Include(a => a.Contract)
            .Where(a => a.ActDate >= start && a.ActDate <= end)
            .ToListAsync();

        var adjustments = await _db.DashboardAdjustments
            .Where(a => a.Date >= start && a.Date <= end)
            .ToListAsync();

        bool IsMobileContract(Contract c) => mobileSignerIds.Contains(c.SignerId);
        // A contract counts as children when its signer is in a children department or its type is
        // marked for children. A mobile signer on a child type therefore appears in both the
        // mobile and children groups.
        bool IsChildrenContract(Contract c) => childrenSignerIds.Contains(c.SignerId) || (c.ContractTypeId is int typeId && childTypeIds.Contains(typeId));
        bool IsOtherContract(Contract c) => !IsMobileContract(c) && !IsChildrenContract(c);

        // Adjustments with no SignerId fail both tests and always land in the other group.
        bool IsMobileAdjustment(DashboardAdjustment a) => a.SignerId is Guid signerId && mobileSignerIds.Contains(signerId);
        bool IsChildrenAdjustment(DashboardAdjustment a) => a.SignerId is Guid signerId && childrenSignerIds.Contains(signerId);
        bool IsOtherAdjustment(DashboardAdjustment a) => !IsMobileAdjustment(a) && !IsChildrenAdjustment(a);

        // Each figure is the in-memory aggregate plus the matching adjustment sum. The act amount
        // uses CostSmrInt when it is above zero. Otherwise it takes the item totals times 1.2,
        // truncated. For example, items of 1000 and 500 give 1800, and null Items give 0.
        object Summary(Func<Contract, bool> contractFilter, Func<WorkCompletionAct, bool> actFilter, Func<DashboardAdjustment, bool> adjFilter)
        {
            var groupContracts = contracts.Where(contractFilter).ToList();
            var groupActs = acts.Where(actFilter).ToList();
            var groupAdjustments = adjustments.Where(adjFilter).ToList();
            return new
            {
                reports = groupContracts.Count + groupAdjustments.Sum(a => a.ReportsAdj),
                protocols = groupActs.Count(a => a.Status == ActStatus.Closed) + groupAdjustments.Sum(a => a.CompletedProtocolsAdj),
                budget = groupContracts.Where(c => c.IsToBudget).Sum(c => c.NmcInt) + groupAdjustments.Sum(a => a.BudgetAdj),
                acts = groupActs.Sum(a => (a.CostSmrInt > 0 ? a.CostSmrInt : null) ?? (int)((a.Items?.Sum(i => i.TotalInt) ?? 0) * 1.2m)) + groupAdjustments.Sum(a => a.ActsAdj),
            };
        }

        // Acts whose Contract is null match none of the three act filters, so they appear in no
        // group.
        var mobile = Summary(IsMobileContract, a => a.Contract != null && IsMobileContract(a.Contract), IsMobileAdjustment);
        var children = Summary(IsChildrenContract, a => a.Contract != null && IsChildrenContract(a.Contract), IsChildrenAdjustment);
        var other = Summary(IsOtherContract, a => a.Contract != null && IsOtherContract(a.Contract), IsOtherAdjustment);

        // Динамика по дням за последние 30 календарных дней до end
        var sparkStart = end.Date.AddDays(-29);
        // The daily window is fixed by end alone and can reach back before start, so these rows
        // are loaded again rather than taken from the period lists.
        var dailyContracts = await _db.Contracts
            .Where(c => !c.IsDeleted && c.CreatedAt >= sparkStart && c.CreatedAt <= end)
            .ToListAsync();
        var dailyActs = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Include(a => a.Contract)
            .Where(a => a.ActDate >= sparkStart && a.ActDate <= end)
            .ToListAsync();
        var dailyAdjustments = await _db.DashboardAdjustments
            .Where(a => a.Date >= sparkStart && a.Date <= end)
            .ToListAsync();

        // (end.Date − sparkStart.Date) is 29 days, so the list has 30 dates. For end on 2026-02-24
        // it runs from 2026-01-26 through 2026-02-24.
        var days = Enumerable.Range(0, (int)(end.Date - sparkStart.Date).TotalDays + 1)
            .Select(i => sparkStart.Date.AddDays(i))
            .ToList();

        // Each series is a deferred Select over days with one value per date. Records are matched
        // to a date by their calendar date, and the values are computed when the response is
        // serialized.
        object Daily(Func<Contract, bool> contractFilter, Func<WorkCompletionAct, bool> actFilter, Func<DashboardAdjustment, bool> adjFilter) => new
        {
            reports = days.Select(d =>
                dailyContracts.Count(c => contractFilter(c) && c.CreatedAt.Date == d) +
                dailyAdjustments.Where(a => adjFilter(a) && a.Date.Date == d).Sum(a => a.ReportsAdj)),
            protocols = days.Select(d =>
                dailyActs.Count(a => actFilter(a) && a.Status == ActStatus.Closed && a.ActDate.Date == d) +
                dailyAdjustments.Where(a => adjFilter(a) && a.Date.Date == d).Sum(a => a.CompletedProtocolsAdj)),
            budget = days.Select(d =>
                dailyContracts.Where(c => contractFilter(c) && c.IsToBudget && c.CreatedAt.Date == d).Sum(c => c.NmcInt) +
                dailyAdjustments.Where(a => adjFilter(a) && a.Date.Date == d).Sum(a => a.BudgetAdj)),
            acts = days.Select(d =>
                dailyActs.Where(a => actFilter(a) && a.ActDate.Date == d)
                    .Sum(a => (a.CostSmrInt > 0 ? a.CostSmrInt : null) ?? (int)((a.Items?.Sum(i => i.TotalInt) ?? 0) * 1.2m)) +
                dailyAdjustments.Where(a => adjFilter(a) && a.Date.Date == d).Sum(a => a.ActsAdj)),
        };

        // The response holds three summary objects and three daily objects, each with reports,
        // protocols, budget and acts.
        return Ok(new
        {
            mobile,
            children,
            other,
            mobileDaily = Daily(IsMobileContract, a => a.Contract != null && IsMobileContract(a.Contract), IsMobileAdjustment),
            childrenDaily = Daily(IsChildrenContract, a => a.Contract != null && IsChildrenContract(a.Contract), IsChildrenAdjustment),
            otherDaily = Daily(IsOtherContract, a => a.Contract != null && IsOtherContract(a.Contract), IsOtherAdjustment),
        });
    }

    /// <summary>Сегменты дашбордов: мобильная служба (префикс «МС»), дети (префикс «ДР», детские типы договоров); последние три (widgets, funnel, adjustment) не заполняются.</summary>
    private async Task<(List<Guid>, List<Guid>, List<Guid?>, List<Guid?>, List<int>, object?, object?, object?)> GetDepartmentScopesAsync()
    {
        // The queries await one after another on the same context, which EF Core needs because a
        // DbContext cannot run concurrent operations.
        var childTypeIds = await _db.ContractTypes
            .Where(ct => ct.IsForChildren && !ct.IsDeleted)
            .Select(ct => ct.Id)
            .ToListAsync();

        // Мобилизационный отдел: по prefix "МС"
        var mobileDeptIds = await _db.Departments
            .Where(d => d.NumberPrefix == "МС")
            .Select(d => d.Id)
            .ToListAsync();

        // Отдел развития: по prefix "ДР"
        var childrenDeptIds = await _db.Departments
            .Where(d => d.NumberPrefix == "ДР")
            .Select(d => d.Id)
            .ToListAsync();

        // Сотрудники мобилизационного отдела (IsActive = true)
        var mobileSignerIds = await _db.Signers
            .Where(s => s.IsActive && mobileDeptIds.Contains(s.DepartmentId))
            .Select(s => (Guid?)s.Id)
            .ToListAsync();

        // Сотрудники отдела развития (IsActive = true)
        var childrenSignerIds = await _db.Signers
            .Where(s => s.IsActive && childrenDeptIds.Contains(s.DepartmentId))
            .Select(s => (Guid?)s.Id)
            .ToListAsync();

        // Signer ids are projected to Guid? to match the nullable ids used in the contract and
        // adjustment checks. Only active signers are included, so a contract signed by a
        // deactivated mobile or children signer falls into other unless its type is a children
        // type.
        return (mobileDeptIds, childrenDeptIds, mobileSignerIds, childrenSignerIds, childTypeIds, null, null, null);
    }
}
