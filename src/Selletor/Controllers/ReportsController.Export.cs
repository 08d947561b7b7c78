/*
 * Builds a tabular report over a date range and returns it as an Excel or PDF file. The action
 * checks a permission, turns the query dates into a UTC range that runs to the end of the last
 * day, then runs the switch branch for the requested report type. Each branch loads contracts and
 * completion acts into memory, aggregates them into string rows, and, except for the summary, a
 * totals row. Title, headers, rows and totals then go to the export service. Unknown report types
 * get a 400 before any file is built.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

public partial class ReportsController : ControllerBase
{
    [HttpGet("export/{reportType}")]
    public async Task<IActionResult> Export(
        [FromRoute] string reportType,
        [FromQuery] string? format,
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate,
        [FromQuery] Guid? departmentId)
    {
        // The permission check runs before any database query, so a user without the permission
        // gets 403 and no data is loaded.
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        // With no dates given, the range is the last 30 days up to now. SpecifyKind only relabels
        // the value as UTC and does not shift it. The start keeps its time of day, while the end
        // is widened to the whole day below.
        var start = DateTime.SpecifyKind(startDate ?? DateTime.UtcNow.AddDays(-30), DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(endDate ?? DateTime.UtcNow, DateTimeKind.Utc);
        // Moves the end to the last tick of its calendar day, so an end at 10:00 becomes
        // 23:59:59.9999999 that same day and the inclusive <= comparisons take in the whole final
        // day.
        end = end.Date.AddDays(1).AddTicks(-1);

        var rows = new List<string[]>();
        // Only the summary branch leaves this null, so its file has no totals row.
        string[]? totals = null;
        string title;
        string[] headers;
        switch (reportType)
        {
            case "summary":
            {
                title = $"Сводный отчёт ({start:dd.MM.yyyy} — {end:dd.MM.yyyy})";
                headers = new[] { "Показатель", "Значение" };
                // Contracts are filtered by creation date and soft deletion. Acts are filtered by
                // act date only, so the two counts can refer to different sets of work.
                var contracts = await _db.Contracts.Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end).ToListAsync();
                var acts = await _db.WorkCompletionActs
                    .Include(a => a.Items)
                    .Where(a => a.ActDate >= start && a.ActDate <= end).ToListAsync();
                rows.Add(new[] { "Договоров", contracts.Count.ToString() });
                rows.Add(new[] { "Уникальных клиентов", contracts.Select(c => c.ClientId).Distinct().Count().ToString() });
                rows.Add(new[] { "Актов", acts.Count.ToString() });
                rows.Add(new[] { "Процедур", acts.SelectMany(a => a.Items).Sum(i => i.Quantity).ToString() });
                rows.Add(new[] { "Выручка, ₽", Fmt(acts.Sum(a => a.TotalAmount)) });
                break;
            }
            case "by-department":
            {
                title = $"Отчёт по отделениям ({start:dd.MM.yyyy} — {end:dd.MM.yyyy})";
                headers = new[] { "Отделение", "Договоров", "Клиентов", "Актов", "Процедур", "Выручка, ₽" };
                // Only active departments get a row. A contract or act tied to an inactive
                // department appears in no department row and not in the "no department" row. It
                // is therefore also missing from the totals, which are summed from the rows.
                var departments = await _db.Departments.Where(d => d.IsActive).ToListAsync();
                var contracts = await _db.Contracts.Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end).ToListAsync();
                // Contract is included because acts are assigned to a department through their
                // contract's DepartmentId in the in-memory filters below.
                var acts = await _db.WorkCompletionActs
                    .Include(a => a.Items).Include(a => a.Contract)
                    .Where(a => a.ActDate >= start && a.ActDate <= end).ToListAsync();
                foreach (var d in departments)
                {
                    rows.Add(new[]
                    {
                        d.Name,
                        contracts.Count(c => c.DepartmentId == d.Id).ToString(),
                        contracts.Where(c => c.DepartmentId == d.Id).Select(c => c.ClientId).Distinct().Count().ToString(),
                        acts.Count(a => a.Contract?.DepartmentId == d.Id).ToString(),
                        acts.Where(a => a.Contract?.DepartmentId == d.Id).SelectMany(a => a.Items).Sum(i => i.Quantity).ToString(),
                        Fmt(acts.Where(a => a.Contract?.DepartmentId == d.Id).Sum(a => a.TotalAmount))
                    });
                }
                var noDept = contracts.Count(c => !c.DepartmentId.HasValue);
                // Contract?.DepartmentId == null is true both for an act whose contract has no
                // department and for one whose Contract is not loaded. The extra row appears when
                // there are such acts or any contract without a department.
                if (noDept > 0 || acts.Any(a => a.Contract?.DepartmentId == null))
                    rows.Add(new[]
                    {
                        "Без отделения",
                        noDept.ToString(),
                        contracts.Where(c => !c.DepartmentId.HasValue).Select(c => c.ClientId).Distinct().Count().ToString(),
                        acts.Count(a => a.Contract?.DepartmentId == null).ToString(),
                        acts.Where(a => a.Contract?.DepartmentId == null).SelectMany(a => a.Items).Sum(i => i.Quantity).ToString(),
                        Fmt(acts.Where(a => a.Contract?.DepartmentId == null).Sum(a => a.TotalAmount))
                    });
                // Totals are summed from the already formatted row cells, so the revenue total
                // depends on ParseFmt reading back what Fmt wrote. The client total adds per-row
                // distinct counts, so a client with contracts in two departments is counted twice.
                totals = new[]
                {
                    "ИТОГО",
                    rows.Sum(r => int.Parse(r[1])).ToString(),
                    rows.Sum(r => int.Parse(r[2])).ToString(),
                    rows.Sum(r => int.Parse(r[3])).ToString(),
                    rows.Sum(r => int.Parse(r[4])).ToString(),
                    Fmt(rows.Sum(r => ParseFmt(r[5])))
                };
                break;
            }
            case "by-day":
            {
                title = $"Отчёт по дням ({start:dd.MM.yyyy} — {end:dd.MM.yyyy})";
                headers = new[] { "Дата", "Договоров", "Актов", "Процедур", "Выручка, ₽" };
                var acts = await _db.WorkCompletionActs
                    .Include(a => a.Items)
                    .Where(a => a.ActDate >= start && a.ActDate <= end).ToListAsync();
                var contracts = await _db.Contracts.Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end).ToListAsync();
                // Both end days are counted, so a range from the 1st to the 3rd gives 3 rows. Days
                // with no activity still get a row of zeros.
                var days = (int)(end.Date - start.Date).TotalDays + 1;
                for (var i = 0; i < days; i++)
                {
                    var day = start.Date.AddDays(i);
                    // Rows are matched on the Date part of the stored timestamps, so a day
                    // boundary is midnight of those values as stored.
                    rows.Add(new[]
                    {
                        day.ToString("dd.MM.yyyy"),
                        contracts.Count(c => c.CreatedAt.Date == day).ToString(),
                        acts.Count(a => a.ActDate.Date == day).ToString(),
                        acts.Where(a => a.ActDate.Date == day).SelectMany(a => a.Items).Sum(ii => ii.Quantity).ToString(),
                        Fmt(acts.Where(a => a.ActDate.Date == day).Sum(a => a.TotalAmount))
                    });
                }
                totals = new[]
                {
                    "ИТОГО",
                    rows.Sum(r => int.Parse(r[1])).ToString(),
                    rows.Sum(r => int.Parse(r[2])).ToString(),
                    rows.Sum(r => int.Parse(r[3])).ToString(),
                    Fmt(rows.Sum(r => ParseFmt(r[4])))
                };
                break;
            }
            case "by-month":
            {
                title = $"Отчёт по месяцам ({start:dd.MM.yyyy} — {end:dd.MM.yyyy})";
                headers = new[] { "Месяц", "Договоров", "Актов", "Процедур", "Выручка, ₽" };
                // The empty first entry lets Month, which runs from 1 to 12, index the array
                // directly.
                var monthNames = new[] { "", "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь" };
                var acts = await _db.WorkCompletionActs
                    .Include(a => a.Items)
                    .Where(a => a.ActDate >= start && a.ActDate <= end).ToListAsync();
                var contracts = await _db.Contracts.Where(c => !c.IsDeleted && c.CreatedAt >= start && c.CreatedAt <= end).ToListAsync();
                // Only months that have at least one act or contract get a row, so unlike the
                // by-day report, empty months are left out. The anonymous year/month pairs compare
                // by value, which makes Union merge equal months.
                var months = acts.Select(a => new { a.ActDate.Year, a.ActDate.Month })
                    .Union(contracts.Select(c => new { c.CreatedAt.Year, c.CreatedAt.Month }))
                    .Distinct().OrderBy(m => m.Year).ThenBy(m => m.Month);
                foreach (var m in months)
                {
                    rows.Add(new[]
                    {
                        $"{monthNames[m.Month]} {m.Year}",
                        contracts.Count(c => c.CreatedAt.Year == m.Year && c.CreatedAt.Month == m.Month).ToString(),
                        acts.Count(a => a.ActDate.Year == m.Year && a.ActDate.Month == m.Month).ToString(),
                        acts.Where(a => a.ActDate.Year == m.Year && a.ActDate.Month == m.Month).SelectMany(a => a.Items).Sum(ii => ii.Quantity).ToString(),
                        Fmt(acts.Where(a => a.ActDate.Year == m.Year && a.ActDate.Month == m.Month).Sum(a => a.TotalAmount))
                    });
                }
                totals = new[]
                {
                    "ИТОГО",
                    rows.Sum(r => int.Parse(r[1])).ToString(),
                    rows.Sum(r => int.Parse(r[2])).ToString(),
                    rows.Sum(r => int.Parse(r[3])).ToString(),
                    Fmt(rows.Sum(r => ParseFmt(r[4])))
                };
                break;
            }
            case "by-procedure":
            {
                title = $"Отчёт по процедурам ({start:dd.MM.yyyy} — {end:dd.MM.yyyy})";
                headers = new[] { "№", "Услуга", "Кол-во", "Ср. цена, ₽", "Выручка, ₽" };
                // The query stays composable here, so the optional department filter is added to
                // the SQL before loading. When a department is given, acts without a contract are
                // excluded.
                var q = _db.WorkCompletionActs.Include(a => a.Items).Include(a => a.Contract)
                    .Where(a => a.ActDate >= start && a.ActDate <= end);
                if (departmentId.HasValue)
                    q = q.Where(a => a.Contract != null && a.Contract.DepartmentId == departmentId.Value);
                var acts = await q.ToListAsync();
                // Items are grouped by service name. Avg is a plain mean of unit prices, not
                // weighted by quantity. For example, 1 item at 100 and 3 at 200 give Count 4,
                // Revenue 700 and Avg 150.
                var grouped = acts.SelectMany(a => a.Items).GroupBy(i => i.ServiceName)
                    .Select(g => new { Name = g.Key, Count = g.Sum(i => i.Quantity), Revenue = g.Sum(i => i.Quantity * i.UnitPrice), Avg = g.Average(i => i.UnitPrice) })
                    .OrderByDescending(p => p.Revenue).ToList();
                // Row numbers follow the descending-revenue order, so number 1 is the service with
                // the highest revenue.
                var n = 1;
                foreach (var p in grouped)
                    rows.Add(new[] { (n++).ToString(), p.Name, p.Count.ToString(), Fmt(p.Avg), Fmt(p.Revenue) });
                // The totals here are summed from the grouped values, not from the formatted
                // cells. The average column has no total.
                totals = new[]
                {
                    "", "ИТОГО",
                    grouped.Sum(p => p.Count).ToString(),
                    "—",
                    Fmt(grouped.Sum(p => p.Revenue))
                };
                break;
            }
            default:
                return BadRequest(new { message = "Unknown report type" });
        }

        // The comparison is exact and case-sensitive. Any other value, including a missing format
        // or "Excel", produces a PDF.
        if (format == "excel")
            return File(_export.ExportToExcel(title, headers, rows, totals), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", reportType + ".xlsx");

        return File(_export.ExportToPdf(title, headers, rows, totals), "application/pdf", reportType + ".pdf");
    }
}
