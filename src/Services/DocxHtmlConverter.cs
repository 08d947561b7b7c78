/*
 * Converts Word documents to HTML and HTML back to Word documents, using the Open XML SDK on the
 * Word side and AngleSharp to parse HTML. DocxToHtml opens the package read-only and builds a
 * DocxReadContext of styles and numbering. It then walks the body's paragraphs and tables,
 * unwrapping content controls, and appends markup to one StringBuilder while a ListState opens and
 * closes ul/ol to follow list levels. HtmlToDocx creates a new package with fixed defaults, six
 * heading styles and two numbering instances (numId 1 bullets, numId 2 decimal), then recursively
 * turns block nodes into paragraphs, lists and tables and inline nodes into runs carrying an
 * InlineProps copy. Both directions share markers so one reads what the other writes:
 * data-pagebreak, data-vmerge, ul/ol placed directly inside a list, and Heading{N} styles with
 * "heading N" names.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Html.Dom;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AngleSharp.Html.Parser;
using INode = AngleSharp.Dom.INode;
using IElement = AngleSharp.Dom.IElement;

namespace Ixdezo.Api.Services;

/// <summary>
/// Двунаправленный конвертер DOCX &lt;-&gt; HTML.
///
/// Поддерживает: заголовки (H1-H6 по стилям/outlineLvl), полужирный/курсив/подчёркивание/
/// зачёркивание/цвет/шрифт/размер, выравнивание, таблицы (включая
/// объединение ячеек по горизонтали и вертикали), маркированные и нумерованные списки (многоуровневые),
/// гиперссылки, разрывы страниц, горизонтальные линии.
///
/// Обратная сторона — генерация полноценного DOCX из произвольного HTML с сохранением
/// стилей и структуры.
/// </summary>
public static partial class DocxHtmlConverter
{
    /// <summary>
    /// Written into the document defaults for the ASCII, high-ANSI and complex-script font slots of
    /// every generated DOCX.
    /// </summary>
    private const string DefaultFont = "Times New Roman";
    /// <summary>
    /// Stored as half-points (24) in the document defaults, and also used by ParseLengthPt as the
    /// base size when converting em, rem and % lengths to points.
    /// </summary>
    private const int DefaultFontSizePt = 12;

    // ===========================================================================
    // DOCX -> HTML
    // ===========================================================================

    /// <summary>
    /// Конвертирует DOCX-документ в HTML.
    /// Обрабатывает абзацы, таблицы, маркированные и нумерованные списки, заголовки H1-H6.
    /// Выравнивание, отступы, межстрочный интервал, полужирный/курсив/цвет/шрифт/размер.
    /// </summary>
    public static string DocxToHtml(Stream docxStream)
    {
        // The package is opened read-only and is disposed when the method returns, so all reading
        // has to finish inside this method.
        using var doc = WordprocessingDocument.Open(docxStream, false);
        var mainPart = doc.MainDocumentPart;
        // Either part may be missing; with no body the method returns an empty string.
        var body = mainPart?.Document?.Body;

        // The context is built even when mainPart is null; its dictionaries then stay empty, so
        // every list lookup answers "bullet" and no style chain is found.
        var ctx = new DocxReadContext(mainPart);
        var sb = new StringBuilder();

        if (body is not null)
        {
            // One ListState serves the whole body, so consecutive list paragraphs share the same
            // open ul/ol elements instead of each getting its own list.
            var listState = new ListState();

            // FlattenBlocks yields paragraphs and tables in document order, with paragraphs inside
            // block content controls lifted to this level.
            foreach (var block in FlattenBlocks(body))
            {
                if (block is Paragraph p)
                    RenderParagraph(p, ctx, listState, sb);
                else if (block is Table t)
                {
                    // Any open lists are closed before a table, because the table markup is
                    // written at body level and not inside an li.
                    listState.CloseAll(sb);
                    RenderTable(t, ctx, sb);
                }
            }
            // Closes lists still open after the last block so the returned markup is balanced.
            listState.CloseAll(sb);
        }

        return sb.ToString();
    }

    // Параграфы и таблицы могут быть обёрнуты в SDT-блоки — разворачиваем их.
    private static IEnumerable<OpenXmlElement> FlattenBlocks(OpenXmlElement parent)
    {
        // Only direct children are examined; block-level elements that are neither Paragraph,
        // Table nor SdtBlock produce nothing.
        foreach (var child in parent.ChildElements)
        {
            // A content control can itself hold further content controls; the recursive call
            // unwraps them to any depth.
            if (child is Paragraph || child is Table)
                yield return child;
            else if (child is SdtBlock sdt && sdt.SdtContentBlock is { } content)
                foreach (var inner in FlattenBlocks(content))
                    yield return inner;
        }
    }

    /// <summary>
    /// The checks run in a fixed order: list item, then page-break-only paragraph, then heading,
    /// then plain paragraph. Because numbering is checked first, a numbered paragraph with a
    /// heading style becomes an li, not an h tag.
    /// </summary>
    private static void RenderParagraph(Paragraph p, DocxReadContext ctx, ListState listState, StringBuilder sb)
    {
        var pPr = p.ParagraphProperties;
        var styleId = pPr?.ParagraphStyleId?.Val?.Value;
        // The style chain is resolved once and passed on, so inherited numbering, alignment,
        // spacing and run formatting all come from the same chain.
        var styleChain = ctx.StyleChain(styleId);

        // --- Список: признак numPr через цепочку стилей ---
        var numPr = EffectiveValue(pPr?.NumberingProperties, styleChain, s => s.StyleParagraphProperties?.NumberingProperties);
        // When neither the paragraph nor its styles carry numbering, numId becomes 0 and the
        // paragraph is not treated as a list item; a missing level means level 0.
        int numId = numPr?.NumberingId?.Val?.Value ?? 0;
        int numLvl = numPr?.NumberingLevelReference?.Val?.Value ?? 0;

        if (numId > 0)
        {
            bool ordered = ctx.ListLevelIsOrdered(numId, numLvl);
            // Word levels 0..8 become a nesting depth of 1..8; levels 7 and 8 both give depth 8.
            // Example: ilvl 2 gives depth 3, so three nested lists are needed.
            int depth = Math.Min(numLvl, 7) + 1;
            var desired = new bool[depth];
            // Each enclosing level takes its ordered flag from its own level format, and the
            // innermost uses this paragraph's level. Example: numId whose level 0 is a bullet and
            // levels 1 and 2 are decimal, ilvl 2 → [false, true, true] → ul, ol, ol.
            for (int d = 0; d < depth; d++) desired[d] = d < depth - 1 ? ctx.ListLevelIsOrdered(numId, d) : ordered;

            // Ensure closes or opens lists so the open stack matches the wanted one before the
            // item is written.
            listState.Ensure(desired, sb);
            // The li is closed at once, so a deeper item that follows opens its ul/ol directly
            // inside the parent list rather than inside this li; AppendList accepts that shape
            // when reading it back.
            sb.Append("<li>").Append(RenderParagraphContent(p, ctx, styleChain)).Append("</li>");
            return;
        }

        // Any non-list paragraph ends every open list.
        listState.CloseAll(sb);

        // --- Разрыв страницы как отдельный абзац ---
        if (IsPageBreakOnly(p))
        {
            // An empty p with data-pagebreak, which IsPageBreakElement recognises when the HTML is
            // converted back.
            sb.Append("<p data-pagebreak=\"true\"></p>");
            return;
        }

        // --- Заголовок: H1-H6 по OutlineLevel или имени стиля ---
        var headingLevel = DetectHeadingLevel(pPr, styleChain);
        // DetectHeadingLevel returns 1..6 or null; anything else falls through to a plain
        // paragraph.
        if (headingLevel is >= 1 and <= 6)
        {
            // Headings keep the same alignment, indentation and spacing attributes a plain
            // paragraph would get.
            var hTag = $"h{headingLevel}";
            sb.Append('<').Append(hTag)
              .Append(ParagraphTagAttributes(pPr, styleChain))
              .Append('>')
              .Append(RenderParagraphContent(p, ctx, styleChain))
              .Append("</").Append(hTag).Append('>');
            return;
        }

        // attrs is either empty or starts with a space, so it can be appended straight after the
        // tag name.
        var attrs = ParagraphTagAttributes(pPr, styleChain);
        sb.Append("<p").Append(attrs).Append('>')
          .Append(RenderParagraphContent(p, ctx, styleChain))
          .Append("</p>");
    }

    /// <summary>
    /// Возвращает первое непустое (не null) значение свойства, сначала из прямого форматирования,
    /// затем по цепочке связанных стилей.
    /// </summary>
    private static T? EffectiveValue<T>(T? direct, List<Style> chain, Func<Style, T?> selector) where T : class
    {
        // Direct formatting wins outright; otherwise the chain is searched nearest style first,
        // since StyleChain starts with the paragraph's own style. The whole element is taken from
        // one place and not merged: a direct Indentation with only Left hides a FirstLine set in
        // the style. A null direct value and an empty chain give null.
        if (direct is not null) return direct;
        foreach (var s in chain)
        {
            var v = selector(s);
            if (v is not null) return v;
        }
        return null;
    }

    /// <summary>
    /// Outline level is checked only on the paragraph's own properties; outline levels set inside
    /// styles are not read here, so styled headings are found through the style name or id loop
    /// below.
    /// </summary>
    private static int? DetectHeadingLevel(ParagraphProperties? pPr, List<Style> chain)
    {
        // 1. Прямой OutlineLevel (0-8), самый надёжный сигнал.
        int? outline = pPr?.OutlineLevel?.Val?.Value;
        // Outline levels 0..5 map to h1..h6, e.g. 1 → h2; levels 6..8 fall through to the style
        // checks.
        if (outline is >= 0 and <= 5) // 0 = Заголовок 1
            return outline + 1;

        // 2. Стилевое именование по цепочке: "Heading 2", "heading4", "Заголовок 3".
        foreach (var s in chain)
        {
            // Styles are checked nearest first, so a custom style based on a heading style is
            // reported with that heading's level unless its own name already matches a level.
            var name = s.StyleName?.Val?.Value ?? "";
            // The pattern captures a single digit after the word, case-insensitive, and matches
            // "Heading 2" and "heading4" alike; digits outside 1..6 are rejected by the range
            // check.
            var m = Regex.Match(name, @"(?:heading|заголовок)\s*(\d)", RegexOptions.IgnoreCase);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n is >= 1 and <= 6)
                return n;

            // The id check needs the whole id to be "heading" plus one digit, e.g. "Heading3", the
            // id BuildHeadingStyles writes.
            var id = s.StyleId?.Value ?? "";
            var idMatch = Regex.Match(id, @"^heading(\d)$", RegexOptions.IgnoreCase);
            if (idMatch.Success && int.TryParse(idMatch.Groups[1].Value, out var idLevel) && idLevel is >= 1 and <= 6)
                return idLevel;
        }
        return null;
    }

    /// <summary>
    /// Returns either an empty string or a style attribute with a leading space, built from
    /// alignment, indentation, spacing and line height, each resolved through EffectiveValue.
    /// </summary>
    private static string ParagraphTagAttributes(ParagraphProperties? pPr, List<Style> chain)
    {
        var styles = new List<string>();

        // --- Выравнивание (с учётом наследования) ---
        JustificationValues? jc = EffectiveValue(pPr?.Justification, chain, s => s.StyleParagraphProperties?.Justification)?.Val?.Value;
        string? textAlign = null;
        if (jc is not null)
        {
            // Left, Start and any other value leave textAlign null, so no text-align is written
            // and left alignment is left to the browser default.
            if (jc == JustificationValues.Center) textAlign = "center";
            else if (jc == JustificationValues.End || jc == JustificationValues.Right) textAlign = "right";
            else if (jc == JustificationValues.Both || jc == JustificationValues.Distribute) textAlign = "justify";
        }
        if (textAlign != null) styles.Add($"text-align:{textAlign}");

        // --- Отступы (в twips → CSS pt) ---
        var ind = EffectiveValue(pPr?.Indentation, chain, s => s.StyleParagraphProperties?.Indentation);
        if (ind is not null)
        {
            // Each value is a twips string; TwipsStrToPt returns null for missing or unparsable
            // text, so only present values become CSS. Example: Left "720" → margin-left:36pt.
            var left = TwipsStrToPt(ind.Left?.Value);
            var right = TwipsStrToPt(ind.Right?.Value);
            var firstLine = TwipsStrToPt(ind.FirstLine?.Value);
            var hanging = TwipsStrToPt(ind.Hanging?.Value);
            if (left is not null) styles.Add($"margin-left:{Fmt(left.Value)}pt");
            if (right is not null) styles.Add($"margin-right:{Fmt(right.Value)}pt");
            // If both first-line and hanging values are present, both declarations are written and
            // the later one takes effect in CSS.
            if (firstLine is not null) styles.Add($"text-indent:{Fmt(firstLine.Value)}pt");
            // Hanging indentation becomes a negative text-indent, e.g. Hanging "360" →
            // text-indent:-18pt; ApplyParagraphStyles turns a negative text-indent back into
            // Hanging.
            if (hanging is not null) styles.Add($"text-indent:{Fmt(-hanging.Value)}pt");
        }

        // --- Межстрочный интервал и интервалы между абзацами ---
        var spacing = EffectiveValue(pPr?.SpacingBetweenLines, chain, s => s.StyleParagraphProperties?.SpacingBetweenLines);
        if (spacing is not null)
        {
            // Before and after spacing are twips too: Before "240" → margin-top:12pt.
            var before = TwipsStrToPt(spacing.Before?.Value);
            var after = TwipsStrToPt(spacing.After?.Value);
            if (before is not null) styles.Add($"margin-top:{Fmt(before.Value)}pt");
            if (after is not null) styles.Add($"margin-bottom:{Fmt(after.Value)}pt");

            // Line height is emitted only for the auto rule, where the value is a multiple of 240;
            // exact and at-least values carry no CSS here.
            if (double.TryParse(spacing.Line?.Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var lineVal)
                && spacing.LineRule?.Value == LineSpacingRuleValues.Auto)
            {
                // line=240 → 1.0, 360 → 1.5, 480 → 2.0 и т.д.
                var lineHeight = lineVal / 240.0;
                styles.Add($"line-height:{Fmt(lineHeight)}");
            }
        }

        // Declarations are joined with semicolons; every value is a number or a fixed keyword.
        return styles.Count > 0 ? $" style=\"{string.Join(";", styles)}\"" : "";
    }

    /// <summary>
    /// Needs a page-type Break somewhere among the paragraph's descendants and no visible text once
    /// tabs and no-break spaces are removed; a page break beside real text is rendered inline by
    /// RenderRun instead.
    /// </summary>
    private static bool IsPageBreakOnly(Paragraph p)
    {
        // Абзац, состоящий только из разрыва страницы (типичный конец страницы в .docx)
        return p.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page)
               && string.IsNullOrWhiteSpace(p.InnerText.Replace("\t", "").Replace("\u00A0", ""));
    }

    /// <summary>
    /// Takes any composite element so the same code renders a paragraph and, recursively, the
    /// content of an inline content control.
    /// </summary>
    private static string RenderParagraphContent(OpenXmlCompositeElement p, DocxReadContext ctx, List<Style> styleChain)
    {
        // Run formatting is only taken from the nearest style in the chain that has run
        // properties; run properties of styles further up are not merged in, and with none at all
        // pStyle is null.
        var sb = new StringBuilder();

        // Стиль run-level может прийти из цепочки (наименьший, ближний после прямого форматирования)
        var pStyle = StyleRunInfo.From(styleChain.FirstOrDefault(s => s.StyleRunProperties != null)?.StyleRunProperties);

        foreach (var child in p.ChildElements)
        {
            switch (child)
            {
                case Run run:
                    RenderRun(run, pStyle, sb);
                    break;
                case Hyperlink link:
                    RenderHyperlink(link, ctx, pStyle, sb);
                    break;
                // These children are skipped on purpose; any child type not listed in this switch
                // also produces no output.
                case BookmarkStart or BookmarkEnd or ProofError or ParagraphProperties:
                    break;
                case SdtRun sdt:
                    // Текст SdtRun лежит внутри SdtContentRun
                    if (sdt.SdtContentRun is { } content)
                        sb.Append(RenderParagraphContent(content, ctx, styleChain));
                    break;
            }
        }
        return sb.ToString();
    }

    private static void RenderHyperlink(Hyperlink link, DocxReadContext ctx, StyleRunInfo? pStyle, StringBuilder sb)
    {
        string href = "";
        // The target comes from the relationship named by the hyperlink id; a link without an id
        // keeps an empty href.
        if (!string.IsNullOrEmpty(link.Id?.Value))
        {
            try
            {
                // Any exception while resolving the relationship is swallowed and leaves href
                // empty, so one broken relationship does not stop the conversion.
                href = ctx.GetHyperlinkTarget(link.Id.Value) ?? "";
            }
            catch
            {
                // Нерабочее отношение — оставляем пустым
            }
        }

        // Only absolute http and https targets are kept; relative, mailto or other targets become
        // an empty href while the link text is still written.
        if (!Uri.TryCreate(href, UriKind.Absolute, out var linkUri)
            || (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps))
            href = "";

        // The target is HTML-encoded because it is placed inside a double-quoted attribute.
        sb.Append("<a href=\"").Append(System.Net.WebUtility.HtmlEncode(href)).Append("\">");
        // Only direct Run children of the hyperlink are written.
        foreach (var run in link.Elements<Run>())
            RenderRun(run, pStyle, sb);
        sb.Append("</a>");
    }

    private static void RenderRun(Run run, StyleRunInfo? pStyle, StringBuilder sb)
    {
        // Each property comes from the run's direct formatting first, then from the paragraph
        // style's run properties in pStyle.
        var rPr = run.RunProperties;

        // The flag is set when either the run or the paragraph style switches it on.
        bool bold = IsOn(rPr?.Bold) || (pStyle?.Bold ?? false);
        bool italic = IsOn(rPr?.Italic) || (pStyle?.Italic ?? false);
        bool strike = IsOn(rPr?.Strike) || (pStyle?.Strike ?? false);

        // A direct underline value replaces the style's value; UnderlineValues.None means no
        // underline.
        var underlineValue = rPr?.Underline?.Val?.Value ?? pStyle?.Underline;
        bool underline = underlineValue.HasValue && underlineValue.Value != UnderlineValues.None;

        var vertAlign = rPr?.VerticalTextAlignment?.Val?.Value ?? pStyle?.Vertical;
        bool sub = vertAlign == VerticalPositionValues.Subscript;
        bool sup = vertAlign == VerticalPositionValues.Superscript;

        var styles = new List<string>();

        // Шрифт: ASCII-вариант > HighAnsi > стиль по умолчанию
        var fonts = rPr?.RunFonts;
        // The ASCII font name is preferred, then the high-ANSI one, then the paragraph style's
        // font.
        string? fontFamily = fonts?.Ascii?.Value ?? fonts?.HighAnsi?.Value ?? pStyle?.FontFamily;
        if (!string.IsNullOrEmpty(fontFamily))
        {
            // CssFontName strips quoting and markup characters; a name left empty writes no
            // font-family.
            var cssFont = CssFontName(fontFamily);
            if (cssFont.Length > 0)
                styles.Add($"font-family:'{cssFont}'");
        }

        // Размер в половинных пунктах (half-points): 24 = 12pt
        double? sizePt = null;
        string? sz = rPr?.FontSize?.Val?.Value;
        // FontSize is in half-points: "28" → 14pt. A missing or unparsable value falls back to the
        // style's size.
        if (sz != null && double.TryParse(sz, NumberStyles.Float, CultureInfo.InvariantCulture, out double halfPt))
            sizePt = halfPt / 2.0;
        sizePt ??= pStyle?.FontSizePt;
        if (sizePt.HasValue)
            styles.Add($"font-size:{Fmt(sizePt.Value)}pt");

        // Цвет
        string? colorHex = rPr?.Color?.Val?.Value ?? pStyle?.Color;
        // Only six hex digits are written as a CSS colour; "auto" and anything else are dropped.
        if (!string.IsNullOrEmpty(colorHex) && !colorHex.Equals("auto", StringComparison.OrdinalIgnoreCase)
            && IsHexColor(colorHex))
            styles.Add($"color:#{colorHex}");

        // Подсветка (highlight)
        var highlight = rPr?.Highlight?.Val?.Value;
        // Highlight has no style fallback; unmapped highlight names give "transparent".
        if (highlight.HasValue)
            styles.Add($"background-color:{HighlightToCss(highlight.Value)}");

        // --- Формирование тегов и стилей ---
        var tags = new List<string>();
        // Tags open in this order, so strong is outermost and the styled span innermost; they are
        // closed in reverse below so the nesting stays balanced.
        if (bold) tags.Add("strong");
        if (italic) tags.Add("em");
        if (underline) tags.Add("u");
        if (strike) tags.Add("s");
        if (sub) tags.Add("sub");
        if (sup) tags.Add("sup");
        if (styles.Count > 0)
            tags.Add($"span style=\"{System.Net.WebUtility.HtmlEncode(string.Join(";", styles))}\"");

        foreach (var tag in tags)
            sb.Append('<').Append(tag).Append('>');

        // --- Текстовое содержимое run ---
        foreach (var child in run.ChildElements)
        {
            switch (child)
            {
                case Text txt:
                    // Text is HTML-encoded; no-break spaces stay as characters and AppendInlines
                    // turns them into ordinary spaces on the way back.
                    sb.Append(System.Net.WebUtility.HtmlEncode(txt.Text));
                    break;
                case Break br:
                    var brType = br.Type?.Value;
                    // The data-pagebreak marker lets AppendInlines rebuild a page break instead of
                    // a line break.
                    if (brType == BreakValues.Page)
                        sb.Append("<br data-pagebreak=\"true\">");
                    else
                        sb.Append("<br>");
                    break;
                case TabChar:
                    // A tab becomes an em space entity; converting back yields a space character,
                    // not a tab.
                    sb.Append("&emsp;");
                    break;
                case Drawing:
                    // Images become placeholder text, the same text AppendInlines writes for img,
                    // so images do not survive a round trip.
                    sb.Append("[изображение]");
                    break;
            }
        }

        for (int i = tags.Count - 1; i >= 0; i--)
        {
            var tag = tags[i];
            // Для span с style открывающий тег "span", закрывающий — "span"
            var closeTag = tag.Split(' ')[0];
            // The closing tag name is the first word of the opening tag, so "span style=..."
            // closes as "span".
            sb.Append("</").Append(closeTag).Append('>');
        }
    }

    /// <summary>
    /// An on/off element counts as on when present with no value or with a true value: a bare bold
    /// element is on, one with value false is off, and a missing element is off.
    /// </summary>
    private static bool IsOn(OnOffType? v) => v is not null && (v.Val == null || v.Val.Value);

    /// <summary>
    /// Exactly six hex digits with nothing after them; \z also rejects a trailing newline.
    /// </summary>
    private static bool IsHexColor(string v) => Regex.IsMatch(v, @"^[0-9A-Fa-f]{6}\z");

    /// <summary>
    /// Removes control characters, quotes, semicolons, angle brackets, backslashes, braces and
    /// ampersands, then trims, so the result fits between the single quotes of font-family:'...'.
    /// </summary>
    private static string CssFontName(string name) =>
        new string(name.Where(c => !char.IsControl(c)
            && c is not ('\'' or '"' or ';' or '<' or '>' or '\\' or '{' or '}' or '&')).ToArray()).Trim();

    /// <summary>
    /// Only six highlight colours have a CSS value; all others return "transparent", which BuildRun
    /// skips when converting back. CssToHighlight maps the same six back.
    /// </summary>
    private static string HighlightToCss(HighlightColorValues v)
    {
        // Маппинг ST_HighlightColor → CSS
        if (v == HighlightColorValues.Yellow) return "#ffff00";
        if (v == HighlightColorValues.Green) return "#00ff00";
        if (v == HighlightColorValues.Cyan) return "#00ffff";
        if (v == HighlightColorValues.Magenta) return "#ff00ff";
        if (v == HighlightColorValues.Blue) return "#0000ff";
        if (v == HighlightColorValues.Red) return "#ff0000";
        return "transparent";
    }

    private static double? TwipsStrToPt(string? s)
    {
        // Missing or unparsable input gives null so callers can skip the declaration.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var tw))
            return null;
        // Example: 1440 twips → 72pt.
        return tw / 20.0; // 1 pt = 20 twips
    }

    /// <summary>
    /// At most two decimals, invariant culture: 14.0 → "14", 1.5 → "1.5", 12.333 → "12.33".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);


    // --- Таблицы ---

    private static void RenderTable(Table table, DocxReadContext ctx, StringBuilder sb)
    {
        // Every table gets the same collapsed full-width style; widths and borders from the Word
        // table are not carried over.
        sb.Append("<table style=\"border-collapse:collapse;width:100%\">");

        // Rows and cells are read in order; the table grid and table properties are not consulted.
        foreach (var tr in table.Elements<TableRow>())
        {
            sb.Append("<tr>");
            foreach (var tc in tr.Elements<TableCell>())
            {
                var tcPr = tc.TableCellProperties;
                var tdStyle = new List<string>();
                var tdAttrs = new StringBuilder();

                // Горизонтальное объединение
                var gridSpan = tcPr?.GridSpan?.Val?.Value;
                // Only spans wider than one column write colspan.
                if (gridSpan.HasValue && gridSpan.Value > 1)
                    tdAttrs.Append($" colspan=\"{gridSpan}\"");

                // Вертикальное объединение
                var vMerge = tcPr?.VerticalMerge;
                if (vMerge != null)
                {
                    // A merge element without a value is treated as continue; continue cells are
                    // still emitted as td with a data-vmerge marker rather than folded into a
                    // rowspan, and ConvertTable reads that marker back.
                    if (vMerge.Val?.Value == MergedCellValues.Restart)
                        tdAttrs.Append(" data-vmerge=\"restart\"");
                    else
                        tdAttrs.Append(" data-vmerge=\"continue\"");
                }

                // Заливка ячейки
                var cellFill = tcPr?.Shading?.Fill?.Value;
                // Shading fill follows the same rule as text colour: six hex digits, not "auto".
                if (!string.IsNullOrEmpty(cellFill) && !cellFill.Equals("auto", StringComparison.OrdinalIgnoreCase)
                    && IsHexColor(cellFill))
                    tdStyle.Add($"background-color:#{cellFill}");

                // Border and padding are always added, so every td gets a style attribute.
                tdStyle.Add("border:1px solid #000");
                tdStyle.Add("padding:4px 6px");

                // Вертикальное выравнивание
                var vAlign = tcPr?.TableCellVerticalAlignment?.Val?.Value;
                if (vAlign != null)
                {
                    // Any value other than center and bottom maps to top.
                    string css = "top";
                    if (vAlign.Value == TableVerticalAlignmentValues.Center) css = "middle";
                    else if (vAlign.Value == TableVerticalAlignmentValues.Bottom) css = "bottom";
                    tdStyle.Add($"vertical-align:{css}");
                }

                tdAttrs.Append(" style=\"").Append(string.Join(";", tdStyle)).Append('"');

                sb.Append("<td").Append(tdAttrs).Append('>');

                // Внутри ячейки — любое количество параграфов (включая списки внутри ячейки).
                bool hasContent = false;
                // Each cell has its own ListState, so a list inside a cell never stays open past
                // the cell's closing tag.
                var cellList = new ListState();
                foreach (var block in FlattenBlocks(tc))
                {
                    if (block is Paragraph inner)
                    {
                        var cellSb = new StringBuilder();
                        RenderParagraph(inner, ctx, cellList, cellSb);
                        sb.Append(cellSb);
                        hasContent = true;
                    }
                    else if (block is Table nested)
                    {
                        // A nested table inside a cell closes the cell's lists first, as at body
                        // level.
                        cellList.CloseAll(sb);
                        RenderTable(nested, ctx, sb);
                        hasContent = true;
                    }
                }
                cellList.CloseAll(sb);
                // An empty cell gets a non-breaking space so the td is not empty.
                if (!hasContent)
                    sb.Append("&nbsp;");

                sb.Append("</td>");
            }
            sb.Append("</tr>");
        }

        // The empty paragraph after every table becomes an empty Word paragraph when converted
        // back, which keeps consecutive tables apart.
        sb.Append("</table><p></p>");
    }

    // ===========================================================================
    // HTML -> DOCX
    // ===========================================================================

    /// <summary>
    /// Полноценный HTML → DOCX конвертер с сохранением стилей, заголовков, списков,
    /// таблиц, выравнивания, отступов, интервалов, цветов, разрывов страниц и ссылок.
    /// </summary>
    public static byte[] HtmlToDocx(string html)
    {
        // The package is disposed at the end of the inner using block, before ToArray runs, so the
        // byte array holds the complete file.
        using var ms = new MemoryStream();
        using (var document = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var mainPart = document.AddMainDocumentPart();
            mainPart.Document = new Document(new Body());

            // --- Стили документа: значения по умолчанию, Normal и заголовки ---
            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            // Document defaults come first, then Normal, then Heading1..Heading6 that
            // ConvertHeading references by id.
            var styleList = new List<OpenXmlElement> { BuildDocDefaults(), BuildNormalStyle() };
            styleList.AddRange(BuildHeadingStyles());
            stylesPart.Styles = new Styles(styleList.ToArray());

            // Numbering part: абстрактное маркированное и нумерованное определения.
            var numberingPart = mainPart.AddNewPart<NumberingDefinitionsPart>();
            // These numbering instances back the hard-coded numId 1 (bullet) and numId 2 (decimal)
            // used by AppendList.
            numberingPart.Numbering = BuildDefaultNumbering();

            // --- Фрагмент тела: разбираем через AngleSharp ---
            var body = mainPart.Document.Body!;
            var parser = new HtmlParser();
            // Null input is parsed as an empty string; AngleSharp builds a full document, so a
            // fragment ends up under Body.
            var htmlDoc = parser.ParseDocument(html ?? string.Empty);
            var root = htmlDoc.Body;

            var blocks = new List<OpenXmlElement>();
            // Depth 0 and ordered null: top-level content is not inside a list.
            if (root is not null)
                AppendBlocks(root, mainPart, blocks, listDepth: 0, ordered: null);

            // An empty or whitespace-only input still produces one empty paragraph, so the body is
            // never empty.
            if (blocks.Count == 0)
                blocks.Add(new Paragraph());

            // Section properties are appended after all blocks so they are the body's last child.
            // Page width 11906 minus left margin 1701 and right margin 850 gives the 9355 twips
            // ConvertTable spreads across its columns.
            foreach (var block in blocks)
                body.Append(block);

            // Section properties (размер страницы + поля).
            body.Append(new SectionProperties(
                new PageSize { Width = 11906, Height = 16838 },
                new PageMargin { Top = 1134, Right = 850U, Bottom = 1134, Left = 1701U, Header = 708U, Footer = 708U, Gutter = 0 }));

            // Save writes the parts into the stream before the package is disposed.
            document.Save();
        }
        return ms.ToArray();
    }

    // -----------------------------------------------------------------------
    // Фабрика стилей
    // -----------------------------------------------------------------------

    /// <summary>Базовые значения шрифта/размера для всего документа.</summary>
    private static DocDefaults BuildDocDefaults() =>
        new(new RunPropertiesDefault(
            new RunPropertiesBaseStyle(
                new RunFonts { Ascii = DefaultFont, HighAnsi = DefaultFont, ComplexScript = DefaultFont },
                new FontSize { Val = (DefaultFontSizePt * 2).ToString() })),
            new ParagraphPropertiesDefault());

    /// <summary>Normal: стиль абзаца по умолчанию.</summary>
    private static Style BuildNormalStyle() =>
        new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
        {
            // Marked as default, Normal applies to paragraphs with no style id; it has no
            // properties of its own, so text takes the 12pt Times New Roman document defaults.
            Type = StyleValues.Paragraph,
            StyleId = "Normal",
            Default = true
        };

    /// <summary>
    /// Заголовки Heading1..Heading6 (их ставит ConvertHeading): полужирные, размер по убыванию,
    /// с OutlineLevel и именем "heading N" — по ним DetectHeadingLevel узнаёт заголовок при обратном чтении.
    /// </summary>
    internal static IEnumerable<Style> BuildHeadingStyles()
    {
        // Sizes in points per level; H1 is 16pt, written as FontSize "32", while H4..H6 all use
        // 12pt and differ only by outline level.
        int[] sizesPt = { 16, 14, 13, 12, 12, 12 };
        for (int level = 1; level <= 6; level++)
        {
            // The outline level is stored in the style rather than on each paragraph, so
            // DetectHeadingLevel recognises these headings through the "heading N" name or the
            // Heading{N} id when reading them back.
            yield return new Style(
                new StyleName { Val = $"heading {level}" },
                new BasedOn { Val = "Normal" },
                new NextParagraphStyle { Val = "Normal" },
                new PrimaryStyle(),
                new StyleParagraphProperties(
                    new KeepNext(),
                    new SpacingBetweenLines { Before = "240", After = "120" },
                    new OutlineLevel { Val = level - 1 }),
                new StyleRunProperties(
                    new Bold(),
                    new FontSize { Val = (sizesPt[level - 1] * 2).ToString() }))
            {
                Type = StyleValues.Paragraph,
                StyleId = $"Heading{level}"
            };
        }
    }

    /// <summary>Numbering part с двумя определениями: маркированный и нумерованный список.</summary>
    private static Numbering BuildDefaultNumbering()
    {
        // Two abstract definitions with nine levels each, then two numbering instances pointing at
        // them.
        var numbering = new Numbering();

        // --- Abstract A: маркированный список (•) ---
        var absBullet = new AbstractNum { AbstractNumberId = 1 };
        // Levels 0..8 each indent a further 720 twips: level 0 → Left 720 (36pt), level 2 → Left
        // 2160, with a 360-twip hanging indent for the marker.
        for (int i = 0; i < 9; i++)
        {
            var left = (720 * (i + 1)).ToString();
            absBullet.Append(new Level(
                new StartNumberingValue { Val = 1 },
                new NumberingFormat { Val = NumberFormatValues.Bullet },
                new LevelText { Val = "•" },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(
                    new Indentation { Left = left, Hanging = "360" }))
            { LevelIndex = i });
        }

        // --- Abstract B: десятичная нумерация на всех уровнях (1., 2., 3.) ---
        var absDecimal = new AbstractNum { AbstractNumberId = 2 };
        for (int i = 0; i < 9; i++)
        {
            var left = (720 * (i + 1)).ToString();
            // Each level shows only its own counter: level 1 uses "%2.", so a nested item reads
            // "1." and not "1.1.".
            absDecimal.Append(new Level(
                new StartNumberingValue { Val = 1 },
                new NumberingFormat { Val = NumberFormatValues.Decimal },
                new LevelText { Val = $"%{i + 1}." },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(
                    new Indentation { Left = left, Hanging = "360" }))
            { LevelIndex = i });
        }

        // The abstract definitions are appended before the numbering instances that refer to them.
        numbering.Append(absBullet, absDecimal);

        // --- Numbering instances: numId=1 → abs 1, numId=2 → abs 2 ---
        numbering.Append(new NumberingInstance(new AbstractNumId { Val = 1 })
        { NumberID = 1 });
        // numId 2 → abstract 2 (decimal); numId 1 → abstract 1 (bullets) is added just above.
        numbering.Append(new NumberingInstance(new AbstractNumId { Val = 2 })
        { NumberID = 2 });

        return numbering;
    }

    // -----------------------------------------------------------------------
    // Обход узлов HTML
    // -----------------------------------------------------------------------

    /// <summary>
    /// Обход дочерних узлов AngleSharp-элемента HTML и конвертация в OpenXML-блоки.
    /// </summary>
    private static void AppendBlocks(
        INode parent,
        MainDocumentPart mainPart,
        List<OpenXmlElement> output,
        int listDepth,
        bool? ordered)
    {
        // inline gathers consecutive text and inline elements into one paragraph; it is reset
        // after every block element at the loop end, so text after a block starts a new paragraph.
        // Example: "a <b>x</b> b" yields one paragraph with three runs.
        Paragraph? inline = null; // текст и inline-элементы подряд вне абзаца — один абзац
        foreach (var node in parent.ChildNodes)
        {
            if (node is AngleSharp.Dom.IText textNode)
            {
                var text = textNode.Text;
                // Whitespace-only text never starts a paragraph, but inside an open one it becomes
                // a single space so words on either side stay separated.
                if (!string.IsNullOrWhiteSpace(text) || inline != null)
                {
                    if (inline == null) output.Add(inline = new Paragraph());
                    // No-break spaces become ordinary spaces; this top-level text carries no
                    // formatting.
                    inline.Append(BuildRun(string.IsNullOrWhiteSpace(text) ? " " : text.Replace("\u00A0", " "), new InlineProps()));
                }
                continue;
            }

            // Comments and other non-element nodes are skipped and, because of continue, do not
            // end the current inline paragraph.
            if (node is not IElement el)
                continue;

            var tag = el.LocalName.ToLowerInvariant();

            // --- Блочные элементы ---
            switch (tag)
            {
                // Container elements add nothing of their own; their children are processed
                // recursively with the same list settings and output list.
                case "body":
                case "html":
                case "div":
                case "blockquote":
                case "section":
                case "article":
                    AppendBlocks(el, mainPart, output, listDepth, ordered);
                    break;

                case "p":
                    // Paragraph-level CSS of the p is applied by ConvertParagraphElement; a
                    // top-level p gets no numbering since ordered is null here.
                    output.Add(ConvertParagraphElement(el, mainPart, listDepth, ordered));
                    break;

                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    // The level is the digit in the tag name, e.g. "h3" → 3, which selects style
                    // Heading3.
                    output.Add(ConvertHeading(el, mainPart, int.Parse(el.LocalName[1].ToString())));
                    break;

                case "ul" or "ol":
                    // The list element decides ordered; its items start at level listDepth, which
                    // is 0 at the top.
                    AppendList(el, mainPart, output, listDepth, ordered: el.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase));
                    break;

                case "table":
                    // Tables are always block-level and end any open inline paragraph.
                    output.Add(ConvertTable(el, mainPart));
                    break;

                // This case must stay above the plain hr case, since the switch takes the first
                // matching case; a page-break hr becomes a paragraph holding a page break.
                case "hr" when IsPageBreakElement(el):
                    // <hr class="page-break"> — разрыв страницы
                    output.Add(ConvertParagraphElement(el, mainPart, listDepth, ordered));
                    break;

                // A plain hr becomes an empty paragraph with a single bottom border of size 6 in
                // eighths of a point (0.75pt) and 120 twips (6pt) of spacing above and below.
                case "hr":
                    // Горизонтальная линия → абзац с нижней границей
                    output.Add(new Paragraph(
                        new ParagraphProperties(
                            new ParagraphBorders(
                                new BottomBorder
                                {
                                    Val = BorderValues.Single,
                                    Size = 6,
                                    Color = "999999",
                                }),
                            new SpacingBetweenLines { Before = "120", After = "120" })));
                    break;

                // Inline tags join the current paragraph only if one is already open or the
                // element has visible text; a lone br or empty span between blocks falls to the
                // check below and is dropped.
                default:
                    // Inline-элементы (с текстом до и после них) — в общий абзац
                    if (tag is "a" or "span" or "font" or "b" or "strong" or "i" or "em" or "u" or "s" or "strike" or "del" or "sub" or "sup" or "br"
                        && (inline != null || !string.IsNullOrWhiteSpace(el.TextContent)))
                    {
                        if (inline == null) output.Add(inline = new Paragraph());
                        // continue skips the reset at the end of the loop so following text keeps
                        // extending the same paragraph.
                        AppendInlines(inline, new[] { el }, mainPart, new InlineProps());
                        continue;
                    }
                    // Прочие элементы с содержимым — как отдельный абзац
                    if (el.Children.Length > 0 || !string.IsNullOrWhiteSpace(el.TextContent))
                        output.Add(ConvertParagraphElement(el, mainPart, listDepth, ordered));
                    // Other elements become their own paragraph when they have child elements or
                    // text; an element with neither, such as a bare img, produces nothing.
                    break;
            }
            inline = null;
        }
    }

    // -----------------------------------------------------------------------
    // Таблицы (обратная сторона RenderTable)
    // -----------------------------------------------------------------------

    /// <summary>
    /// HTML-таблица → таблица Word: colspan → GridSpan, rowspan и data-vmerge → VerticalMerge,
    /// background-color → заливка, vertical-align → выравнивание ячейки, th — полужирный.
    /// В каждой ячейке есть хотя бы один абзац.
    /// </summary>
    internal static Table ConvertTable(IElement tableEl, MainDocumentPart mainPart)
    {
        // Rows are direct tr children or tr inside thead, tbody or tfoot; rows nested any deeper
        // are not found.
        var rows = tableEl.Children
            .SelectMany(c => c.LocalName is "thead" or "tbody" or "tfoot" ? c.Children.AsEnumerable() : new[] { c })
            .Where(r => r.LocalName == "tr");

        var tableRows = new List<TableRow>();
        // Keyed by starting column, holding the rows still to cover and the column width of the
        // spanning cell.
        var rowSpans = new Dictionary<int, (int Rows, int Span)>(); // колонка → оставшиеся строки rowspan
        // Starts at 1 so the grid has at least one column even for a table without rows.
        int gridColumns = 1;
        foreach (var tr in rows)
        {
            var row = new TableRow();
            int col = 0;
            // Fills columns taken by rowspans from earlier rows with empty continue cells, moving
            // col past each one; the loop repeats because the next column may also be spanned.
            // Example: td rowspan=3 at column 0 stores (2,1); the next row emits a continue cell
            // and stores (1,1); the row after emits one and removes the entry.
            void ContinueRowSpans()
            {
                while (rowSpans.TryGetValue(col, out var rs))
                {
                    row.Append(BuildCell(new List<OpenXmlElement>(), rs.Span, MergedCellValues.Continue, null, null));
                    rowSpans[col] = (rs.Rows - 1, rs.Span);
                    if (rs.Rows - 1 == 0) rowSpans.Remove(col);
                    col += rs.Span;
                }
            }

            // th and td both count as cells; other children of tr are ignored.
            foreach (var td in tr.Children.Where(IsCell))
            {
                // Called before each cell and once more after the row, so spans at the start,
                // middle and end of a row are all filled.
                ContinueRowSpans();
                // ParseInt turns missing, non-numeric, zero or negative values into 1.
                int colSpan = ParseInt(td.GetAttribute("colspan"), 1);
                int rowSpan = ParseInt(td.GetAttribute("rowspan"), 1);
                // An explicit data-vmerge marker takes precedence over rowspan; cells marked
                // continue this way are real td elements and are not tracked in rowSpans.
                MergedCellValues? vMerge = td.GetAttribute("data-vmerge") switch
                {
                    "restart" => MergedCellValues.Restart,
                    "continue" => MergedCellValues.Continue,
                    _ => rowSpan > 1 ? MergedCellValues.Restart : null
                };
                // Registered at the current column with this cell's width, so a 2x2 span produces
                // two-column continue cells in later rows.
                if (rowSpan > 1) rowSpans[col] = (rowSpan - 1, colSpan);

                var styles = ParseStyleAttribute(td.GetAttribute("style"));
                var blocks = new List<OpenXmlElement>();
                // Cells holding block elements are converted as full block content; other cells
                // become one paragraph of inline content.
                if (td.Children.Any(c => c.LocalName is "p" or "div" or "ul" or "ol" or "table" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6"))
                {
                    AppendBlocks(td, mainPart, blocks, listDepth: 0, ordered: null);
                }
                else
                {
                    var pPr = new ParagraphProperties();
                    // Alignment, indentation and spacing from the cell's style or align attribute
                    // apply to the cell's single paragraph.
                    ApplyParagraphStyles(pPr, td);
                    var paragraph = new Paragraph();
                    // Header cells start with bold on, which their children inherit.
                    AppendInlines(paragraph, td.ChildNodes, mainPart, new InlineProps { Bold = td.LocalName == "th" });
                    // Paragraph properties are prepended so they come before the runs, and only
                    // when something was set.
                    if (pPr.HasChildren) paragraph.PrependChild(pPr);
                    blocks.Add(paragraph);
                }

                // NormalizeColor returns null for unrecognised colours, and the cell then gets no
                // shading.
                var fill = styles.TryGetValue("background-color", out var bg) ? NormalizeColor(bg) : null;
                // middle and bottom map directly; any other value, including top, maps to Top.
                TableVerticalAlignmentValues? vAlign = styles.TryGetValue("vertical-align", out var va)
                    ? va.ToLowerInvariant() switch
                    {
                        "middle" => TableVerticalAlignmentValues.Center,
                        "bottom" => TableVerticalAlignmentValues.Bottom,
                        _ => TableVerticalAlignmentValues.Top
                    }
                    : null;
                row.Append(BuildCell(blocks, colSpan, vMerge, fill, vAlign));
                col += colSpan;
            }
            ContinueRowSpans();
            // The grid is as wide as the widest row, counting spans and continue cells.
            gridColumns = Math.Max(gridColumns, col);
            tableRows.Add(row);
        }

        const int contentWidth = 9355; // ширина страницы A4 за вычетом полей (twips)
        var grid = new TableGrid();
        // Columns share the width equally using integer division: 3 columns → 9355 / 3 = 3118
        // twips each.
        for (int i = 0; i < gridColumns; i++)
            grid.Append(new GridColumn { Width = (contentWidth / gridColumns).ToString() });

        // Width 5000 in pct units is 100% of the available width; all six borders are single lines
        // of size 4 (half a point).
        var table = new Table(
            new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })),
            grid);
        // A table without rows gets one row with one empty cell, so the table element is never
        // empty.
        if (tableRows.Count == 0)
            tableRows.Add(new TableRow(BuildCell(new List<OpenXmlElement>(), 1, null, null, null)));
        table.Append(tableRows);
        return table;
    }

    private static TableCell BuildCell(List<OpenXmlElement> blocks, int colSpan, MergedCellValues? vMerge,
        string? fill, TableVerticalAlignmentValues? vAlign)
    {
        // Cell width is left automatic, so Word sizes cells from the grid and content.
        var tcPr = new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Auto });
        if (colSpan > 1) tcPr.Append(new GridSpan { Val = colSpan });
        if (vMerge != null) tcPr.Append(new VerticalMerge { Val = vMerge });
        // Fill is a six-digit hex string from NormalizeColor.
        if (fill != null) tcPr.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = fill });
        if (vAlign != null) tcPr.Append(new TableCellVerticalAlignment { Val = vAlign });

        // Ячейка Word обязана заканчиваться абзацем
        if (blocks.Count == 0 || blocks[^1] is not Paragraph)
            blocks.Add(new Paragraph());
        // blocks always ends with a paragraph here; the check just above adds an empty one when
        // needed.
        var cell = new TableCell(tcPr);
        cell.Append(blocks);
        return cell;
    }

    // -----------------------------------------------------------------------
    // Списки (вложенность по уровням)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Рекурсивная конвертация списка (ul/ol) с учётом вложенности и маркеров.
    /// </summary>
    private static void AppendList(
        IElement listEl,
        MainDocumentPart mainPart,
        List<OpenXmlElement> output,
        int depth,
        bool ordered)
    {
        // numId=1 — маркированный, numId=2 — нумерованный (из BuildDefaultNumbering)
        int numId = ordered ? 2 : 1;

        // Only li and directly nested ul/ol children are converted; text or other elements placed
        // directly in the list are skipped.
        foreach (var li in listEl.Children.Where(c => c.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase) || c.LocalName is "ul" or "ol"))
        {
            // Вложенный список прямо в списке (так его выдаёт DocxToHtml) — уровнем глубже
            if (li.LocalName is "ul" or "ol")
            {
                // A list placed directly inside a list, as DocxToHtml writes nested levels, is
                // converted one level deeper with its own ordered flag.
                AppendList(li, mainPart, output, depth + 1, ordered: li.LocalName == "ol");
                continue;
            }

            // Абзац списка с numberingProperties
            var paragraph = new Paragraph();
            // The level is the nesting depth capped at 8, the last level defined in
            // BuildDefaultNumbering; numId selects bullets (1) or decimal (2) per list, so a ul
            // inside an ol switches numbering at that level.
            var pPr = new ParagraphProperties(
                new NumberingProperties(
                    new NumberingLevelReference { Val = Math.Min(depth, 8) },
                    new NumberingId { Val = numId }));

            // The li's own style and align attribute are applied after the numbering, in the same
            // properties element.
            ApplyParagraphStyles(pPr, li);
            paragraph.Append(pPr);

            // Nested lists are excluded here and emitted afterwards as separate paragraphs; block
            // elements such as p inside the li go through the default branch of AppendInlines and
            // are merged into this one paragraph.
            AppendInlines(paragraph, li.ChildNodes.Where(n =>
                n is not IElement ie || (!ie.LocalName.Equals("ul", StringComparison.OrdinalIgnoreCase)
                    && !ie.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase))), mainPart, new InlineProps());

            // The item's paragraph is added before its nested lists, keeping document order.
            output.Add(paragraph);

            // Рекурсия во вложенные ul/ol внутри li
            foreach (var nested in li.Children.Where(c => c.LocalName.Equals("ul", StringComparison.OrdinalIgnoreCase)
                                                        || c.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase)))
            {
                AppendList(nested, mainPart, output, depth + 1, ordered: nested.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    // -----------------------------------------------------------------------
    // Параграф (с учётом стилей и inline-форматирования)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Конвертация элемента &lt;p&gt; в Paragraph с полной обработкой стилей:
    /// выравнивание, отступы, интервалы, межстрочник, разрывы страниц.
    /// </summary>
    private static Paragraph ConvertParagraphElement(
        IElement el,
        MainDocumentPart mainPart,
        int listDepth,
        bool? ordered)
    {
        // Builds paragraph properties from the element's CSS; a page-break element returns a
        // paragraph holding only a page break, and any other element's child nodes become runs.
        var paragraph = new Paragraph();
        var pPr = new ParagraphProperties();

        // Нумерация списка (если абзац внутри <li>)
        if (ordered != null)
        {
            int numId = ordered.Value ? 2 : 1;
            pPr.Append(new NumberingProperties(
                new NumberingLevelReference { Val = Math.Min(Math.Max(listDepth - 1, 0), 8) },
                new NumberingId { Val = numId }));
        }

        ApplyParagraphStyles(pPr, el);

        // Разрыв страницы, вставленный через <hr class="page-break"> или data-pagebreak
        if (IsPageBreakElement(el))
        {
            // A paragraph holding only a page-break run is what IsPageBreakOnly recognises when
            // reading the document back.
            paragraph.Append(new Run(new Break { Type = BreakValues.Page }));
            return paragraph;
        }

        AppendInlines(paragraph, el.ChildNodes, mainPart, new InlineProps());

        // Properties are added only when something was set, and prepended so they precede the
        // runs.
        if (pPr.HasChildren)
            paragraph.PrependChild(pPr);

        return paragraph;
    }

    /// <summary>Determines whether an HTML element represents a page break.</summary>
    private static bool IsPageBreakElement(IElement el)
    {
        // <hr class="page-break"> или <p data-pagebreak="true">
        if (el.LocalName.Equals("hr", StringComparison.OrdinalIgnoreCase))
        {
            // Matches any class attribute containing "page-break", case-insensitive.
            var cls = el.GetAttribute("class") ?? "";
            if (cls.Contains("page-break", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Any element with data-pagebreak "true" or "1" counts, including the empty p that
        // DocxToHtml writes for a page-break paragraph.
        var attr = el.GetAttribute("data-pagebreak");
        return attr is "true" or "1";
    }

    // -----------------------------------------------------------------------
    // Заголовки
    // -----------------------------------------------------------------------

    /// <summary>
    /// Конвертация заголовка H1-H6 в Paragraph со стилем Heading{N}.
    /// </summary>
    private static Paragraph ConvertHeading(
        IElement el,
        MainDocumentPart mainPart,
        int level)
    {
        // Only the style id is set; size, bold and spacing come from the Heading styles
        // BuildHeadingStyles adds.
        var pPr = new ParagraphProperties(
            new ParagraphStyleId { Val = $"Heading{level}" });

        // Оформление заголовка задаётся стилем документа.
        var heading = new Paragraph(pPr);
        // Inline formatting inside the heading, such as em or coloured spans, is still applied to
        // its runs.
        AppendInlines(heading, el.ChildNodes, mainPart, new InlineProps());
        return heading;
    }

    // -----------------------------------------------------------------------
    // Стили абзаца (выравнивание, отступы, интервалы)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Применяет CSS-стили абзаца: выравнивание, отступы, межстрочный интервал, интервалы.
    /// </summary>
    private static void ApplyParagraphStyles(ParagraphProperties pPr, IElement el)
    {
        // CSS property names are matched case-insensitively; later declarations of the same
        // property replace earlier ones.
        var styles = ParseStyleAttribute(el.GetAttribute("style"));

        // --- Выравнивание ---
        if (el.HasAttribute("align"))
            styles["text-align"] = el.GetAttribute("align")!;

        if (styles.TryGetValue("text-align", out var textAlign))
        {
            // justify maps to Both, which DocxToHtml maps back to justify; unknown values add no
            // justification.
            JustificationValues? jc = textAlign.ToLowerInvariant() switch
            {
                "center" => JustificationValues.Center,
                "right" => JustificationValues.Right,
                "justify" => JustificationValues.Both,
                "left" => JustificationValues.Left,
                _ => null
            };
            if (jc != null)
                pPr.Append(new Justification { Val = jc.Value });
        }

        // --- Отступы (margin-left/right, text-indent) ---
        var mLeft = GetPt(styles, "margin-left");
        // GetPt converts px, em, rem and % to points through ParseLengthPt.
        var mRight = GetPt(styles, "margin-right");
        var tIndent = GetPt(styles, "text-indent");

        if (mLeft != null || mRight != null || tIndent != null)
        {
            var ind = new Indentation();
            // Points become twips by multiplying by 20 and truncating: 36pt → "720", 16px = 12pt →
            // "240", 10.5px = 7.875pt → "157".
            if (mLeft != null) ind.Left = ((int)(mLeft.Value * 20)).ToString();      // pt → twips
            if (mRight != null) ind.Right = ((int)(mRight.Value * 20)).ToString();
            if (tIndent != null)
            {
                // A negative text-indent becomes a hanging indent: -18pt → Hanging "360"; zero or
                // positive becomes a first-line indent.
                if (tIndent.Value < 0)
                    ind.Hanging = ((int)(-tIndent.Value * 20)).ToString();
                else
                    ind.FirstLine = ((int)(tIndent.Value * 20)).ToString();
            }
            pPr.Append(ind);
        }

        // --- Интервалы и межстрочный интервал ---
        var mTop = GetPt(styles, "margin-top");
        var mBottom = GetPt(styles, "margin-bottom");
        // line-height is read only as a plain number; values with units such as "18pt" or "150%"
        // fail to parse and are ignored.
        var lineH = GetNumber(styles, "line-height");

        if (mTop != null || mBottom != null || lineH != null)
        {
            var spacing = new SpacingBetweenLines();

            if (mTop != null) spacing.Before = ((int)(mTop.Value * 20)).ToString();
            if (mBottom != null) spacing.After = ((int)(mBottom.Value * 20)).ToString();
            if (lineH != null)
            {
                // A multiplier of 1.5 becomes 360 with the auto rule, the inverse of the division
                // by 240 in ParagraphTagAttributes.
                spacing.Line = ((int)(lineH.Value * 240)).ToString();
                spacing.LineRule = LineSpacingRuleValues.Auto;
            }

            pPr.Append(spacing);
        }
    }

    // -----------------------------------------------------------------------
    // Inline-элементы (текст, жирный, курсив, ссылки, разрывы)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Рекурсивная обработка inline-узлов: текст, &lt;strong&gt;, &lt;em&gt;, &lt;a&gt;, &lt;br&gt;,
    /// span со стилями, изображения.
    /// </summary>
    private static void AppendInlines(
        OpenXmlElement container,
        IEnumerable<INode> nodes,
        MainDocumentPart mainPart,
        InlineProps props)
    {
        // Every run is appended flat to the same container; formatting elements do not create Word
        // elements of their own but pass a modified copy of props to their children.
        foreach (var node in nodes)
        {
            if (node is AngleSharp.Dom.IText textNode)
            {
                var text = textNode.Text;
                // Empty text is skipped, but whitespace-only text is kept here, unlike in
                // AppendBlocks.
                if (string.IsNullOrEmpty(text)) continue;

                // No-break spaces become ordinary spaces.
                container.Append(BuildRun(text.Replace("\u00A0", " "), props));
                continue;
            }

            if (node is not IElement el)
                continue;

            var tag = el.LocalName.ToLowerInvariant();

            switch (tag)
            {
                // --- Разрыв строки / перевод страницы ---
                case "br":
                {
                    var dataPb = el.GetAttribute("data-pagebreak");
                    // The data-pagebreak marker written by RenderRun restores a page break; any
                    // other br becomes a line break.
                    if (dataPb is "true" or "1")
                    {
                        container.Append(new Run(new Break { Type = BreakValues.Page }));
                    }
                    else
                    {
                        container.Append(new Run(new Break()));
                    }
                    break;
                }

                // --- Ссылки (с кликабельными URL через HyperlinkRelationship) ---
                case "a":
                    AppendHyperlink(container, el, mainPart, props);
                    break;

                // --- Изображения → текстовый плейсхолдер ---
                case "img":
                    // Images are not embedded; the placeholder run takes the current formatting.
                    container.Append(BuildRun("[изображение]", props));
                    break;

                // --- Жирный ---
                case "strong" or "b":
                {
                    // props is cloned so bold applies only inside this element and not to its
                    // following siblings; the same pattern is used for each formatting tag below.
                    var p = props.Clone();
                    p.Bold = true;
                    AppendInlines(container, el.ChildNodes, mainPart, p);
                    break;
                }

                // --- Курсив ---
                case "em" or "i":
                {
                    var p = props.Clone();
                    p.Italic = true;
                    AppendInlines(container, el.ChildNodes, mainPart, p);
                    break;
                }

                // --- Подчёркивание ---
                case "u":
                    {
                        var p = props.Clone();
                        p.Underline = true;
                        AppendInlines(container, el.ChildNodes, mainPart, p);
                        break;
                    }

                // --- Зачёркивание ---
                case "s" or "strike" or "del":
                {
                    var p = props.Clone();
                    p.Strike = true;
                    AppendInlines(container, el.ChildNodes, mainPart, p);
                    break;
                }

                // --- Индекс сверху/снизу ---
                case "sub":
                    {
                        var p = props.Clone();
                        p.Sub = true;
                        AppendInlines(container, el.ChildNodes, mainPart, p);
                        break;
                    }

                case "sup":
                    {
                        var p = props.Clone();
                        p.Sup = true;
                        AppendInlines(container, el.ChildNodes, mainPart, p);
                        break;
                    }

                // Any other element, including span, font and block elements reached at this
                // level, applies its inline CSS to a copy and recurses, so an element without a
                // style simply passes formatting through.
                default:
                {
                    // Элементы с inline-стилями (span, font, small, code и т.п.)
                    var spanProps = props.Clone();
                    var styles = ParseStyleAttribute(el.GetAttribute("style"));
                    ApplyInlineCss(spanProps, styles);
                    AppendInlines(container, el.ChildNodes, mainPart, spanProps);
                    break;
                }
            }
        }
    }

    // -----------------------------------------------------------------------
    // Гиперссылки (с HyperlinkRelationship)
    // -----------------------------------------------------------------------

    private static void AppendHyperlink(
        OpenXmlElement container,
        IElement el,
        MainDocumentPart mainPart,
        InlineProps props)
    {
        // The link becomes one run made from its whole text content, so formatting inside the a
        // element is not kept.
        var href = el.GetAttribute("href") ?? "";
        var text = el.TextContent;
        // A link without text adds nothing, even if it has an href.
        if (string.IsNullOrEmpty(text)) return;

        var linkProps = props.Clone();
        linkProps.Underline = true;
        // Links are always underlined; blue is used only when no colour was inherited.
        linkProps.Color ??= "0000FF";

        var run = BuildRun(text, linkProps);

        // Only absolute http or https targets become a Word hyperlink; other targets keep the
        // styled text without a link.
        if (Uri.TryCreate(href, UriKind.Absolute, out var uri)
            && (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            // Each link adds its own external relationship, so the same URL used twice gets two
            // relationship ids.
            var rel = mainPart.AddHyperlinkRelationship(uri, isExternal: true);
            container.Append(new Hyperlink(run) { Id = rel.Id });
        }
        else
        {
            container.Append(run);
        }
    }

    // -----------------------------------------------------------------------
    // Run-сборка с полным набором форматирования
    // -----------------------------------------------------------------------

    /// <summary>
    /// Создаёт Run с полным набором inline-форматирования:
    /// шрифт, размер, цвет, подсветка, жирный, курсив, зачёркивание, подчёркивание,
    /// индекс, надстрочный.
    /// </summary>
    private static Run BuildRun(string text, InlineProps props)
    {
        // Run properties are written only for flags and values that are set, so plain text
        // produces a run with text only.
        var rProps = new RunProperties();

        // --- Шрифт ---
        if (!string.IsNullOrEmpty(props.FontFamily))
        {
            // The same family is written for the ASCII, high-ANSI and complex-script slots.
            rProps.Append(new RunFonts
            {
                Ascii = props.FontFamily,
                HighAnsi = props.FontFamily,
                ComplexScript = props.FontFamily,
            });
        }

        if (props.Bold)
            rProps.Append(new Bold());

        if (props.Italic)
            rProps.Append(new Italic());

        if (props.Strike)
            rProps.Append(new Strike());

        if (props.Underline)
            rProps.Append(new Underline { Val = UnderlineValues.Single });

        // --- Подстрочный / надстрочный ---
        if (props.Sub)
            rProps.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript });

        if (props.Sup)
            rProps.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });

        // --- Цвет ---
        if (!string.IsNullOrEmpty(props.Color))
            rProps.Append(new Color { Val = props.Color });

        // --- Подсветка ---
        if (!string.IsNullOrEmpty(props.Highlight) && props.Highlight != "transparent")
            rProps.Append(new Highlight { Val = CssToHighlight(props.Highlight) });

        // --- Размер шрифта (половинные пункты: 24 = 12pt) ---
        if (props.FontSizePt is { } pt)
        {
            // Points become half-points rounded to the nearest integer: 10.5pt → "21", 11.3pt →
            // "23".
            rProps.Append(new FontSize { Val = ((int)Math.Round(pt * 2)).ToString() });
        }

        var run = new Run();
        // Properties are attached only when at least one was set.
        if (rProps.HasChildren)
            run.Append(rProps);

        // Preserve keeps leading and trailing spaces, which are common in text split across inline
        // elements.
        run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(text)
        {
            Space = SpaceProcessingModeValues.Preserve,
        });

        return run;
    }

    // -----------------------------------------------------------------------
    // Конвертер цвета/подсветки
    // -----------------------------------------------------------------------

    private static HighlightColorValues CssToHighlight(string css)
    {
        // Matching is case-insensitive on the exact string; "#008000" is accepted for green
        // because that is what the CSS name green stands for, and any other value, including short
        // hex or rgb() forms, maps to None.
        return css.ToLowerInvariant() switch
        {
            "yellow" or "#ffff00" => HighlightColorValues.Yellow,
            "green" or "#00ff00" or "#008000" => HighlightColorValues.Green,
            "cyan" or "#00ffff" => HighlightColorValues.Cyan,
            "magenta" or "#ff00ff" => HighlightColorValues.Magenta,
            "blue" or "#0000ff" => HighlightColorValues.Blue,
            "red" or "#ff0000" => HighlightColorValues.Red,
            _ => HighlightColorValues.None
        };
    }

    // -----------------------------------------------------------------------
    // Применение CSS-стилей к inline-пропам
    // -----------------------------------------------------------------------

    private static void ApplyInlineCss(InlineProps props, Dictionary<string, string> styles)
    {
        // font-weight
        if (styles.TryGetValue("font-weight", out var fw))
        {
            // Each recognised property only turns flags on, so a span cannot switch off bold
            // inherited from an outer strong; weight is bold for the exact word "bold" or a number
            // of 600 or more, e.g. "700".
            if (fw == "bold" || (int.TryParse(fw, out var weight) && weight >= 600))
                props.Bold = true;
        }

        // font-style
        if (styles.TryGetValue("font-style", out var fs) && fs.Contains("italic"))
            props.Italic = true;

        // text-decoration / text-decoration-line
        if (styles.TryGetValue("text-decoration", out var td)
            || styles.TryGetValue("text-decoration-line", out td))
        {
            // text-decoration is checked first; text-decoration-line is read only when
            // text-decoration is absent. A value such as "underline line-through" sets both flags.
            if (td.Contains("underline"))
                props.Underline = true;
            if (td.Contains("line-through"))
                props.Strike = true;
        }

        // vertical-align
        if (styles.TryGetValue("vertical-align", out var va))
        {
            // Only the exact values "sub" and "super" are recognised.
            if (va == "sub") props.Sub = true;
            if (va == "super") props.Sup = true;
        }

        // color
        if (styles.TryGetValue("color", out var color))
            props.Color = NormalizeColor(color);

        // background-color
        if (styles.TryGetValue("background-color", out var bg))
            props.Highlight = bg;
        else if (styles.TryGetValue("background", out bg))
            props.Highlight = bg;

        // font-family
        if (styles.TryGetValue("font-family", out var ff))
            props.FontFamily = ff.Split(',')[0].Trim().Trim('\'', '"');

        // font-size
        if (styles.TryGetValue("font-size", out var fsz))
            props.FontSizePt = ParseLengthPt(fsz);
    }

    // =======================================================================
    // Вспомогательные методы
    // =======================================================================

    // --- Определение ячейки ---

    private static bool IsCell(IElement el)
        => el.LocalName.Equals("td", StringComparison.OrdinalIgnoreCase)
           || el.LocalName.Equals("th", StringComparison.OrdinalIgnoreCase);

    // --- Парсинг целых чисел с fallback ---

    private static int ParseInt(string? s, int fallback)
        => int.TryParse(s, out var v) && v > 0 ? v : fallback;

    // --- Парсинг CSS-атрибута style ---

    private static Dictionary<string, string> ParseStyleAttribute(string? style)
    {
        // Keys are lower-cased and looked up case-insensitively; values keep their original case.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(style)) return dict;

        // Declarations are split on every semicolon and empty pieces are dropped.
        var declarations = style.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var decl in declarations)
        {
            var colonIdx = decl.IndexOf(':');
            // A piece without a colon, or starting with one, is skipped.
            if (colonIdx <= 0) continue;
            // Only the first colon separates name from value, so values containing colons keep the
            // rest intact.
            var key = decl[..colonIdx].Trim().ToLowerInvariant();
            var val = decl[(colonIdx + 1)..].Trim();
            // Empty names or values are dropped; a repeated property keeps its last value, e.g.
            // "color:red;color:blue" → blue.
            if (key.Length > 0 && val.Length > 0)
                dict[key] = val;
        }
        return dict;
    }

    // --- Парсинг размеров (pt, px, em) в pt ---

    private static double? GetPt(Dictionary<string, string> styles, string key)
    {
        // A missing property gives null; otherwise the value goes through ParseLengthPt.
        if (!styles.TryGetValue(key, out var value)) return null;
        return ParseLengthPt(value);
    }

    private static double? GetNumber(Dictionary<string, string> styles, string key)
    {
        if (!styles.TryGetValue(key, out var value)) return null;
        // Only a bare number parses; anything with a unit gives null.
        return double.TryParse(value.Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>Преобразует длину в pt (pt, px, em, rem, %).</summary>
    private static double? ParseLengthPt(string value)
    {
        // Keywords such as "small" or "inherit" do not match the pattern and give null.
        value = value.Trim().ToLowerInvariant();

        // Паттерн: число + единица (pt, px, em, rem, %)
        var match = Regex.Match(value, @"^(-?[0-9.,]+)\s*(pt|px|em|rem|%)?");
        if (!match.Success) return null;

        // Commas are matched but Float style does not allow thousands separators, so a value like
        // "1,5pt" gives null.
        if (!double.TryParse(match.Groups[1].Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
            return null;

        // Examples: "16px" → 12, "2em" → 24, "150%" → 18; a value without a unit is taken as
        // points.
        var unit = match.Groups[2].Value;
        return unit switch
        {
            "px" => num * 0.75,          // 1px ≈ 0.75pt
            "em" or "rem" => num * DefaultFontSizePt,   // 1em ≈ 12pt (базовый размер)
            "%" => num * DefaultFontSizePt / 100,       // 100% ≈ 12pt
            _ => num                      // pt
        };
    }

    // --- Нормализация цвета (hex / имя) ---

    private static string? NormalizeColor(string value)
    {
        // Returns an upper-case six-digit hex string without "#" for Word, or null when
        // unrecognised.
        value = value.Trim().ToLowerInvariant();
        if (value.StartsWith("#"))
        {
            var hex = value[1..];
            // Three-digit shorthand is expanded: "#abc" → "AABBCC".
            if (hex.Length == 3) hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
            // Any other length after "#" gives null.
            return hex.Length == 6 ? hex.ToUpperInvariant() : null;
        }

        // Only these seven names are recognised; other names and rgb() values give null.
        return value switch
        {
            "red" => "FF0000",
            "green" => "008000",
            "blue" => "0000FF",
            "black" => "000000",
            "white" => "FFFFFF",
            "gray" or "grey" => "808080",
            "yellow" => "FFFF00",
            _ => null
        };
    }

    // --- DOCX Read Context (стили документа) ---

    /// <summary>
    /// Инкапсулирует сведения о стилях и нумерации документа.
    /// Наследование свойств абзаца работает по цепочке &lt;basedOn&gt;,
    /// а признак списка и уровня хранится в numId/ilvl абзаца → числовая схема → формат уровня.
    /// </summary>
    private sealed class DocxReadContext
    {
        /// <summary>
        /// Holds the package part so hyperlink relationships can be resolved later; the
        /// dictionaries are filled once in the constructor and only read afterwards.
        /// </summary>
        public MainDocumentPart? MainPart { get; }

        /// <summary>
        /// Ids are compared case-insensitively; if two styles share an id, the later one wins.
        /// </summary>
        public Dictionary<string, Style> StylesById { get; }
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>abstractNumId → { уровень → является ли буквенной/десятичной/римской нумерацией }.</summary>
        public Dictionary<int, Dictionary<int, bool>> AbstractFormats { get; } = new();

        /// <summary>numId → abstractNumId.</summary>
        public Dictionary<int, int> NumToAbstract { get; } = new();

        /// <summary>
        /// A null part leaves every dictionary empty; a missing numbering part leaves only the
        /// style map filled.
        /// </summary>
        public DocxReadContext(MainDocumentPart? mainPart)
        {
            MainPart = mainPart;
            if (mainPart is null) return;

            foreach (var style in mainPart.StyleDefinitionsPart?.Styles?.Elements<Style>() ?? Enumerable.Empty<Style>())
            {
                var id = style.StyleId?.Value;
                if (!string.IsNullOrEmpty(id)) StylesById[id] = style;
            }

            var numbering = mainPart.NumberingDefinitionsPart?.Numbering;
            if (numbering is null) return;

            foreach (var absNum in numbering.Elements<AbstractNum>())
            {
                // Abstract definitions without an id get -1 and are not stored.
                var absId = absNum.AbstractNumberId?.Value ?? -1;
                var formats = new Dictionary<int, bool>();
                foreach (var lvl in absNum.Elements<Level>())
                {
                    // A level without an index is stored as level 0.
                    int idx = lvl.LevelIndex?.Value ?? 0;
                    var fmt = lvl.NumberingFormat?.Val?.Value;
                    // Decimal, letter and roman formats count as ordered; bullets, none and any
                    // other format count as unordered.
                    bool ordered = fmt.HasValue && (
                        fmt.Value == NumberFormatValues.Decimal ||
                        fmt.Value == NumberFormatValues.LowerLetter ||
                        fmt.Value == NumberFormatValues.UpperLetter ||
                        fmt.Value == NumberFormatValues.DecimalZero ||
                        fmt.Value == NumberFormatValues.LowerRoman ||
                        fmt.Value == NumberFormatValues.UpperRoman);
                    formats[idx] = ordered;
                }
                if (absId >= 0) AbstractFormats[absId] = formats;
            }

            foreach (var num in numbering.Elements<NumberingInstance>())
            {
                int numId = num.NumberID?.Value ?? -1;
                int absId = num.AbstractNumId?.Val?.Value ?? -1;
                // Instances without an id or without an abstract reference are skipped.
                if (numId >= 0 && absId >= 0) NumToAbstract[numId] = absId;
            }
        }

        /// <summary>Цепочка стилей, начиная с заданного и далее по basedOn.</summary>
        public List<Style> StyleChain(string? styleId)
        {
            // Follows basedOn links from the given style; seen stops on a cycle, e.g. A based on B
            // based on A gives [A, B]. An unknown id ends the chain, so a null or unknown start
            // gives an empty list.
            var chain = new List<Style>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrEmpty(styleId) && seen.Add(styleId) && StylesById.TryGetValue(styleId, out var s))
            {
                chain.Add(s);
                styleId = s.BasedOn?.Val?.Value;
            }
            return chain;
        }

        /// <summary>Нумерованный (не маркированный) ли список на данном уровне.</summary>
        public bool ListLevelIsOrdered(int numId, int level)
        {
            // An unknown numId, abstract id or level all answer false, so unresolved lists are
            // rendered as ul.
            if (!NumToAbstract.TryGetValue(numId, out var absId)) return false;
            if (!AbstractFormats.TryGetValue(absId, out var formats)) return false;
            return formats.TryGetValue(level, out var ordered) && ordered;
        }

        public string? GetHyperlinkTarget(string relId)
        {
            var part = MainPart;
            if (part is null) return null;
            // Looks the id up among the main part's hyperlink relationships and returns its target
            // URI as text, or null when not found.
            var rel = part.HyperlinkRelationships.FirstOrDefault(h => h.Id == relId);
            return rel?.Uri.ToString();
        }
    }

    // --- Группировка маркированных и нумерованных списков по уровням ---

    /// <summary>
    /// Отслеживает открытые уровни вложенных списков и при каждом абзаце
    /// подбирает открытие/закрытие &lt;ul&gt;/&lt;ol&gt;.
    /// </summary>
    private sealed class ListState
    {
        /// <summary>
        /// Stack of open lists, outermost first, closed innermost first.
        /// </summary>
        private readonly List<bool> _open = new(); // bool: true → ol, false → ul

        public void Ensure(bool[] desired, StringBuilder sb)
        {
            // Every open level except the deepest wanted one is kept whatever its type; only the
            // deepest level must also match ordered/unordered. Example: open [ul, ol], wanted [ol,
            // ul] → level 0 kept, level 1 mismatched → close ol, open ul, giving [ul, ul].
            int common = 0;
            while (common < _open.Count && common < desired.Length && (_open[common] == desired[common] || common < desired.Length - 1))
                common++;

            // Closes levels deeper than the kept prefix, innermost first. Example: open [ul, ol,
            // ol], wanted [ul] → two closing ol tags.
            while (_open.Count > common)
            {
                sb.Append(_open[^1] ? "</ol>" : "</ul>");
                _open.RemoveAt(_open.Count - 1);
            }

            // Opens missing levels from the first unopened one down to the wanted depth.
            for (int i = _open.Count; i < desired.Length; i++)
            {
                sb.Append(desired[i] ? "<ol>" : "<ul>");
                _open.Add(desired[i]);
            }
        }

        public void CloseAll(StringBuilder sb)
        {
            // Closes innermost first so tags nest correctly, then empties the stack for the next
            // list.
            for (int i = _open.Count - 1; i >= 0; i--)
                sb.Append(_open[i] ? "</ol>" : "</ul>");
            _open.Clear();
        }
    }

    // --- Состояние RunProperties одного текста (включая стиль + стили наследования) ---

    private sealed class StyleRunInfo
    {
        /// <summary>
        /// Run formatting read from a paragraph style; the flags default to false and the nullable
        /// values stay null when the style does not set them.
        /// </summary>
        public bool Bold, Italic, Strike;
        public UnderlineValues? Underline;
        public VerticalPositionValues? Vertical;
        public string? FontFamily;
        public double? FontSizePt;
        public string? Color;

        public static StyleRunInfo? From(StyleRunProperties? s)
        {
            // No run properties in any style gives null, and RenderRun then uses direct formatting
            // only.
            if (s is null) return null;
            // Font size is stored in half-points in the style, e.g. "24" → 12pt; an unparsable
            // size stays null.
            return new StyleRunInfo
            {
                Bold = IsOn(s.Bold),
                Italic = IsOn(s.Italic),
                Strike = IsOn(s.Strike),
                Underline = s.Underline?.Val?.Value,
                Vertical = s.VerticalTextAlignment?.Val?.Value,
                FontFamily = s.RunFonts?.Ascii?.Value ?? s.RunFonts?.HighAnsi?.Value,
                Color = s.Color?.Val?.Value,
                FontSizePt = double.TryParse(s.FontSize?.Val?.Value,
                        NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var pt) ? pt / 2.0 : null,
            };
        }
    }

    // --- Свойства инлайн-форматирования для рендеринга текста при HTML→DOCX ---

    /// <summary>Свойства инлайн-форматирования, переносимые при обходе HTML.</summary>
    private sealed class InlineProps
    {
        /// <summary>
        /// Formatting carried down the HTML tree; each element works on its own clone, so settings
        /// never leak to siblings.
        /// </summary>
        public bool Bold;
        public bool Italic;
        public bool Strike;
        public bool Underline;
        public bool Sub;
        public bool Sup;
        public string? Color;
        public string? Highlight;
        public string? FontFamily;
        public double? FontSizePt;

        /// <summary>
        /// MemberwiseClone gives a separate copy because every field is a value type or an
        /// immutable string.
        /// </summary>
        public InlineProps Clone() => (InlineProps)MemberwiseClone();
    }
}
