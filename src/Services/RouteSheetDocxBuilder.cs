/*
 * Builds a landscape A4 Word document in memory and returns its bytes. The document holds a route
 * sheet table with one row per procedure and one column per date, then a person-days line, a
 * signer block and, when there are signatures, a bordered box listing them. Build first picks the
 * dates: the given print dates, or 30 days in a row from the sheet start. It then derives column
 * widths that fit the page content width and appends the title, table, totals and page setup in
 * that order. The helpers create table, cell and paragraph elements with shared borders, shading
 * and font settings.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Services;

/// <summary>
/// Формирование Word Маршрутного листа (таблица процедур по датам).
/// При наличии подписей добавляется блок с данными КЭП.
/// </summary>
public static class RouteSheetDocxBuilder
{
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the array has to start with Sunday.
    /// </summary>
    private static readonly string[] DayNamesRu = { "Вс", "Пн", "Вт", "Ср", "Чт", "Пт", "Сб" };

    /// <summary>
    /// Ширина страницы для альбомной ориентации (A4 альбомная) = 16838 twips.
    /// Поля страницы — 567 twips (~1 см) с каждой стороны.
    /// </summary>
    private const int PageContentWidth = 16838 - 2 * 567; // 15704 twips

    /// <summary>
    /// Returns the bytes of a complete .docx file. Entries whose Procedure is null are grouped
    /// under an empty name with sort order 0.
    /// </summary>
    public static byte[] Build(
        RouteSheet sheet,
        List<RouteSheetEntry> entries,
        List<DocumentSignature> signatures,
        Signer? signer,
        string contractNumber,
        string clientFullName,
        string departmentName,
        List<DateTime> printDates)
    {
        // Print dates are used as given, with no sorting, so the period text shows whatever dates
        // are first and last in the list.
        var dates = printDates.Count > 0
            ? printDates
            : FallbackDates(sheet.StartDate);

        var dateCount = dates.Count;

        // ── Подбор ширин столбцов с учётом размера страницы ──────────────────
        // Для листов более чем на 25 дней фиксированные столбцы делаются уже.
        var procColW = dateCount > 25 ? 2100 : 2500;  // процедура
        var sumColW = dateCount > 25 ? 560 : 640;    // итого
        var fioColW = dateCount > 25 ? 1750 : 2100;  // ФИО специалиста
        var dateColW = (PageContentWidth - procColW - sumColW - fioColW)
                            / Math.Max(1, dateCount);

        // Узкие столбцы дат (менее 420 twips) — шрифт уменьшается.
        var dateFontPt = dateColW < 420 ? 6 : 8;
        var cellFontPt = dateColW < 420 ? 6 : 8;

        // Строим срез колонок для передачи в MakeCell (дата/итого/ФИО)
        var colWidths = new List<int> { procColW };
        for (int i = 0; i < dateCount; i++) colWidths.Add(dateColW);
        colWidths.Add(sumColW);      // Итого
        colWidths.Add(fioColW);      // ФИО специалиста

        // ToArray is called only after the inner using has disposed the document, because the
        // package is written to the stream on dispose.
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = mainPart.Document.AppendChild(new Body());

            body.AppendChild(MakeParagraph("МАРШРУТНЫЙ ЛИСТ", bold: true, sizePt: 14,
                align: JustificationValues.Center, spaceAfterPt: 3));

            // Shows the first and last dates as day.month, for example "01.03 — 30.03".
            var periodText = dates.Count > 0
                ? $"{dates[0]:dd.MM} — {dates[^1]:dd.MM}"
                : sheet.StartDate.ToString("dd.MM");
            body.AppendChild(MakeParagraph(
                $"Договор №{contractNumber} — {clientFullName}  |  Отделение: {departmentName}  |  Период: {periodText}",
                align: JustificationValues.Center, sizePt: 9, spaceAfterPt: 5));

            // Maps procedure id text to a specialist name; any parse problem yields an empty map
            // and a blank specialist column.
            var specialists = ParseSpecialists(sheet.SpecialistNames);

            var table = body.AppendChild(new Table());
            table.AppendChild(MakeTableProperties(colWidths.Sum()));

            var grid = new TableGrid();
            foreach (var w in colWidths)
                grid.AppendChild(new GridColumn { Width = w.ToString() });
            table.AppendChild(grid);

            // Header row
            var headerRow = new TableRow();
            // TableHeader makes Word repeat this row at the top of every page the table spans.
            headerRow.AppendChild(new TableRowProperties(new TableHeader()));
            headerRow.AppendChild(MakeCell("Процедура", procColW, header: true,
                align: JustificationValues.Left, sizePt: cellFontPt));
            foreach (var d in dates)
                headerRow.AppendChild(MakeDateHeaderCell(d, dateColW, dateFontPt));
            headerRow.AppendChild(MakeCell("Итого", sumColW, header: true,
                align: JustificationValues.Center, sizePt: cellFontPt));
            headerRow.AppendChild(MakeCell("ФИО специалиста", fioColW, header: true,
                align: JustificationValues.Left, sizePt: cellFontPt));
            table.AppendChild(headerRow);

            // The key combines id, name and sort order. Rows are ordered by sort order, then by
            // name.
            var grouped = entries
                .GroupBy(e => new { e.ProcedureId, Name = e.Procedure?.Name ?? "", Sort = e.Procedure?.SortOrder ?? 0 })
                .OrderBy(g => g.Key.Sort)
                .ThenBy(g => g.Key.Name)
                .ToList();

            foreach (var g in grouped)
            {
                var row = new TableRow();
                row.AppendChild(MakeCell(g.Key.Name, procColW, false, JustificationValues.Left, sizePt: cellFontPt));

                int procTotal = 0;
                foreach (var d in dates)
                {
                    // A date cell is ticked if any completed entry in the group falls on that
                    // calendar day, with time ignored. Several completed entries on one day still
                    // count once. Dates outside the printed columns are not counted. Example:
                    // completions on 3 printed days give a total of "3".
                    bool done = g.Any(e => e.Completed && e.Date.Date == d.Date);
                    if (done) procTotal++;
                    row.AppendChild(MakeCell(
                        done ? "✓" : "",
                        dateColW,
                        false,
                        JustificationValues.Center,
                        sizePt: cellFontPt,
                        weekend: IsWeekend(d),
                        colorHex: done ? "16A34A" : null,
                        bold: done));
                }

                row.AppendChild(MakeCell(procTotal.ToString(), sumColW, false,
                    JustificationValues.Center, sizePt: cellFontPt, bold: true));

                // Looks up the specialist by ProcedureId.ToString(), so the JSON keys must be ids
                // in that text form; a missing key leaves the cell blank.
                var spec = specialists.TryGetValue(g.Key.ProcedureId.ToString(), out var s) ? s : "";
                row.AppendChild(MakeCell(spec, fioColW, false, JustificationValues.Left, sizePt: cellFontPt));
                table.AppendChild(row);
            }

            // A closed sheet uses its stored count. Otherwise the code counts distinct calendar
            // days with any completed entry across all procedures, printed or not. Example: two
            // procedures both completed on the same day add 1.
            var personDays = sheet.Status == "closed"
                ? sheet.PersonDays
                : entries.Where(e => e.Completed).Select(e => e.Date.Date).Distinct().Count();

            body.AppendChild(MakeParagraph($"Чел-дней: {personDays}",
                bold: true, sizePt: 9, spaceBeforePt: 5, spaceAfterPt: 2));

            // Without a signer, a default post title is printed and the name line is left empty.
            var signerPost = signer?.Position ?? "Заведующий обособленным подразделением";
            var signerFio = signer?.FullName ?? "";
            body.AppendChild(MakeParagraph(signerPost, sizePt: 9, spaceBeforePt: 10, spaceAfterPt: 0));
            // The underscore line with space above it is where the handwritten signature goes.
            body.AppendChild(MakeParagraph("____________________", sizePt: 9, spaceBeforePt: 18, spaceAfterPt: 0));
            body.AppendChild(MakeParagraph(signerFio, sizePt: 9, spaceAfterPt: 0));

            // The signature box is added only when at least one signature exists; it is a one-cell
            // table spanning the full content width.
            if (signatures.Count > 0)
            {
                var kepTable = new Table();
                kepTable.AppendChild(MakeKepTableProperties());
                var kepGrid = new TableGrid();
                kepGrid.AppendChild(new GridColumn { Width = PageContentWidth.ToString() });
                kepTable.AppendChild(kepGrid);

                var kepRow = new TableRow();
                var kepCell = new TableCell();
                var cellProps = new TableCellProperties();
                cellProps.AppendChild(new TableCellWidth
                {
                    Width = PageContentWidth.ToString(),
                    Type = TableWidthUnitValues.Dxa
                });
                kepCell.AppendChild(cellProps);

                kepCell.AppendChild(MakeParagraph(
                    "Документ подписан усиленной квалифицированной электронной подписью (КЭП):",
                    bold: true, sizePt: 8, spaceBeforePt: 2, spaceAfterPt: 2));

                foreach (var s in signatures)
                {
                    // CreatedAt is shown in the server's local time. Verified only chooses which
                    // status text is appended.
                    var line = $"✓ {s.SignerName} — {s.CertificateSubject} — {s.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm} "
                          + $"{(s.Verified ? "(подпись подтверждена)" : "(подпись сохранена)")}";
                    kepCell.AppendChild(MakeParagraph(line, sizePt: 7, spaceBeforePt: 0, spaceAfterPt: 1));
                }

                kepRow.AppendChild(kepCell);
                kepTable.AppendChild(kepRow);
                body.AppendChild(kepTable);
            }

            // Альбомная ориентация (A4 landscape)
            var sectionProps = new SectionProperties();
            // Width and height are the landscape values and are paired with the landscape
            // orientation flag.
            sectionProps.AppendChild(new PageSize
            {
                Width = 16838,      // A4 landscape width (297 mm * 56.7 twips/mm)
                Height = 11906,     // A4 landscape height (210 mm * 56.7)
                Orient = PageOrientationValues.Landscape
            });
            sectionProps.AppendChild(new PageMargin
            {
                Top = 454,    // ~8 мм
                Bottom = 454,
                Left = 567,    // ~1 см
                Right = 567,
                Header = 0,
                Footer = 0,
                Gutter = 0
            });
            body.AppendChild(sectionProps);

            // Writes the main document part into the package before it is disposed.
            mainPart.Document.Save();
        }
        return ms.ToArray();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static List<DateTime> FallbackDates(DateTime startDate)
    {
        // Без заданных дат печати: 30 дней подряд от даты начала.
        var result = new List<DateTime>();
        for (int i = 0; i < 30; i++)
            result.Add(startDate.Date.AddDays(i));
        return result;
    }

    /// <summary>
    /// Used both for header shading and for body cell shading.
    /// </summary>
    private static bool IsWeekend(DateTime d) =>
        d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday;

    /// <summary>
    /// A null or blank string, a JSON null, or any exception from malformed JSON or non-string
    /// values all give an empty map, so printing never fails on this field.
    /// </summary>
    private static Dictionary<string, string> ParseSpecialists(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, string>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Border size is in eighths of a point, so 4 gives half-point lines. Fixed layout makes Word
    /// keep the given widths instead of auto-fitting them to the content.
    /// </summary>
    private static TableProperties MakeTableProperties(int totalWidth)
    {
        var borders = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });

        var props = new TableProperties();
        props.AppendChild(borders);
        props.AppendChild(new TableWidth { Width = totalWidth.ToString(), Type = TableWidthUnitValues.Dxa });
        props.AppendChild(new TableLayout { Type = TableLayoutValues.Fixed });
        return props;
    }

    /// <summary>
    /// Same borders as the main table, but without fixed layout; the width is the full page content
    /// width.
    /// </summary>
    private static TableProperties MakeKepTableProperties()
    {
        var borders = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });

        var props = new TableProperties();
        props.AppendChild(borders);
        props.AppendChild(new TableWidth { Width = PageContentWidth.ToString(), Type = TableWidthUnitValues.Dxa });
        return props;
    }

    /// <summary>
    /// Stacks the weekday abbreviation one point smaller above the bold day.month date, for example
    /// 5 pt over 6 pt on narrow columns. Weekend header fill F2F2F2 is darker than the body weekend
    /// fill F7F7F7.
    /// </summary>
    private static TableCell MakeDateHeaderCell(DateTime d, int width, int fontPt)
    {
        var props = new TableCellProperties();
        props.AppendChild(new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa });
        props.AppendChild(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });
        if (IsWeekend(d))
            props.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F2F2F2" });
        var cell = new TableCell(props);
        var dayName = DayNamesRu[(int)d.DayOfWeek];
        cell.AppendChild(MakeParagraph(dayName, bold: false, sizePt: fontPt - 1,
            align: JustificationValues.Center, spaceAfterPt: 0));
        cell.AppendChild(MakeParagraph(d.ToString("dd.MM"), bold: true, sizePt: fontPt,
            align: JustificationValues.Center, spaceAfterPt: 0));
        return cell;
    }

    private static TableCell MakeCell(string text, int width, bool header,
        JustificationValues align, int sizePt = 8, bool weekend = false,
        string? colorHex = null, bool bold = false)
    {
        var props = new TableCellProperties();
        props.AppendChild(new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa });
        props.AppendChild(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });
        // Header shading takes precedence over weekend shading, and header cells are always bold.
        if (header)
            props.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "D9D9D9" });
        else if (weekend)
            props.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F7F7F7" });

        var cell = new TableCell(props);
        cell.AppendChild(MakeParagraph(text, bold: header || bold, sizePt: sizePt,
            align: align, spaceAfterPt: 0, colorHex: colorHex));
        return cell;
    }

    /// <summary>
    /// Spacing is given in points and converted to twentieths of a point, so 5 becomes "100". Font
    /// size is stored in half-points, so 9 pt becomes "18".
    /// </summary>
    private static Paragraph MakeParagraph(string text, bool bold = false, int sizePt = 11,
        JustificationValues? align = null, int spaceBeforePt = 0, int spaceAfterPt = 2,
        string? colorHex = null)
    {
        var p = new Paragraph();
        var pp = new ParagraphProperties();
        if (align.HasValue)
            pp.AppendChild(new Justification { Val = align.Value });
        pp.AppendChild(new SpacingBetweenLines
        {
            Before = (spaceBeforePt * 20).ToString(),
            After = (spaceAfterPt * 20).ToString(),
            LineRule = LineSpacingRuleValues.Auto
        });
        p.AppendChild(pp);
        var r = new Run();
        var rp = new RunProperties();
        rp.AppendChild(new RunFonts { Ascii = "Arial", HighAnsi = "Arial" });
        rp.AppendChild(new FontSize { Val = (sizePt * 2).ToString() });
        if (bold) rp.AppendChild(new Bold());
        if (colorHex != null) rp.AppendChild(new Color { Val = colorHex });
        r.AppendChild(rp);
        // Preserve keeps leading, trailing and repeated spaces, such as the "  |  " separators in
        // the subtitle line.
        r.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        p.AppendChild(r);
        return p;
    }
}
