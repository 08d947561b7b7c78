/*
 * Builds report files from rows that callers have already shaped. Excel output goes through one
 * worksheet builder. It writes a merged bold title, optional subtitles, a bold header row, data
 * rows typed by value and an optional text totals row, then borders the table. The PDF path
 * renders the same table as encoded HTML and converts it to DOCX, then to PDF. The two department
 * reports group, number and total their own rows before handing them to the builder.
 */
using System.Globalization;
using System.Net;
using System.Text;
using ClosedXML.Excel;
using Ixdezo.Api.Selletor.Helpers;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>Строка сводной ведомости отделения за день (reports/daily-summary).</summary>
public class DailySummaryRow : ServiceReportRow
{
    /// <summary>
    /// Nullable, so a row without an end date leaves that cell empty.
    /// </summary>
    public DateTime? ContractEndDate { get; set; }
    public DateTime PaymentDate { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// Выгрузка отчётов модуля «Платные услуги»: Excel (ClosedXML) и PDF (HTML → DOCX → PDF
/// конвертерами модуля). Строки и итоги приходят уже отформатированными.
/// </summary>
public class ReportExportService
{
    /// <summary>
    /// Russian culture, used to lowercase month names in the subtotal labels.
    /// </summary>
    private static readonly CultureInfo Ru = new("ru-RU");

    public byte[] ExportToExcel(string title, string[] headers, List<string[]> rows, string[]? totals)
    {
        // Strings are passed as objects, so every cell falls to the text branch of the builder; no
        // subtitles are written.
        return Excel(title, Array.Empty<string>(), headers, rows.Select(r => r.Cast<object?>().ToArray()), totals);
    }

    public byte[] ExportToPdf(string title, string[] headers, List<string[]> rows, string[]? totals)
    {
        // Every value is HTML-encoded, so text such as '<' appears literally rather than as
        // markup.
        string Cells(IEnumerable<string> values, string tag) =>
            "<tr>" + string.Concat(values.Select(v => $"<{tag}>{WebUtility.HtmlEncode(v)}</{tag}>")) + "</tr>";

        var html = new StringBuilder();
        html.Append($"<h2 style=\"text-align:center\">{WebUtility.HtmlEncode(title)}</h2><table border=\"1\">");
        html.Append(Cells(headers, "th"));
        foreach (var r in rows) html.Append(Cells(r, "td"));
        if (totals != null) html.Append(Cells(totals, "th"));
        html.Append("</table>");

        using var docx = new MemoryStream(DocxHtmlConverter.HtmlToDocx(html.ToString()));
        return DocxPdfConverter.Convert(docx);
    }

    /// <summary>Отчёт заведующего: услуги по договорам периода, по месяцам дат актов, с итогами.</summary>
    public byte[] ExportHeadOfDepartmentReport(string departmentName, string departmentAddress,
        DateTime start, DateTime end, List<HeadOfDeptRow> rows, string[] monthNames)
    {
        var headers = new[] { "№", "Договор", "Дата договора", "Получатель услуг", "Телефон", "Услуга", "Кол-во",
            "Цена, ₽", "Цена без скидки, ₽", "Скидка, %", "Сумма, ₽", "Дата акта", "Подписант", "Примечание" };
        var lines = new List<object?[]>();
        var n = 1;
        // Rows are sorted by act date before grouping, and grouping keeps first-seen order, so
        // months come out chronologically. The counter n runs on across months rather than
        // restarting.
        foreach (var month in rows.OrderBy(r => r.ActDate).GroupBy(r => new { r.ActDate.Year, r.ActDate.Month }))
        {
            // Month label row with an empty first cell, which the builder makes bold. monthNames
            // is indexed by month number 1–12, so it needs at least 13 entries.
            lines.Add(new object?[] { null, $"{monthNames[month.Key.Month]} {month.Key.Year}" });
            lines.AddRange(month.Select(r => new object?[] { n++, r.ContractNumber, r.ContractDate, r.ClientName, r.Phone,
                r.ServiceName, r.Quantity, r.UnitPrice, r.OriginalUnitPrice, r.DiscountPercentage, r.Amount, r.ActDate, r.SignerName, r.Notes }));
            // Subtotal values sit in the quantity column (index 6) and the amount column (index
            // 10) to line up with the headers.
            lines.Add(new object?[] { null, $"Итого за {monthNames[month.Key.Month].ToLower(Ru)}", null, null, null, null,
                month.Sum(r => r.Quantity), null, null, null, month.Sum(r => r.Amount) });
        }
        lines.Add(new object?[] { null, "ИТОГО", null, null, null, null, rows.Sum(r => r.Quantity), null, null, null, rows.Sum(r => r.Amount) });

        // Totals are already among the lines, so no separate totals row is passed.
        return Excel($"Отчёт заведующего отделением: {departmentName}",
            new[] { departmentAddress, $"Период: {start:dd.MM.yyyy} — {end:dd.MM.yyyy}" }, headers, lines, null);
    }

    /// <summary>Сводная ведомость отделения за день.</summary>
    public byte[] ExportDailySummaryToExcel(string departmentAddress, DateTime reportDate,
        List<DailySummaryRow> rows, decimal totalAmount)
    {
        var headers = new[] { "№", "Договор", "Дата договора", "Окончание услуг", "Получатель услуг", "Услуга", "Кол-во",
            "Цена, ₽", "Цена без скидки, ₽", "Скидка, %", "Сумма, ₽", "Дата оплаты", "Примечание" };
        var n = 1;
        // Numbering happens lazily as the builder enumerates the sequence once, giving 1, 2, 3 in
        // row order.
        var lines = rows.Select(r => new object?[] { n++, r.ContractNumber, r.ContractDate, r.ContractEndDate, r.ClientName,
            r.ServiceName, r.Quantity, r.UnitPrice, r.OriginalUnitPrice, r.DiscountPercentage, r.Amount, r.PaymentDate, r.Note })
            .Append(new object?[] { null, "Итого", null, null, null, null, null, null, null, null, totalAmount });

        return Excel($"Сводная ведомость за {reportDate:dd.MM.yyyy}", new[] { departmentAddress }, headers, lines, null);
    }

    /// <summary>Лист: заголовок (объединённый, полужирный), подзаголовки, шапка, строки, строка итогов.</summary>
    private static byte[] Excel(string title, string[] subtitles, string[] headers, IEnumerable<object?[]> rows, string[]? totals)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Отчёт");
        // At least one column, so the merged title range is valid even with no headers.
        var width = Math.Max(headers.Length, 1);
        var row = 1;

        void Merged(string text, bool bold, double size)
        {
            var range = ws.Range(row, 1, row, width).Merge();
            range.Value = text;
            range.Style.Font.Bold = bold;
            range.Style.Font.FontSize = size;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;
        }

        Merged(title, true, 14);
        foreach (var s in subtitles.Where(s => !string.IsNullOrWhiteSpace(s))) Merged(s, false, 11);
        row++;

        var first = row;
        for (var i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
        ws.Row(row).Style.Font.Bold = true;
        row++;

        foreach (var values in rows)
        {
            for (var i = 0; i < values.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                // Cell type follows the value. Decimals get a grouped two-decimal format, dates
                // get dd.MM.yyyy and ints stay numeric. Null leaves the cell blank, and anything
                // else becomes text.
                switch (values[i])
                {
                    case null: break;
                    case decimal d: cell.Value = d; cell.Style.NumberFormat.Format = "#,##0.00"; break;
                    case DateTime dt: cell.Value = dt; cell.Style.DateFormat.Format = "dd.MM.yyyy"; break;
                    case int k: cell.Value = k; break;
                    default: cell.Value = values[i]!.ToString(); break;
                }
            }
            // A null first cell marks month labels and total rows, since the report data rows put
            // their number there.
            if (values[0] == null) ws.Row(row).Style.Font.Bold = true; // подзаголовок или итог
            row++;
        }

        if (totals != null)
        {
            for (var i = 0; i < totals.Length; i++) ws.Cell(row, i + 1).Value = totals[i];
            ws.Row(row).Style.Font.Bold = true;
            row++;
        }

        // Borders run from the header row to the last written row, but only across the header
        // width.
        var table = ws.Range(first, 1, row - 1, width);
        table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        ws.Columns(1, width).AdjustToContents();

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }
}
