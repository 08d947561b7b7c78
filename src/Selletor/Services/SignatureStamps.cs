/*
 * Turns .docx signature markers into printable electronic-signature stamps, or hides the markers
 * instead. Each public method copies the input into a growable MemoryStream and opens it for
 * editing with the Open XML SDK. It then edits only the main document body and saves that part
 * only when something changed. It returns a new array in that case, otherwise the caller's own
 * array. InsertStamps finds markers through ReplaceMarker and builds each stamp through
 * BuildStampTable and StampParagraph: a bordered one-cell table placed before the marker's
 * paragraph.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>
/// Печатные формы документов с отметками ЭП о подписании (КЭП исполнителя / ПЭП заказчика).
/// Квадратные маркеры [[ОТМЕТКА_*]] в шаблоне заменяются готовым оформленным блоком Word
/// с реквизитами подписи: подписант, сертификат, УЦ, дата/время подписания, SHA-256 хэш документа.
/// </summary>
public static class SignatureStamps
{
    /// <summary>
    /// Flattens the fields shared by ContractSigning and ActSigning, so both stamp builders take a
    /// single type.
    /// </summary>
    public record StampData(string? SignerName, string? CertificateSubject, string? CertificateThumbprint,
        string? CertificateIssuer, DateTime? SignedAt, string? DocumentHash, string? PatientPhone);

    public static StampData ToStamp(ContractSigning s) => new(s.SignerName, s.CertificateSubject,
        s.CertificateThumbprint, s.CertificateIssuer, s.SignedAt, s.DocumentHash, s.PatientPhone);

    public static StampData ToStamp(ActSigning s) => new(s.SignerName, s.CertificateSubject,
        s.CertificateThumbprint, s.CertificateIssuer, s.SignedAt, s.DocumentHash, s.PatientPhone);

    /// <summary>
    /// A marker is found only when it sits whole inside one Text element; a marker split across
    /// several runs is not matched.
    /// </summary>
    public const string KepMarker = "[[ОТМЕТКА_КЭП]]";
    public const string PepMarker = "[[ОТМЕТКА_ПЭП]]";

    // Цвета отметок: КЭП — синий, ПЭП — зелёный.
    private const string KepColor = "1D4ED8";
    private const string PepColor = "047857";

    /// <summary>Скрыть текст отметок [[...]] (чтобы не светился в печатной форме).
    /// Элемент Vanish ставится ПЕРВЫМ элементом свойств прогона.</summary>
    public static byte[] HideMarkers(byte[] docxBytes)
    {
        // The bytes are copied rather than wrapped, because a MemoryStream built over an existing
        // array cannot grow while the package is rewritten.
        using var ms = new MemoryStream();
        ms.Write(docxBytes, 0, docxBytes.Length);
        var modified = false;
        using (var doc = WordprocessingDocument.Open(ms, true))
        {
            var docPart = doc.MainDocumentPart?.Document;
            var body = docPart?.Body;
            if (docPart is null || body is null) return docxBytes;

            // ToList takes a snapshot of the matches before the tree is changed inside the loop.
            foreach (var text in body.Descendants<Text>()
                         .Where(t => t.Text.Contains(KepMarker) || t.Text.Contains(PepMarker)).ToList())
            {
                var run = text.Parent as Run;
                if (run is null) continue;
                run.RunProperties ??= new RunProperties();
                // Vanish должен идти ПЕРВЫМ элементом rPr (перед ins, rFonts).
                if (run.RunProperties.GetFirstChild<Vanish>() is null)
                    run.RunProperties.PrependChild(new Vanish());
                modified = true;
            }
            if (modified) docPart.Save();
        }
        // ToArray runs after the using block has closed the package, so all written parts are in
        // the stream.
        return modified ? ms.ToArray() : docxBytes;
    }

    /// <summary>
    /// Maps each signing to StampData; a null signing stays null, which only clears that marker.
    /// </summary>
    public static byte[] InsertStamps(byte[] docxBytes, ContractSigning? kep, ContractSigning? pep)
        => InsertStamps(docxBytes, kep is null ? null : ToStamp(kep), pep is null ? null : ToStamp(pep));

    public static byte[] InsertStamps(byte[] docxBytes, StampData? kep, StampData? pep)
    {
        using var ms = new MemoryStream();
        ms.Write(docxBytes, 0, docxBytes.Length);
        var modified = false;
        using (var doc = WordprocessingDocument.Open(ms, true))
        {
            var docPart = doc.MainDocumentPart?.Document;
            var body = docPart?.Body;
            if (docPart is null || body is null) return docxBytes;

            // The non-short-circuit |= makes both markers get processed even when the first
            // already changed the body.
            modified |= ReplaceMarker(body, KepMarker, kep is null ? null : BuildKepStamp(kep));
            modified |= ReplaceMarker(body, PepMarker, pep is null ? null : BuildPepStamp(pep));
            if (modified) docPart.Save();
        }
        return modified ? ms.ToArray() : docxBytes;
    }

    /// <summary>Найти абзац с маркером; вставить перед ним блок отметки; маркер вычистить.</summary>
    private static bool ReplaceMarker(Body body, string marker, Table? stamp)
    {
        var found = false;
        // Every occurrence is handled, and each gets its own deep clone, because one element can
        // have only one parent.
        foreach (var text in body.Descendants<Text>().Where(t => t.Text.Contains(marker)).ToList())
        {
            var paragraph = text.Ancestors<Paragraph>().FirstOrDefault();
            // If the text has no enclosing paragraph, or the paragraph has no parent, only the
            // marker text is cleared.
            if (stamp is not null && paragraph?.Parent is not null)
                paragraph.Parent.InsertBefore(stamp.CloneNode(true), paragraph);
            // The paragraph itself is kept, so it may remain as an empty line after the stamp.
            text.Text = text.Text.Replace(marker, "");
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Adds a fixed three hours whatever the DateTime kind, so 21:30:00 becomes 00:30:00 on the
    /// next day with the suffix "(МСК)"; null gives a dash.
    /// </summary>
    private static string Msk(DateTime? utc) => utc is null
        ? "—"
        : utc.Value.AddHours(MskOffsetHours).ToString("dd.MM.yyyy HH:mm:ss") + " (МСК)";

    private const double MskOffsetHours = 3;

    /// <summary>
    /// A null SignerName is not replaced by a dash here; the text becomes just " (сотрудник
    /// исполнителя)".
    /// </summary>
    private static Table BuildKepStamp(StampData kep) => BuildStampTable(
        title: "ДОКУМЕНТ ПОДПИСАН УСИЛЕННОЙ КВАЛИФИЦИРОВАННОЙ ЭЛЕКТРОННОЙ ПОДПИСЬЮ",
        color: KepColor,
        rows: new[]
        {
            ("Подписант:", $"{kep.SignerName} (сотрудник исполнителя)"),
            ("Сертификат:", kep.CertificateThumbprint ?? "—"),
            ("Владелец сертификата:", kep.CertificateSubject ?? "—"),
            ("Удостоверяющий центр:", kep.CertificateIssuer ?? "—"),
            ("Дата и время подписания:", Msk(kep.SignedAt)),
            ("Хэш документа (SHA-256):", kep.DocumentHash ?? "—"),
        });

    /// <summary>
    /// The phone is passed to MaskPhone as an empty string when it is null.
    /// </summary>
    private static Table BuildPepStamp(StampData pep) => BuildStampTable(
        title: "ДОКУМЕНТ ПОДПИСАН ПРОСТОЙ ЭЛЕКТРОННОЙ ПОДПИСЬЮ",
        color: PepColor,
        rows: new[]
        {
            ("Подписант:", $"{pep.SignerName} (заказчик/пациент)"),
            ("Способ аутентификации:", "ввод одноразового кода из SMS-сообщения (63-ФЗ ст. 9)"),
            ("Идентификатор подписанта:", $"телефон {Services.SigningService.MaskPhone(pep.PatientPhone ?? "")}"),
            ("Дата и время подписания:", Msk(pep.SignedAt)),
            ("Хэш документа (SHA-256):", pep.DocumentHash ?? "—"),
        });

    /// <summary>Оформленный блок: рамка цвета + выделенный заголовок + построчные данные.</summary>
    private static Table BuildStampTable(string title, string color, (string Key, string Value)[] rows)
    {
        // Border Size is in eighths of a point, so 12 gives 1.5 pt. Pct width is in fiftieths of a
        // percent, so 5000 is full width. Dxa margins are in twentieths of a point, giving 4 pt
        // above and below and 8 pt at the sides.
        var table = new Table(new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 12, Color = color },
                new BottomBorder { Val = BorderValues.Single, Size = 12, Color = color },
                new LeftBorder { Val = BorderValues.Single, Size = 12, Color = color },
                new RightBorder { Val = BorderValues.Single, Size = 12, Color = color }),
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableCellMarginDefault(
                new TopMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                new TableCellLeftMargin { Width = 160, Type = TableWidthValues.Dxa },
                new TableCellRightMargin { Width = 160, Type = TableWidthValues.Dxa })));

        // Everything goes in one cell as separate paragraphs, with the title first and then one
        // paragraph per row in array order.
        var cell = new TableCell();
        cell.Append(StampParagraph(title, color, bold: true, center: true, sizeHalfPoints: 18));
        foreach (var (key, value) in rows)
            cell.Append(StampParagraph($"{key} {value}", "333333", bold: false, center: false, sizeHalfPoints: 16));

        table.Append(new TableRow(cell));
        return table;
    }

    private static Paragraph StampParagraph(string text, string color, bool bold, bool center, int sizeHalfPoints)
    {
        var runProps = new RunProperties(
            new RunFonts { Ascii = "Times New Roman", HighAnsi = "Times New Roman" },
            new Color { Val = color },
            new FontSize { Val = sizeHalfPoints.ToString() });
        if (bold) runProps.Append(new Bold());

        // Spacing is in twentieths of a point, so 20 adds 1 pt before and after each line.
        var paraProps = new ParagraphProperties(new SpacingBetweenLines
            { Before = "20", After = "20", LineRule = LineSpacingRuleValues.Auto });
        if (center) paraProps.Append(new Justification { Val = JustificationValues.Center });

        // Preserve keeps leading and trailing spaces, such as the one left by an empty SignerName.
        return new Paragraph(paraProps, new Run(runProps, new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    }
}
