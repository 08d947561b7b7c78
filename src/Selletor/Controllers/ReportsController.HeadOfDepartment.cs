/*
 * Builds the head-of-department Excel report for contracts created in a date range. It checks the
 * caller's permission, settles the range and the optional department, then loads the contracts and
 * their acts. Each contract becomes one or more flat rows that go to the export service, which
 * returns the workbook bytes. The small helpers at the end format decimals with RuCulture and
 * parse such text back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Helpers;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;
using System.Security.Claims;

namespace Ixdezo.Api.Selletor.Controllers;

public partial class ReportsController : ControllerBase
{
    /// <summary>
    /// Every query parameter is optional: with none, the report covers the last 30 days across all
    /// departments.
    /// </summary>
    [HttpGet("head-of-department")]
    public async Task<IActionResult> HeadOfDepartment(
        [FromQuery] Guid? departmentId,
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        // SpecifyKind only relabels the value as UTC and does not shift the clock time. The
        // default start is exactly 30 days before now, not midnight.
        var start = startDate.HasValue ? DateTime.SpecifyKind(startDate.Value, DateTimeKind.Utc) : DateTime.UtcNow.AddDays(-30);
        var end = endDate.HasValue ? DateTime.SpecifyKind(endDate.Value, DateTimeKind.Utc) : DateTime.UtcNow;
        // Moves the end to the last tick of its day so the whole end date is included, e.g. 10:00
        // on a day becomes 23:59:59.9999999 of that day.
        end = end.Date.AddDays(1).AddTicks(-1);

        Department? department = null;
        if (departmentId.HasValue)
        {
            // A 404 is returned only for an id that was given but not found; no id means all
            // departments.
            department = await _db.Departments.FindAsync(departmentId.Value);
            if (department == null) return NotFound(new { error = "Отделение не найдено" });
        }

        // Contracts are chosen by CreatedAt, not ContractDate. They are ordered by number, which
        // fixes the row order in the sheet.
        var contracts = await _db.Contracts.AsNoTracking()
            .Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end)
            .Where(c => !departmentId.HasValue || c.DepartmentId == departmentId.Value)
            .Include(c => c.Client)
            .Include(c => c.Items)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .Include(c => c.Workflow)
            .OrderBy(c => c.ContractNumber)
            .ToListAsync();

        // Load all acts for these contracts
        var contractIds = contracts.Select(c => c.Id).ToHashSet();
        // Acts must also have an ActDate inside the range, so a contract whose only acts fall
        // outside it is reported from its own items.
        var acts = await _db.WorkCompletionActs.AsNoTracking()
            .Include(a => a.Items)
            .Include(a => a.Client)
            .Where(a => a.ActDate >= start && a.ActDate <= end
                        && a.ContractId != null && contractIds.Contains(a.ContractId!.Value))
            .ToListAsync();

        // The empty first entry lets a month number from 1 to 12 index its name directly.
        var monthNames = new[] { "", "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь",
                             "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь" };

        var reportRows = new List<HeadOfDeptRow>();
        foreach (var c in contracts)
        {
            // Acts are sorted by date so each contract's rows appear in chronological order.
            var contractActs = acts.Where(a => a.ContractId == c.Id).OrderBy(a => a.ActDate).ToList();
            var client = c.Client;
            // Falls back to the guardian's phone, then to an empty string.
            var phone = client?.Phone ?? client?.GuardianPhone ?? "";

            // Acts take priority over contract items. A contract whose acts all have no items
            // yields no rows at all.
            if (contractActs.Any())
            {
                foreach (var act in contractActs)
                {
                    foreach (var actItem in act.Items)
                    {
                        // Act notes take precedence over contract notes. For example, 3 × 1500.00
                        // gives an Amount of 4500.00.
                        reportRows.Add(new HeadOfDeptRow
                        {
                            ContractNumber = c.ContractNumber,
                            ContractDate = c.ContractDate,
                            ClientName = client?.FullName ?? "",
                            ServiceName = actItem.ServiceName,
                            Quantity = actItem.Quantity,
                            UnitPrice = actItem.UnitPrice,
                            OriginalUnitPrice = actItem.OriginalUnitPrice,
                            DiscountPercentage = actItem.DiscountPercentage,
                            Amount = actItem.Quantity * actItem.UnitPrice,
                            ActDate = act.ActDate,
                            Phone = phone,
                            SignerName = c.Signer?.FullName ?? "",
                            Notes = act.Notes ?? c.Notes ?? "",
                        });
                    }
                }
            }
            else if (c.Items.Any())
            {
                // Rows built from contract items leave OriginalUnitPrice and DiscountPercentage at
                // their defaults and use CreatedAt as the act date.
                foreach (var contractItem in c.Items)
                {
                    reportRows.Add(new HeadOfDeptRow
                    {
                        ContractNumber = c.ContractNumber,
                        ContractDate = c.ContractDate,
                        ClientName = client?.FullName ?? "",
                        ServiceName = contractItem.ServiceName,
                        Quantity = contractItem.Quantity,
                        UnitPrice = contractItem.UnitPrice,
                        Amount = contractItem.Quantity * contractItem.UnitPrice,
                        ActDate = c.CreatedAt,
                        Phone = phone,
                        SignerName = c.Signer?.FullName ?? "",
                        Notes = c.Notes + " (без акта)",
                    });
                }
            }
            else
            {
                // The placeholder row shows the contract's TotalAmount even though its quantity
                // and price are zero.
                reportRows.Add(new HeadOfDeptRow
                {
                    ContractNumber = c.ContractNumber,
                    ContractDate = c.ContractDate,
                    ClientName = client?.FullName ?? "",
                    ServiceName = "Ожидает оказания услуг",
                    Quantity = 0,
                    UnitPrice = 0,
                    Amount = c.TotalAmount,
                    ActDate = c.CreatedAt,
                    Phone = phone,
                    SignerName = c.Signer?.FullName ?? "",
                    Notes = c.Notes + " (без акта)",
                });
            }
        }

        var deptName = department?.Name ?? "Все отделения";
        var deptAddress = department?.Address ?? "";

        var excelBytes = _export.ExportHeadOfDepartmentReport(
            deptName, deptAddress, start, end, reportRows, monthNames);

        // Because end was moved only within its own day, the second date in the name is still the
        // requested end date.
        var fileName = $"head_of_dept_{department?.NumberPrefix ?? "all"}_{start:yyyyMMdd}_{end:yyyyMMdd}.xlsx";
        return File(excelBytes,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
    }

    // Helper: format decimal as ru-RU string
    private string Fmt(decimal v) => v.ToString("N2", RuCulture);
    /// <summary>
    /// Parses text produced by Fmt back into a value and returns 0 when parsing fails.
    /// </summary>
    private decimal ParseFmt(string s)
    {
        // Strips non-breaking and ordinary spaces used as group separators and turns the decimal
        // comma into a point, so "1 234,50" becomes "1234.50" and parses as 1234.50.
        s = s.Replace("\u00A0", "").Replace(" ", "").Replace(",", ".");
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }
}
