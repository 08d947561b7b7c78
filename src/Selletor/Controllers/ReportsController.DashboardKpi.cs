/*
 * Builds dashboard KPI figures for an inclusive date range, split into mobile, children and
 * organic segments. Contracts, completion acts and dashboard adjustments for the range are each
 * loaded once. Local predicates then sort every row into a segment, and for contracts and acts the
 * three segments never overlap. Each segment gets period totals plus a per-day series, and
 * adjustment deltas from AdjustmentService.SumDeltas are added on top of the counted rows. Two
 * helpers at the end pick client display names.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

public partial class ReportsController : ControllerBase
{
    private static readonly System.Globalization.CultureInfo RuCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    [HttpGet("dashboard-kpi")]
    public async Task<IActionResult> DashboardKpi([FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate)
    {
        // Without the "view_reports" permission the request gets 403 before any data is read.
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        var today = DateTime.UtcNow.Date;
        // With no dates given, the range runs from the first of the current UTC month to today: on
        // the 15th that is the 1st through the 15th.
        var start = startDate?.Date ?? new DateTime(today.Year, today.Month, 1);
        var end = endDate?.Date ?? today;
        // Reversed bounds are swapped, so start never exceeds end and the range always holds at
        // least one day.
        if (end < start) (start, end) = (end, start);

        // Only the first five department scopes are needed here.
        var (
            mobileDeptIds, childrenDeptIds, mobileSignerIds, childrenSignerIds, childTypeIds,
            _, _, _
        ) = await GetDepartmentScopesAsync();

        var adjustments = await _db.DashboardAdjustments.AsNoTracking()
            .Where(a => a.Date.Date >= start && a.Date.Date <= end)
            .ToListAsync();
        var contracts = await _db.Contracts.AsNoTracking()
            .Where(c => !c.IsDeleted
                     && c.CreatedAt.Date >= start && c.CreatedAt.Date <= end
                     && c.Status != ContractStatus.Cancelled)
            .ToListAsync();
        // Generated acts are left out, and each act must have a contract that is not cancelled.
        // Items are loaded so itemsSold can sum quantities.
        var acts = await _db.WorkCompletionActs.AsNoTracking()
            .Include(a => a.Contract).Include(a => a.Items)
            .Where(a => a.IsGenerated == false
                     && a.ActDate.Date >= start && a.ActDate.Date <= end
                     && a.Contract != null && a.Contract.Status != ContractStatus.Cancelled)
            .ToListAsync();

        // Adjustments raise revenue, contract, act and item totals, but patients counts distinct
        // ClientId values from real contracts only.
        object CreateBreakdown(Func<Contract, bool> contractFilter, Func<WorkCompletionAct, bool> actFilter, Func<DashboardAdjustment, bool> adjustmentFilter)
        {
            var baseContracts = contracts.Where(contractFilter).ToList();
            var baseActs = acts.Where(actFilter).ToList();
            var (adjRev, adjContracts, adjActs, adjItems) = AdjustmentService.SumDeltas(adjustments, adjustmentFilter);
            var revenue = baseActs.Sum(a => a.TotalAmount) + adjRev;
            var contractCount = baseContracts.Count + adjContracts;
            var actCount = baseActs.Count + adjActs;
            var patientCount = baseContracts.Select(c => c.ClientId).Distinct().Count();
            var itemsSold = baseActs.SelectMany(a => a.Items).Sum(i => i.Quantity) + adjItems;
            return new { contracts = contractCount, revenue, patients = patientCount, acts = actCount, itemsSold };
        }

        // A contract is mobile if either its signer or its department is in a mobile scope.
        bool MobileContract(Contract c) => (c.SignerId is Guid sid && mobileSignerIds.Contains(sid)) || (c.DepartmentId is Guid did && mobileDeptIds.Contains(did));

        bool ChildrenContract(Contract c)
        {
            if (MobileContract(c)) return false;
            // Because of the mobile check above, a mobile contract never counts as children. A
            // purely numeric number such as "1024" marks a children contract before signer,
            // department or type are checked; "M-12" falls through to those checks.
            if (!string.IsNullOrEmpty(c.ContractNumber) && int.TryParse(c.ContractNumber, out _)) return true;
            if (c.SignerId is Guid sid && childrenSignerIds.Contains(sid)) return true;
            if (c.DepartmentId is Guid did && childrenDeptIds.Contains(did)) return true;
            if (c.ContractTypeId is int tid && childTypeIds.Contains(tid)) return true;
            return false;
        }

        bool OrganicContract(Contract c)
        {
            if (MobileContract(c)) return false;
            if (ChildrenContract(c)) return false;
            return true;
        }

        bool MobileAct(WorkCompletionAct a) => a.Contract != null && MobileContract(a.Contract);
        bool ChildrenAct(WorkCompletionAct a) => a.Contract != null && ChildrenContract(a.Contract);
        bool OrganicAct(WorkCompletionAct a) => a.Contract != null && OrganicContract(a.Contract);

        // Adjustments have only a department, so they are sorted by department alone. An organic
        // adjustment is one in neither department set.
        bool MobileAdjustment(DashboardAdjustment a) => mobileDeptIds.Contains(a.DepartmentId);
        bool ChildrenAdjustment(DashboardAdjustment a) => childrenDeptIds.Contains(a.DepartmentId);
        bool OrganicAdjustment(DashboardAdjustment a) => !MobileAdjustment(a) && !ChildrenAdjustment(a);

        // One entry per calendar day, both ends included: the 1st through the 15th gives 15 days.
        var days = Enumerable.Range(0, (end - start.Date).Days + 1)
            .Select(i => start.Date.AddDays(i))
            .ToList();

        object DailySeries(Func<Contract, bool> contractFilter, Func<WorkCompletionAct, bool> actFilter, Func<DashboardAdjustment, bool> adjustmentFilter) =>
            days.Select(day =>
            {
                // The segment filter is narrowed to this day, so each day's entry gets only that
                // day's adjustment deltas.
                var (adjRev, adjContracts, adjActs, adjItems) = AdjustmentService.SumDeltas(adjustments, a => adjustmentFilter(a) && a.Date.Date == day);
                return new
                {
                    date = day.ToString("yyyy-MM-dd"),
                    contracts = contracts.Where(contractFilter).Count(c => c.CreatedAt.Date == day) + adjContracts,
                    revenue = acts.Where(actFilter).Where(a => a.ActDate.Date == day).Sum(a => a.TotalAmount) + adjRev,
                    acts = acts.Where(actFilter).Count(a => a.ActDate.Date == day) + adjActs,
                    itemsSold = acts.Where(actFilter).Where(a => a.ActDate.Date == day).SelectMany(a => a.Items).Sum(ii => ii.Quantity) + adjItems
                };
            }).ToList();

        return Ok(new
        {
            mobile = CreateBreakdown(MobileContract, MobileAct, MobileAdjustment),
            children = CreateBreakdown(ChildrenContract, ChildrenAct, ChildrenAdjustment),
            organic = CreateBreakdown(OrganicContract, OrganicAct, OrganicAdjustment),
            daily = new
            {
                mobile = DailySeries(MobileContract, MobileAct, MobileAdjustment),
                children = DailySeries(ChildrenContract, ChildrenAct, ChildrenAdjustment),
                organic = DailySeries(OrganicContract, OrganicAct, OrganicAdjustment)
            }
        });
    }

    /// <summary>
    /// A null client or a null name yields an empty string.
    /// </summary>
    private static string GetClientName(Client? cl) => cl?.FullName ?? "";

    internal static string PayerName(Client cl)
    {
        // A non-blank guardian name is returned as the payer. Otherwise the client's own name is
        // used, or an empty string when the client or its name is null.
        if (string.IsNullOrWhiteSpace(cl?.GuardianFullName))
            return cl?.FullName ?? "";
        return cl.GuardianFullName;
    }
}
