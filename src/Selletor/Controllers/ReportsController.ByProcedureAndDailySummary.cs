/*
 * Two report endpoints for the reports controller, each of which first requires the "view_reports"
 * permission. ByProcedure loads work-completion acts within a date range, optionally limited to
 * one department through the act's contract, and totals their items in memory per service name,
 * sorted by revenue. DailySummary builds spreadsheet rows for one UTC day of one department. It
 * adds a row for each item of the acts closed that day, or dated that day when they have no
 * closing date, and rows for contracts created that day that have no act at any date. It then
 * sorts the rows by contract number, sums their amounts and returns an Excel file built by the
 * export service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

public partial class ReportsController : ControllerBase
{
    [HttpGet("by-procedure")]
    public async Task<IActionResult> ByProcedure([FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate, [FromQuery] Guid? departmentId)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        // SpecifyKind only relabels the value as UTC and does not convert it. The start keeps its
        // time of day, so the default is exactly 30 days before now.
        var start = DateTime.SpecifyKind(startDate ?? DateTime.UtcNow.AddDays(-30), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);
        // Stretching the end to the last tick of its day makes the end date inclusive: an end of
        // 10:00 on some day becomes 23:59:59.9999999 of that day.
        end = end.Date.AddDays(1).AddTicks(-1);

        IQueryable<WorkCompletionAct> query = _db.WorkCompletionActs
            .Include(a => a.Items)
            .Include(a => a.Contract)
            .Where(a => a.ActDate >= start && a.ActDate <= end);

        // With a department filter, acts with no contract are dropped.
        if (departmentId.HasValue)
            query = query.Where(a => a.Contract != null && a.Contract.DepartmentId == departmentId.Value);

        // Grouping and the sums below run in memory over the loaded acts and their items.
        var acts = await query.ToListAsync();

        // Example of the discount column: an original price of 100, a unit price of 80 and a
        // quantity of 3 give 300 - 240 = 60. An item with no original price adds 0. The average
        // unit price is a plain mean over items and is not weighted by quantity.
        var report = acts.SelectMany(a => a.Items)
            .GroupBy(i => i.ServiceName)
            .Select(g => new
            {
                ServiceName = g.Key,
                TotalQuantity = g.Sum(i => i.Quantity),
                Revenue = g.Sum(i => i.Quantity * i.UnitPrice),
                AverageUnitPrice = g.Average(i => i.UnitPrice),
                TotalDiscountGiven = g.Sum(i => (i.OriginalUnitPrice ?? i.UnitPrice) * i.Quantity - i.UnitPrice * i.Quantity)
            })
            .OrderByDescending(p => p.Revenue)
            .ToList();

        return Ok(report);
    }

    /// <summary>
    /// Генерирует Excel-отчёт по дневным итогам отделения.
    /// date — дата для расчёта (по умолчанию сегодня).
    /// </summary>
    [HttpGet("daily-summary/{departmentId}")]
    public async Task<IActionResult> DailySummary(Guid departmentId, [FromQuery] DateTime? date)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        // Any time part of the date is dropped, so the window always covers one whole day from
        // midnight to its last tick.
        var reportDate = (date?.Date ?? DateTime.UtcNow.Date);
        var start = DateTime.SpecifyKind(reportDate, DateTimeKind.Utc);
        var end = start.AddDays(1).AddTicks(-1);

        var department = await _db.Departments.FindAsync(departmentId);
        if (department == null)
            return NotFound(new { error = "Отделение не найдено" });

        // Only non-deleted contracts of the department count. Acts tied to deleted contracts are
        // therefore left out of the query below.
        var deptContractIds = await _db.Contracts
            .Where(c => !c.IsDeleted && c.DepartmentId == departmentId)
            .Select(c => c.Id)
            .ToListAsync();

        // WorkCompletionAct с позициями за дату (дата факта оказания услуг)
        var acts = await _db.WorkCompletionActs
            .AsNoTracking()
            .Where(a => (a.ClosingDate ?? a.ActDate) >= start
                        && (a.ClosingDate ?? a.ActDate) <= end
                        && a.ContractId.HasValue
                        && deptContractIds.Contains(a.ContractId.Value))
            .Include(a => a.Items)
            .Include(a => a.Contract)
            .Include(a => a.Client)
            .OrderBy(a => a.ActNumber)
            .ToListAsync();

        var rows = new List<DailySummaryRow>();
        foreach (var act in acts)
        {
            foreach (var item in act.Items)
            {
                // Contract fields fall back to the act's own date and to an empty number when the
                // contract is missing. Amount is recomputed from quantity and price and is not
                // read from the act.
                rows.Add(new DailySummaryRow
                {
                    ContractNumber = act.Contract?.ContractNumber ?? "",
                    ContractDate = act.Contract?.ContractDate ?? act.ActDate,
                    ContractEndDate = act.Contract?.ServiceEndDate ?? act.ActDate,
                    ClientName = GetClientName(act.Client),
                    ServiceName = item.ServiceName,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    OriginalUnitPrice = item.OriginalUnitPrice,
                    DiscountPercentage = item.DiscountPercentage,
                    Amount = item.Quantity * item.UnitPrice,
                    PaymentDate = act.ClosingDate ?? act.ActDate,
                    Note = act.Notes ?? ""
                });
            }
        }

        // Также учтём договоры без акта
        var dayContracts = await _db.Contracts
            .AsNoTracking()
            .Where(c => !c.IsDeleted
                        && c.DepartmentId == departmentId
                        && c.CreatedAt >= start
                        && c.CreatedAt <= end)
            .Include(c => c.Client)
            .Include(c => c.Items)
            .ToListAsync();

        // This set holds every contract of the department that has an act on any date. A contract
        // created today whose act falls on another day is therefore not treated as lacking an act.
        var actContractIds = (await _db.WorkCompletionActs
            .Where(a => a.ContractId.HasValue && deptContractIds.Contains(a.ContractId.Value))
            .Select(a => a.ContractId!.Value)
            .ToListAsync()).ToHashSet();

        var contractsWithoutAct = dayContracts.Where(c => !actContractIds.Contains(c.Id)).ToList();
        foreach (var contract in contractsWithoutAct)
        {
            // A contract with items yields one row per item. One without items yields a single
            // placeholder row.
            if (contract.Items.Any())
            {
                foreach (var item in contract.Items)
                {
                    rows.Add(new DailySummaryRow
                    {
                        ContractNumber = contract.ContractNumber,
                        ContractDate = contract.ContractDate,
                        ContractEndDate = contract.ServiceEndDate,
                        ClientName = GetClientName(contract.Client),
                        ServiceName = item.ServiceName,
                        Quantity = item.Quantity,
                        UnitPrice = item.UnitPrice,
                        Amount = item.Quantity * item.UnitPrice,
                        PaymentDate = contract.CreatedAt,
                        Note = (contract.Notes) + " (без акта)"
                    });
                }
            }
            else
            {
                // The placeholder row has zero quantity and price but carries the contract's
                // TotalAmount, so it still adds to the day's total.
                rows.Add(new DailySummaryRow
                {
                    ContractNumber = contract.ContractNumber,
                    ContractDate = contract.ContractDate,
                    ContractEndDate = contract.ServiceEndDate,
                    ClientName = GetClientName(contract.Client),
                    ServiceName = "Ожидает оказания услуг",
                    Quantity = 0,
                    UnitPrice = 0,
                    Amount = contract.TotalAmount,
                    PaymentDate = contract.CreatedAt,
                    Note = (contract.Notes) + " (без акта)"
                });
            }
        }

        // Sorting by the contract number string compares text, so act rows and contract rows end
        // up mixed together by number.
        rows = rows.OrderBy(r => r.ContractNumber).ToList();
        // The total includes the amounts of placeholder rows.
        var totalAmount = rows.Sum(r => r.Amount);

        var excelBytes = _export.ExportDailySummaryToExcel(
            department.Address ?? "",
            reportDate,
            rows,
            totalAmount);

        // The file name combines the department's number prefix with the report date formatted as
        // yyyyMMdd.
        var filename = $"daily_summary_{department.NumberPrefix}_{reportDate:yyyyMMdd}.xlsx";
        return File(excelBytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", filename);
    }
}
