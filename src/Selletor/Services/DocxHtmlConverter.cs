/*
 * Converts between Word .docx packages and HTML fragments in both directions for a rich-text
 * editor. DocxToHtml walks the body's paragraphs and tables, resolving paragraph and run
 * formatting through the style chain held by DocxReadContext, and tracks list nesting with
 * ListState while writing tags into one StringBuilder. HtmlToDocx parses the HTML with AngleSharp;
 * AppendBlocks turns block elements into paragraphs, lists and tables, and AppendInlines turns
 * inline markup into runs, carrying InlineProps down the tree. The generated package gets fixed
 * document defaults, a Normal style, a numbering part with two list definitions, and page
 * settings. Both directions use the same markers: data-pagebreak, numbering ids 1 and 2, HeadingN
 * style ids and the image placeholder text, so the output of one direction can be fed back into
 * the other.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using static Ixdezo.Api.Services.DocxHtmlConverter;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>
/// Rich-редактор «Папки и шаблоны»: конвертация HTML ↔ .docx.
/// Распознаются абзацы, заголовки, числовые/буквенные и маркированные списки, таблицы,
/// выравнивание и отступы, инлайн-разметка (в т.ч. верхние/нижние индексы),
/// разрывы страниц и горизонтальные линии.
/// </summary>
public static partial class DocxHtmlConverter
{
    /// <summary>
    /// Font written into the document defaults for ASCII, high-ANSI and complex-script text of
    /// every generated package; a run only overrides it when the HTML supplies a font-family.
    /// </summary>
    private const string DefaultFont = "Times New Roman";
    /// <summary>
    /// Base size in points. It is written as 24 half-points in the document defaults, and
    /// ParseLengthPt uses it as the size of 1em or 1rem and of 100%.
    /// </summary>
    private const int DefaultFontSizePt = 12;

    #region docx -> html

    /// <summary>
    /// Returns a bare HTML fragment with no html or body wrapper; a package without a body gives an
    /// empty string. One ListState is shared by all top-level paragraphs, so consecutive numbered
    /// paragraphs end up in one open list.
    /// </summary>
    public static string DocxToHtml(Stream docxStream)
    {
        // Opened with isEditable false, so the stream only has to be readable and disposing the
        // document writes nothing back.
        using var doc = WordprocessingDocument.Open(docxStream, false);
        var mainPart = doc.MainDocumentPart;
        var body = mainPart?.Document?.Body;
        // Built once per document, so the style and numbering lookups are reused for every
        // paragraph, including paragraphs inside table cells.
        var ctx = new DocxReadContext(mainPart);
        var sb = new StringBuilder();

        if (body is not null)
        {
            var listState = new ListState();
            foreach (var el in FlattenBlocks(body))
            {
                if (el is Paragraph p)
                {
                    RenderParagraph(p, ctx, listState, sb);
                    continue;
                }
                if (el is Table t)
                {
                    // A table cannot sit inside ul or ol, so any lists left open by the preceding
                    // numbered paragraphs are closed before it.
                    listState.CloseAll(sb);
                    RenderTable(t, ctx, sb);
                }
            }
            // Needed when the document ends on a numbered paragraph; without it the fragment would
            // end with unclosed list tags.
            listState.CloseAll(sb);
        }
        return sb.ToString();
    }

    /// <summary>Верхнеуровневые абзацы/таблицы, включая расширение SdtBlock (блочный контент-контрол).</summary>
    private static IEnumerable<OpenXmlElement> FlattenBlocks(OpenXmlElement parent)
    {
        // Only block content controls are descended into. Every other child type, such as section
        // properties, is skipped together with whatever it contains.
        foreach (var child in parent.ChildElements)
        {
            if (child is Paragraph or Table)
            {
                yield return child;
            }
            else if (child is SdtBlock sdt && sdt.SdtContentBlock is { } content)
            {
                foreach (var nested in FlattenBlocks(content))
                    yield return nested;
            }
        }
    }

    /// <summary>
    /// Picks one output per paragraph in a fixed order: list item, page-break marker, h1–h6, then
    /// p. Because of that order, a numbered paragraph that also has a heading style still becomes
    /// an li.
    /// </summary>
    private static void RenderParagraph(Paragraph p, DocxReadContext ctx, ListState listState, StringBuilder sb)
    {
        var pPr = p.ParagraphProperties;
        var styleId = pPr?.ParagraphStyleId?.Val?.Value;
        var chain = ctx.StyleChain(styleId);

        // Direct numbering wins; otherwise the nearest style in the chain that defines numbering
        // supplies it.
        var numberingProps = EffectiveValue(pPr?.NumberingProperties, chain, s => s.StyleParagraphProperties?.NumberingProperties);
        // A numId of 0 and a missing numId both mean the paragraph is not a list item.
        var numId = numberingProps?.NumberingId?.Val?.Value ?? 0;
        var level = numberingProps?.NumberingLevelReference?.Val?.Value ?? 0;

        if (numId > 0)
        {
            var ordered = ctx.ListLevelIsOrdered(numId, level);
            // Nesting is capped at 8 lists. For example, level 2 gives depth 3, and levels 7 and 8
            // both give depth 8.
            var depth = Math.Min(level, 7) + 1;
            var desired = new bool[depth];
            for (var i = 0; i < depth; i++)
                desired[i] = i < depth - 1 ? ctx.ListLevelIsOrdered(numId, i) : ordered;
            listState.Ensure(desired, sb);
            // The li is closed at once, so a deeper list opened by the next paragraph sits as a
            // sibling after this li inside the parent list. AppendList reads that shape back.
            sb.Append("<li>").Append(RenderParagraphContent(p, ctx, chain)).Append("</li>");
            return;
        }

        // Any non-list paragraph ends all open lists first, so numbering resumes in a new list
        // afterwards.
        listState.CloseAll(sb);

        if (IsPageBreakOnly(p))
        {
            sb.Append("<p data-pagebreak=\"true\"></p>");
            return;
        }

        // DetectHeadingLevel returns only 1–6 or null, so anything else falls through to a plain
        // p.
        var headingLevel = DetectHeadingLevel(pPr, chain);
        if (headingLevel is > 0 and <= 6)
        {
            var tag = $"h{headingLevel}";
            // Headings get the same alignment, indent and spacing style attribute as ordinary
            // paragraphs.
            sb.Append('<').Append(tag).Append(ParagraphTagAttributes(pPr, chain)).Append('>');
            sb.Append(RenderParagraphContent(p, ctx, chain));
            sb.Append("</").Append(tag).Append('>');
            return;
        }

        var attrs = ParagraphTagAttributes(pPr, chain);
        sb.Append("<p").Append(attrs).Append('>').Append(RenderParagraphContent(p, ctx, chain)).Append("</p>");
    }

    /// <summary>Свойство абзаца: прямое значение или из цепочки базовых стилей.</summary>
    private static T? EffectiveValue<T>(T? direct, List<Style> chain, Func<Style, T?> selector) where T : class
    {
        // The direct element wins as a whole and is not merged per attribute. A direct Indentation
        // that sets only FirstLine therefore hides a Left value set by a style. The chain is
        // searched nearest style first.
        if (direct is not null)
            return direct;
        foreach (var s in chain)
        {
            var v = selector(s);
            if (v is not null)
                return v;
        }
        return null;
    }

    private static int? DetectHeadingLevel(ParagraphProperties? pPr, List<Style> chain)
    {
        var outline = pPr?.OutlineLevel?.Val?.Value;
        // Outline levels 0–5 map to h1–h6. Level 6 and above, or a missing outline level, fall
        // through to the style checks.
        if (outline is not null and >= 0 and <= 5)
        {
            return outline.Value + 1;
        }

        // The chain is walked nearest first, so a custom style based on a heading style inherits
        // the base style's level.
        foreach (var s in chain)
        {
            var name = s.StyleName?.Val?.Value ?? "";
            // Matches English or Russian display names followed by one digit, such as "heading 2"
            // or "Заголовок 3"; digits outside 1–6 are rejected by the check below.
            var m = Regex.Match(name, @"(?:heading|заголовок)\s*(\d)", RegexOptions.IgnoreCase);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n is >= 1 and <= 6)
                return n;
            var sid = s.StyleId?.Value ?? "";
            // Matches style ids such as "Heading2", which is the form ConvertHeading writes, so
            // generated headings read back at the same level.
            var mSid = Regex.Match(sid, @"^heading(\d)$", RegexOptions.IgnoreCase);
            if (mSid.Success && int.TryParse(mSid.Groups[1].Value, out var nSid) && nSid is >= 1 and <= 6)
                return nSid;
        }
        return null;
    }

    #region выравнивание / отступы абзаца

    /// <summary>
    /// Returns either an empty string or a leading-space style attribute ready to append after the
    /// tag name.
    /// </summary>
    private static string ParagraphTagAttributes(ParagraphProperties? pPr, List<Style> chain)
    {
        var styles = new List<string>();

        var just = EffectiveValue(pPr?.Justification, chain, s => s.StyleParagraphProperties?.Justification)?.Val?.Value;
        string? cssAlign = null;
        if (just is not null)
        {
            // Left and Start produce no text-align, because left is already the HTML default.
            if (just == JustificationValues.Center) cssAlign = "center";
            else if (just == JustificationValues.End || just == JustificationValues.Right) cssAlign = "right";
            else if (just == JustificationValues.Both || just == JustificationValues.Distribute) cssAlign = "justify";
        }
        if (cssAlign is not null)
            styles.Add($"text-align:{cssAlign}");

        var indent = EffectiveValue(pPr?.Indentation, chain, s => s.StyleParagraphProperties?.Indentation);
        if (indent is not null)
        {
            // Word stores these values in twips; TwipsStrToPt divides by 20, so Left "720" becomes
            // margin-left:36pt.
            var left = TwipsStrToPt(indent.Left?.Value);
            var right = TwipsStrToPt(indent.Right?.Value);
            var firstLine = TwipsStrToPt(indent.FirstLine?.Value);
            var hanging = TwipsStrToPt(indent.Hanging?.Value);
            if (left.HasValue) styles.Add($"margin-left:{Fmt(left.Value)}pt");
            if (right.HasValue) styles.Add($"margin-right:{Fmt(right.Value)}pt");
            if (firstLine.HasValue) styles.Add($"text-indent:{Fmt(firstLine.Value)}pt");
            // If FirstLine and Hanging are both present, two text-indent declarations are emitted
            // and CSS applies the later one. Hanging "360" gives text-indent:-18pt.
            if (hanging.HasValue) styles.Add($"text-indent:{Fmt(-hanging.Value)}pt");
        }

        var spacing = EffectiveValue(pPr?.SpacingBetweenLines, chain, s => s.StyleParagraphProperties?.SpacingBetweenLines);
        if (spacing is not null)
        {
            var before = TwipsStrToPt(spacing.Before?.Value);
            var after = TwipsStrToPt(spacing.After?.Value);
            if (before.HasValue) styles.Add($"margin-top:{Fmt(before.Value)}pt");
            if (after.HasValue) styles.Add($"margin-bottom:{Fmt(after.Value)}pt");
            // Only the auto rule is converted: Line is measured in 240ths of a single line, so 360
            // gives line-height:1.5. Exact and at-least spacing are dropped.
            if (double.TryParse(spacing.Line?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var line)
                && spacing.LineRule?.Value == LineSpacingRuleValues.Auto)
                styles.Add($"line-height:{Fmt(line / 240.0)}");
        }

        return styles.Count == 0 ? "" : $" style=\"{string.Join(";", styles)}\"";
    }
    #endregion

    #region обнаружение «абзаца с разрывом страницы»

    /// <summary>
    /// True only when the paragraph holds a page break and no text besides whitespace, tabs and
    /// no-break spaces. A page break inside a text paragraph is emitted by RenderRun as a br
    /// instead.
    /// </summary>
    private static bool IsPageBreakOnly(Paragraph p)
    {
        return p.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page)
               && string.IsNullOrWhiteSpace(p.InnerText.Replace("\t", "").Replace("\u00A0", ""));
    }
    #endregion

    #region inline: runs / ссылки / шрифт / выравнивание

    /// <summary>
    /// Accepts any composite element so inline content controls can reuse this loop on their
    /// content with the same style chain.
    /// </summary>
    private static string RenderParagraphContent(OpenXmlCompositeElement p, DocxReadContext ctx, List<Style> chain)
    {
        var sb = new StringBuilder();
        // Run defaults come from the nearest style in the chain that has run properties;
        // properties from base styles further up are not merged in.
        var pStyle = StyleRunInfo.From(chain.FirstOrDefault(s => s.StyleRunProperties is not null)?.StyleRunProperties);

        foreach (var child in p.ChildElements)
        {
            switch (child)
            {
                case Run r:
                    RenderRun(r, pStyle, sb);
                    break;
                case Hyperlink link:
                    RenderHyperlink(link, ctx, pStyle, sb);
                    break;
                // Bookmarks, proofing marks and paragraph properties produce nothing. Child types
                // not listed in this switch are also dropped without output.
                case BookmarkStart: case BookmarkEnd: case ProofError: case ParagraphProperties:
                    break;
                case SdtRun { SdtContentRun: { } content }:
                    sb.Append(RenderParagraphContent(content, ctx, chain));
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The target is resolved through the relationship id. A lookup failure, or any target that is
    /// not an absolute http or https URI, becomes an empty href, so only those two schemes reach
    /// the output. Only Run children of the link are rendered, with the paragraph's style defaults.
    /// </summary>
    private static void RenderHyperlink(Hyperlink link, DocxReadContext ctx, StyleRunInfo? pStyle, StringBuilder sb)
    {
        var target = "";
        if (!string.IsNullOrEmpty(link.Id?.Value))
        {
            // Any exception from the relationship lookup is swallowed and treated as no target.
            try { target = ctx.GetHyperlinkTarget(link.Id.Value) ?? ""; }
            catch { target = ""; }
        }
        if (!Uri.TryCreate(target, UriKind.Absolute, out var linkUri)
            || (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps))
            target = "";
        sb.Append("<a href=\"").Append(WebUtility.HtmlEncode(target)).Append("\">");
        foreach (var r in link.Elements<Run>())
            RenderRun(r, pStyle, sb);
        sb.Append("</a>");
    }

    /// <summary>
    /// Opens one HTML tag per active property, writes the run's text children, then closes the tags
    /// in reverse order so the nesting stays well formed.
    /// </summary>
    private static void RenderRun(Run run, StyleRunInfo? pStyle, StringBuilder sb)
    {
        var rPr = run.RunProperties;
        // Either source turns the property on. A run-level value of false does not cancel a style
        // that sets it.
        var bold = IsOn(rPr?.Bold) || (pStyle?.Bold ?? false);
        var italic = IsOn(rPr?.Italic) || (pStyle?.Italic ?? false);
        var strike = IsOn(rPr?.Strike) || (pStyle?.Strike ?? false);
        // A run's underline value replaces the style's, so a run set to None removes an underline
        // that comes from the style.
        var underline = (rPr?.Underline?.Val?.Value ?? pStyle?.Underline) is { } us
                        && us != UnderlineValues.None;
        var vert = rPr?.VerticalTextAlignment?.Val?.Value ?? pStyle?.Vertical;
        var sub = vert == VerticalPositionValues.Subscript;
        var sup = vert == VerticalPositionValues.Superscript;

        var css = new List<string>();
        // Ascii font first, then HighAnsi, then the style's font.
        var fontFamily = rPr?.RunFonts?.Ascii?.Value ?? rPr?.RunFonts?.HighAnsi?.Value ?? pStyle?.FontFamily;
        if (!string.IsNullOrEmpty(fontFamily))
            css.Add($"font-family:'{fontFamily}'");
        double? fontSizePt = null;
        // FontSize is in half-points: "24" becomes 12pt and "21" becomes 10.5pt.
        if (rPr?.FontSize?.Val?.Value is { } hps && double.TryParse(hps, NumberStyles.Float, CultureInfo.InvariantCulture, out var hpv))
            fontSizePt = hpv / 2.0;
        fontSizePt ??= pStyle?.FontSizePt;
        if (fontSizePt.HasValue)
            css.Add($"font-size:{Fmt(fontSizePt.Value)}pt");
        var color = rPr?.Color?.Val?.Value ?? pStyle?.Color;
        // "auto" means the default colour and emits nothing; a hex value gets a # prefix.
        if (!string.IsNullOrEmpty(color) && !color.Equals("auto", StringComparison.OrdinalIgnoreCase))
            css.Add($"color:#{color}");
        // Highlight is read from the run only; StyleRunInfo does not carry it.
        var highlight = rPr?.Highlight?.Val?.Value;
        if (highlight.HasValue)
            css.Add($"background-color:{HighlightToCss(highlight.Value)}");

        var tagParts = new List<string>();
        if (bold) tagParts.Add("strong");
        if (italic) tagParts.Add("em");
        if (underline) tagParts.Add("u");
        if (strike) tagParts.Add("s");
        if (sub) tagParts.Add("sub");
        if (sup) tagParts.Add("sup");
        if (css.Count > 0)
        {
            // The whole declaration list is HTML-encoded, so the quotes around a font name become
            // entities inside the attribute, which the browser decodes.
            tagParts.Add($"span style=\"{WebUtility.HtmlEncode(string.Join(";", css))}\"");
        }

        // Tags open in the order strong, em, u, s, sub, sup, span.
        foreach (var tag in tagParts)
            sb.Append('<').Append(tag).Append('>');
        foreach (var child in run.ChildElements)
        {
            switch (child)
            {
                case Text t:
                    sb.Append(WebUtility.HtmlEncode(t.Text));
                    break;
                case Break br:
                    // A page break inside text keeps a data-pagebreak marker, which AppendInlines
                    // turns back into a page-break run.
                    sb.Append(br.Type?.Value == BreakValues.Page
                        ? "<br data-pagebreak=\"true\">"
                        : "<br>");
                    break;
                case TabChar:
                    // A tab becomes an em space and a drawing becomes placeholder text; other run
                    // children are skipped.
                    sb.Append("&emsp;");
                    break;
                case Drawing:
                    sb.Append("[изображение]");
                    break;
            }
        }
        for (var i = tagParts.Count - 1; i >= 0; i--)
        {
            var raw = tagParts[i];
            // Cuts "span style=…" down to "span" for the closing tag.
            var tagName = raw.Split(' ')[0];
            sb.Append("</").Append(tagName).Append('>');
        }
    }

    /// <summary>
    /// An element present without Val counts as on, Val false counts as off, and an absent element
    /// counts as off.
    /// </summary>
    private static bool IsOn(OnOffType? v)
        => v is not null && (v.Val is null || v.Val.Value);

    /// <summary>
    /// Six highlight colours are mapped. Every other value becomes "transparent", which BuildRun
    /// skips when converting back, so those produce no highlight in the new docx.
    /// </summary>
    private static string HighlightToCss(HighlightColorValues v)
    {
        if (v == HighlightColorValues.Yellow) return "#ffff00";
        if (v == HighlightColorValues.Green) return "#00ff00";
        if (v == HighlightColorValues.Cyan) return "#00ffff";
        if (v == HighlightColorValues.Magenta) return "#ff00ff";
        if (v == HighlightColorValues.Blue) return "#0000ff";
        if (v == HighlightColorValues.Red) return "#ff0000";
        return "transparent";
    }

    /// <summary>
    /// Twips are 1/20 pt: "720" gives 36. Null or non-numeric input gives null, so the caller omits
    /// that property.
    /// </summary>
    private static double? TwipsStrToPt(string? s)
    {
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
            return null;
        return t / 20.0;
    }

    /// <summary>
    /// Invariant culture with at most two decimals: 36 gives "36", 17.5 gives "17.5", and 1.3333
    /// gives "1.33".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    #endregion

    #region таблицы

    /// <summary>
    /// Every table is emitted full width with collapsed borders. Each cell's paragraphs and nested
    /// tables go through the same paragraph renderer used for the body.
    /// </summary>
    private static void RenderTable(Table table, DocxReadContext ctx, StringBuilder sb)
    {
        sb.Append("<table style=\"border-collapse:collapse;width:100%\">");
        foreach (var row in table.Elements<TableRow>())
        {
            sb.Append("<tr>");
            foreach (var cell in row.Elements<TableCell>())
            {
                var cellPr = cell.TableCellProperties;
                var styles = new List<string>();
                var attrsSb = new StringBuilder();
                var gridSpan = cellPr?.GridSpan?.Val?.Value;
                // A grid span greater than 1 becomes colspan. Vertical merges become data-vmerge
                // attributes only, with no rowspan, so merged cells still appear as separate td
                // elements.
                if (gridSpan is > 1)
                {
                    attrsSb.Append(" colspan=\"").Append(gridSpan).Append('"');
                }
                if (cellPr?.VerticalMerge is { } vm)
                {
                    // Only an explicit Restart value starts a merge; a VerticalMerge without Val
                    // is written as continue.
                    if (vm.Val?.Value == MergedCellValues.Restart)
                        attrsSb.Append(" data-vmerge=\"restart\"");
                    else attrsSb.Append(" data-vmerge=\"continue\"");
                }
                var bg = cellPr?.Shading?.Fill?.Value;
                if (!string.IsNullOrEmpty(bg) && !bg.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    styles.Add($"background-color:#{bg}");
                // Every cell gets a black border and padding, whatever borders the docx defines.
                styles.Add("border:1px solid #000");
                styles.Add("padding:4px 6px");
                var vAlign = cellPr?.TableCellVerticalAlignment?.Val?.Value;
                if (vAlign is not null)
                {
                    // Center maps to middle and Bottom to bottom; any other value maps to top.
                    styles.Add($"vertical-align:{(vAlign == TableVerticalAlignmentValues.Center ? "middle" : vAlign == TableVerticalAlignmentValues.Bottom ? "bottom" : "top")}");
                }
                attrsSb.Append(" style=\"").Append(WebUtility.HtmlEncode(string.Join(";", styles))).Append('"');

                sb.Append("<td").Append(attrsSb).Append('>');
                var cellHasContent = false;
                // Each cell gets its own ListState, so lists never span cells. It is closed before
                // a nested table and again at the end of the cell.
                var listState = new ListState();
                foreach (var el in FlattenBlocks(cell))
                {
                    if (el is Paragraph cp)
                    {
                        var sbInner = new StringBuilder();
                        RenderParagraph(cp, ctx, listState, sbInner);
                        sb.Append(sbInner);
                        cellHasContent = true;
                    }
                    else if (el is Table nested)
                    {
                        listState.CloseAll(sb);
                        RenderTable(nested, ctx, sb);
                        cellHasContent = true;
                    }
                }
                listState.CloseAll(sb);
                // A non-breaking space keeps a cell with no paragraphs or tables from collapsing.
                if (!cellHasContent) sb.Append("&nbsp;");
                sb.Append("</td>");
            }
            sb.Append("</tr>");
        }
        // An empty paragraph follows every table. HtmlToDocx turns it back into an empty
        // Paragraph, which keeps text out of the table.
        sb.Append("</table><p></p>");
    }
    #endregion

    /// <summary>
    /// Holds per-document lookups built once in the constructor. With a null main part all maps
    /// stay empty, so styles resolve to nothing, lists read as bulleted and links have no target.
    /// </summary>
    private sealed class DocxReadContext
    {
        public MainDocumentPart? MainPart { get; }
        /// <summary>
        /// Style ids are matched case-insensitively; a later style with a duplicate id overwrites
        /// an earlier one.
        /// </summary>
        public Dictionary<string, Style> StylesById { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps an abstract numbering id to its levels, keyed by level index, with true for an
        /// ordered level.
        /// </summary>
        public Dictionary<int, Dictionary<int, bool>> AbstractFormats { get; } = new();
        /// <summary>
        /// Maps the numbering instance id that paragraphs reference to its abstract definition.
        /// </summary>
        public Dictionary<int, int> NumToAbstract { get; } = new();

        public DocxReadContext(MainDocumentPart? mainPart)
        {
            MainPart = mainPart;
            if (mainPart is null)
                return;

            var styles = mainPart.StyleDefinitionsPart?.Styles;
            foreach (var s in styles?.Elements<Style>() ?? Enumerable.Empty<Style>())
            {
                var id = s.StyleId?.Value;
                if (!string.IsNullOrEmpty(id)) StylesById[id] = s;
            }

            var numbering = mainPart.NumberingDefinitionsPart?.Numbering;
            // Without a numbering part both numbering maps stay empty, so ListLevelIsOrdered
            // returns false and every list renders as ul.
            if (numbering is null)
                return;
            foreach (var abstractNum in numbering.Elements<AbstractNum>())
            {
                var anId = abstractNum.AbstractNumberId?.Value ?? -1;
                var levels = new Dictionary<int, bool>();
                foreach (var lvl in abstractNum.Elements<Level>())
                {
                    // A level without an index is stored as level 0 and overwrites any earlier
                    // level 0.
                    var i = lvl.LevelIndex?.Value ?? 0;
                    var fmt = lvl.NumberingFormat?.Val?.Value;
                    // Decimal, zero-padded decimal, letter and roman formats count as ordered;
                    // bullets and every other format render as ul.
                    var ordered = fmt is not null && (fmt == NumberFormatValues.Decimal
                                                      || fmt == NumberFormatValues.LowerLetter
                                                      || fmt == NumberFormatValues.UpperLetter
                                                      || fmt == NumberFormatValues.DecimalZero
                                                      || fmt == NumberFormatValues.LowerRoman
                                                      || fmt == NumberFormatValues.UpperRoman);
                    levels[i] = ordered;
                }
                // Abstract definitions without an id are dropped.
                if (anId >= 0) AbstractFormats[anId] = levels;
            }

            foreach (var inst in numbering.Elements<NumberingInstance>())
            {
                var instId = inst.NumberID?.Value ?? -1;
                var abstractId = inst.AbstractNumId?.Val?.Value ?? -1;
                // An instance is recorded only when both ids are present; level overrides inside
                // instances are not read.
                if (instId >= 0 && abstractId >= 0)
                    NumToAbstract[instId] = abstractId;
            }
        }

        /// <summary>
        /// Returns the named style first, followed by its basedOn ancestors. The walk stops at an
        /// empty id, an unknown id, or an id already seen, so a cycle A→B→A yields [A, B].
        /// </summary>
        public List<Style> StyleChain(string? styleId)
        {
            var chain = new List<Style>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrEmpty(styleId) && seen.Add(styleId) && StylesById.TryGetValue(styleId, out var s))
            {
                chain.Add(s);
                styleId = s.BasedOn?.Val?.Value;
            }
            return chain;
        }

        /// <summary>
        /// Returns false for an unknown numId, a missing abstract definition or a missing level, so
        /// such lists render as ul.
        /// </summary>
        public bool ListLevelIsOrdered(int numId, int level)
        {
            if (!NumToAbstract.TryGetValue(numId, out var abstractId))
                return false;
            if (!AbstractFormats.TryGetValue(abstractId, out var levels))
                return false;
            return levels.TryGetValue(level, out var ordered) && ordered;
        }

        public string? GetHyperlinkTarget(string relId)
        {
            var mainPart = MainPart;
            if (mainPart is null)
                return null;
            // The relationship is matched by exact id; null when no hyperlink relationship has
            // that id.
            var rel = mainPart.HyperlinkRelationships.FirstOrDefault(h => h.Id == relId);
            return rel?.Uri?.ToString();
        }
    }

    /// <summary>
    /// Stack of currently open HTML lists, outermost first, with true for ol and false for ul.
    /// </summary>
    private sealed class ListState
    {
        private readonly List<bool> _open = new();

        /// <summary>
        /// Closes lists deeper than desired, reopens the deepest level if its kind changed, then
        /// opens whatever levels are missing. For example, open [ol] with desired [ol, ul] appends
        /// only "&lt;ul&gt;".
        /// </summary>
        public void Ensure(bool[] desired, StringBuilder sb)
        {
            while (_open.Count > desired.Length)
            {
                sb.Append(_open[^1] ? "</ol>" : "</ul>");
                _open.RemoveAt(_open.Count - 1);
            }

            var keep = Math.Min(_open.Count, desired.Length);
            var firstDiff = keep;
            // Only the deepest desired level can force a close and reopen. With open [ol, ul] and
            // desired [ol, ol], i = 1 differs, so "</ul><ol>" is written. With open [ol, ol] and
            // desired [ul, ol], the outer list stays ol.
            for (var i = 0; i < keep; i++)
                if (_open[i] != desired[i] && i == desired.Length - 1) { firstDiff = i; break; }

            while (_open.Count > firstDiff)
            {
                sb.Append(_open[^1] ? "</ol>" : "</ul>");
                _open.RemoveAt(_open.Count - 1);
            }

            for (var i = _open.Count; i < desired.Length; i++)
            {
                sb.Append(desired[i] ? "<ol>" : "<ul>");
                _open.Add(desired[i]);
            }
        }

        /// <summary>
        /// Closes innermost first so the tags nest correctly, then empties the stack.
        /// </summary>
        public void CloseAll(StringBuilder sb)
        {
            for (var i = _open.Count - 1; i >= 0; i--)
                sb.Append(_open[i] ? "</ol>" : "</ul>");
            _open.Clear();
        }
    }

    /// <summary>
    /// Snapshot of one style's run properties, used as the fallback for each run in RenderRun;
    /// FontSizePt is converted from half-points.
    /// </summary>
    private sealed class StyleRunInfo
    {
        public bool Bold;
        public bool Italic;
        public bool Strike;
        public UnderlineValues? Underline;
        public VerticalPositionValues? Vertical;
        public string? FontFamily;
        public double? FontSizePt;
        public string? Color;

        public static StyleRunInfo? From(StyleRunProperties? s)
        {
            if (s is null)
                return null;
            var info = new StyleRunInfo
            {
                Bold = IsOn(s.Bold),
                Italic = IsOn(s.Italic),
                Strike = IsOn(s.Strike),
                Underline = s.Underline?.Val?.Value,
                Vertical = s.VerticalTextAlignment?.Val?.Value,
                FontFamily = s.RunFonts?.Ascii?.Value ?? s.RunFonts?.HighAnsi?.Value,
                Color = s.Color?.Val?.Value,
            };
            if (double.TryParse(s.FontSize?.Val?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                info.FontSizePt = v / 2.0;
            return info;
        }
    }
    #endregion

    #region html -> docx

    /// <summary>
    /// Formatting inherited down the HTML tree. All fields are value types or strings, so Clone
    /// gives a copy whose changes never reach the parent or sibling elements.
    /// </summary>
    private sealed class InlineProps
    {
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

        public InlineProps Clone() => (InlineProps)MemberwiseClone();
    }

    /// <summary>
    /// Builds the package in memory and returns its bytes. The styles and numbering parts are
    /// created before the content, because lists reference numbering ids 1 and 2 and headings
    /// reference HeadingN styles.
    /// </summary>
    public static byte[] HtmlToDocx(string html)
    {
        using var ms = new MemoryStream();
        // The inner using block disposes the package, which writes it into ms before ToArray runs.
        // Reading ms inside the block would return an incomplete package.
        using (var wordDoc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var mainPart = wordDoc.AddMainDocumentPart();
            mainPart.Document = new(new Body());

            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            // Document defaults come first, then the Normal style, then the elements
            // BuildHeadingStyles returns.
            var styles = new List<OpenXmlElement> { BuildDocDefaults(), BuildNormalStyle() };
            styles.AddRange(BuildHeadingStyles());
            stylesPart.Styles = new Styles(styles.ToArray<OpenXmlElement>());

            var numberingPart = mainPart.AddNewPart<NumberingDefinitionsPart>();
            numberingPart.Numbering = BuildDefaultNumbering();

            var body = mainPart.Document.Body!;

            var parser = new HtmlParser();
            // A null input is parsed as an empty document.
            var htmlDoc = parser.ParseDocument(html ?? string.Empty);
            var bodyEl = htmlDoc.Body;

            var blocks = new List<OpenXmlElement>();
            if (bodyEl is not null)
            {
                AppendBlocks(bodyEl, mainPart, blocks, 0, null);
            }

            // The body always gets at least one paragraph, even for empty HTML.
            if (blocks.Count == 0)
            {
                blocks.Add(new Paragraph());
            }

            foreach (var block in blocks)
                body.Append(block);

            // Section properties go after all content blocks. Values are in twips: the page is
            // 11906 × 16838, about 595.3 × 841.9 pt, with margins of left 1701 (85.05 pt), right
            // 850 (42.5 pt), top and bottom 1134 (56.7 pt), and header and footer 708 (35.4 pt).
            body.Append(new SectionProperties(
                new PageSize { Width = 11906, Height = 16838 },
                new PageMargin
                {
                    Top = 1134,
                    Right = 850,
                    Bottom = 1134,
                    Left = 1701,
                    Header = 708,
                    Footer = 708,
                    Gutter = 0,
                }));

            wordDoc.Save();
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Runs without their own font or size fall back to these defaults: DefaultFont at 24
    /// half-points, which is 12 pt.
    /// </summary>
    private static DocDefaults BuildDocDefaults() =>
        new DocDefaults(
            new RunPropertiesDefault(
                new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = DefaultFont, HighAnsi = DefaultFont, ComplexScript = DefaultFont },
                    new FontSize { Val = (DefaultFontSizePt * 2).ToString() })),
            new ParagraphPropertiesDefault());

    /// <summary>
    /// Default paragraph style with no properties of its own, so plain paragraphs take the document
    /// defaults.
    /// </summary>
    private static Style BuildNormalStyle() =>
        new Style(
            new StyleName { Val = "Normal" },
            new PrimaryStyle())
        {
            Type = StyleValues.Paragraph,
            StyleId = "Normal",
            Default = true,
        };
    #endregion

    /// <summary>
    /// Defines two abstract lists of nine levels (0–8), which matches the level clamp to 8 in
    /// AppendList and ConvertParagraphElement.
    /// </summary>
    private static Numbering BuildDefaultNumbering()
    {
        var numbering = new Numbering();

        var bulletAbstract = new AbstractNum { AbstractNumberId = 1 };
        for (var i = 0; i < 9; i++)
        {
            // Level i is indented by (i+1)·720 twips: level 0 gets 720 (36 pt) and level 2 gets
            // 2160 (108 pt). The 360-twip (18 pt) hanging indent places the marker to the left of
            // the text.
            var indent = ((i + 1) * 720).ToString();
            bulletAbstract.Append(new Level(
                    new StartNumberingValue { Val = 1 },
                    new NumberingFormat { Val = NumberFormatValues.Bullet },
                    new LevelText { Val = "•" },
                    new LevelJustification { Val = LevelJustificationValues.Left },
                    new PreviousParagraphProperties(
                        new Indentation { Left = indent, Hanging = "360" }))
                { LevelIndex = i });
        }

        var orderedAbstract = new AbstractNum { AbstractNumberId = 2 };
        for (var i = 0; i < 9; i++)
        {
            var indent = ((i + 1) * 720).ToString();
            orderedAbstract.Append(new Level(
                    new StartNumberingValue { Val = 1 },
                    new NumberingFormat { Val = NumberFormatValues.Decimal },
                    new LevelText { Val = $"%{i + 1}." },
                    new LevelJustification { Val = LevelJustificationValues.Left },
                    new PreviousParagraphProperties(
                        new Indentation { Left = indent, Hanging = "360" }))
                { LevelIndex = i });
        }

        numbering.Append(bulletAbstract, orderedAbstract);
        // Instance 1 uses the bullet definition and instance 2 the decimal one. DocxReadContext
        // reads Bullet as unordered and Decimal as ordered, so the list kinds survive a round
        // trip.
        numbering.Append(
            new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 },
            new NumberingInstance(new AbstractNumId { Val = 2 }) { NumberID = 2 });

        return numbering;
    }
    #region html DOM -> OpenXml

    /// <summary>
    /// Block children go straight to output. Consecutive loose text and inline elements are
    /// gathered into one paragraph, held in inline until the next block element ends it.
    /// </summary>
    private static void AppendBlocks(INode parent, MainDocumentPart mainPart, List<OpenXmlElement> output, int listDepth, bool? ordered)
    {
        Paragraph? inline = null; // текст и inline-элементы подряд вне абзаца — один абзац
        foreach (var childNode in parent.ChildNodes)
        {
            if (childNode is IText text)
            {
                var t = text.Text;
                // Whitespace-only text is dropped until a paragraph is open, which skips
                // indentation between block tags. Once a paragraph is open, such text collapses to
                // a single space.
                if (string.IsNullOrWhiteSpace(t) && inline is null) continue;
                if (inline is null) output.Add(inline = new Paragraph());
                // No-break spaces become ordinary spaces, and loose text gets default, unformatted
                // properties.
                inline.Append(BuildRun(string.IsNullOrWhiteSpace(t) ? " " : t.Replace("\u00A0", " "), new InlineProps()));
                continue;
            }

            if (childNode is not IElement el)
                continue;

            var tag = el.LocalName.ToLowerInvariant();
            switch (tag)
            {
                case "p":
                    output.Add(ConvertParagraphElement(el, mainPart, listDepth, ordered));
                    break;
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    // The heading level is the tag's second character: "h3" gives 3.
                    output.Add(ConvertHeading(el, mainPart, int.Parse(tag[1].ToString())));
                    break;
                case "ul" or "ol":
                    // A list found here starts at listDepth, which is 0 from HtmlToDocx, so it
                    // uses numbering level 0.
                    AppendList(el, mainPart, output, listDepth, tag.Equals("ol", StringComparison.OrdinalIgnoreCase));
                    break;
                case "table":
                    output.Add(ConvertTable(el, mainPart));
                    break;
                // This guarded case must stay before the plain hr case: an hr marked as a page
                // break becomes a paragraph holding only a page-break run.
                case "hr" when IsPageBreakElement(el):
                    output.Add(ConvertParagraphElement(el, mainPart, listDepth, ordered));
                    break;
                case "hr":
                    // A plain hr becomes an empty paragraph with a grey bottom border of size 6
                    // (eighths of a point, so 0.75 pt) and 120 twips (6 pt) of space above and
                    // below. DocxToHtml reads no paragraph borders, so this comes back as an empty
                    // p.
                    output.Add(new Paragraph(new ParagraphProperties(
                        new ParagraphBorders(new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "999999" }),
                        new SpacingBetweenLines { Before = "120", After = "120" })));
                    break;
                case "div" or "article" or "section" or "blockquote" or "body" or "html":
                    // Container elements are unwrapped with the same depth; their own style
                    // attributes are not applied.
                    AppendBlocks(el, mainPart, output, listDepth, ordered);
                    break;
                default:
                    // Inline tags, including br, join the open inline paragraph. One that holds
                    // only whitespace starts a paragraph only if one is already open. img is not
                    // in this list.
                    if (tag is "a" or "span" or "font" or "b" or "strong" or "i" or "em" or "u" or "s" or "del" or "strike" or "sub" or "sup" or "br"
                        && (inline is not null || !string.IsNullOrWhiteSpace(el.TextContent)))
                    {
                        if (inline is null) output.Add(inline = new Paragraph());
                        AppendInlines(inline, new[] { el }, mainPart, new InlineProps());
                        // continue skips the reset below, so text that follows stays in the same
                        // paragraph.
                        continue;
                    }
                    // Any other element with children or text becomes its own paragraph, for
                    // example an li outside a list. Empty ones, such as a block-level img, are
                    // dropped.
                    if (el.Children.Length > 0 || !string.IsNullOrWhiteSpace(el.TextContent))
                    {
                        output.Add(ConvertParagraphElement(el, mainPart, listDepth, ordered));
                    }
                    break;
            }
            // Any block element ends the current inline paragraph, so text after it starts a new
            // one.
            inline = null;
        }
    }

    private static void AppendList(IElement listEl, MainDocumentPart mainPart, List<OpenXmlElement> output, int depth, bool ordered)
    {
        // Matches BuildDefaultNumbering: instance 2 is decimal and instance 1 is bullets.
        var numberingId = ordered ? 2 : 1;
        foreach (var li in listEl.Children.Where(c => c.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase) || c.LocalName is "ul" or "ol"))
        {
            // DocxToHtml places a nested list directly inside its parent list after an li, so it
            // is handled here as one level deeper.
            if (li.LocalName is "ul" or "ol") // вложенный список прямо в списке, как его выдаёт DocxToHtml
            {
                AppendList(li, mainPart, output, depth + 1, li.LocalName == "ol");
                continue;
            }
            var paragraph = new Paragraph(new ParagraphProperties(
                new NumberingProperties(
                    new NumberingLevelReference { Val = Math.Min(depth, 8) },
                    new NumberingId { Val = numberingId })));
            // The li's alignment and spacing are appended to the same properties, after
            // NumberingProperties.
            ApplyParagraphStyles(paragraph.ParagraphProperties!, li);

            // Nested lists are left out of the item's own text. Other block children such as p or
            // div are flattened by AppendInlines into runs of this one paragraph.
            AppendInlines(paragraph, li.ChildNodes.Where(n => n is not IElement cel || (!cel.LocalName.Equals("ul", StringComparison.OrdinalIgnoreCase) && !cel.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase))), mainPart, new InlineProps());
            output.Add(paragraph);

            // Lists inside an li follow the item as separate paragraphs one level deeper.
            foreach (var nested in li.Children.Where(c =>
                         c.LocalName.Equals("ul", StringComparison.OrdinalIgnoreCase)
                         || c.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase)))
            {
                AppendList(nested, mainPart, output, depth + 1, nested.LocalName.Equals("ol", StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    /// <summary>
    /// When ordered is set, the paragraph gets numbering at level listDepth−1, clamped to 0–8, so
    /// listDepth 0 and 1 both give level 0.
    /// </summary>
    private static Paragraph ConvertParagraphElement(IElement el, MainDocumentPart mainPart, int listDepth, bool? ordered)
    {
        var paragraph = new Paragraph();
        var pPr = new ParagraphProperties();

        if (ordered is not null)
        {
            pPr.Append(new NumberingProperties(
                new NumberingLevelReference { Val = Math.Min(Math.Max(listDepth - 1, 0), 8) },
                new NumberingId { Val = ordered.Value ? 2 : 1 }));
        }
        ApplyParagraphStyles(pPr, el);

        // Returns a paragraph that holds only the page-break run.
        if (IsPageBreakElement(el))
        {
            paragraph.Append(new Run(new Break { Type = BreakValues.Page }));
            return paragraph;
        }

        AppendInlines(paragraph, el.ChildNodes, mainPart, new InlineProps());
        // Properties are added only if something was set, and PrependChild puts them before the
        // runs appended above.
        if (pPr.HasChildren)
        {
            paragraph.PrependChild(pPr);
        }
        return paragraph;
    }

    /// <summary>
    /// True for an hr whose class contains "page-break" in any case, or for any element whose
    /// data-pagebreak is "true" or "1", which is the marker RenderParagraph writes.
    /// </summary>
    private static bool IsPageBreakElement(IElement el)
    {
        if (el.LocalName.Equals("hr", StringComparison.OrdinalIgnoreCase))
        {
            var cls = el.GetAttribute("class") ?? "";
            if (cls.Contains("page-break", StringComparison.OrdinalIgnoreCase)) return true;
        }
        var pageBreakAttr = el.GetAttribute("data-pagebreak");
        return pageBreakAttr == "true" || pageBreakAttr == "1";
    }

    /// <summary>
    /// Uses style id HeadingN, which DetectHeadingLevel's id pattern reads back; the heading
    /// element's style and align attributes are not read.
    /// </summary>
    private static Paragraph ConvertHeading(IElement el, MainDocumentPart mainPart, int level)
    {
        var paragraph = new Paragraph(new ParagraphProperties(
            new ParagraphStyleId { Val = $"Heading{level}" }));
        AppendInlines(paragraph, el.ChildNodes, mainPart, new InlineProps());
        return paragraph;
    }

    private static void ApplyParagraphStyles(ParagraphProperties pPr, IElement el)
    {
        var styleAttr = ParseStyleAttribute(el.GetAttribute("style"));
        // An HTML align attribute overrides text-align given in the style attribute.
        if (el.HasAttribute("align"))
            styleAttr["text-align"] = el.GetAttribute("align");

        if (styleAttr.TryGetValue("text-align", out var ta))
        {
            // Unknown values such as "start" produce no Justification.
            var just = ta.ToLowerInvariant() switch
            {
                "center" => JustificationValues.Center,
                "right" => JustificationValues.Right,
                "justify" => JustificationValues.Both,
                "left" => JustificationValues.Left,
                _ => (JustificationValues?)null,
            };
            if (just is not null)
                pPr.Append(new Justification { Val = just.Value });
        }

        var indentL = GetPt(styleAttr, "margin-left");
        var indentR = GetPt(styleAttr, "margin-right");
        var textIndent = GetPt(styleAttr, "text-indent");
        if (indentL.HasValue || indentR.HasValue || textIndent.HasValue)
        {
            var indent = new Indentation();
            // Points are converted to twips and truncated: 12.5 pt gives 250, and 7.57 pt gives
            // 151 (from 151.4).
            if (indentL.HasValue) indent.Left = ((int)(indentL.Value * 20)).ToString();
            if (indentR.HasValue) indent.Right = ((int)(indentR.Value * 20)).ToString();
            if (textIndent.HasValue)
            {
                // A negative text-indent becomes a hanging indent, so -18pt gives Hanging "360".
                // This mirrors ParagraphTagAttributes.
                if (textIndent.Value < 0)
                    indent.Hanging = ((int)(-textIndent.Value * 20)).ToString();
                else
                    indent.FirstLine = ((int)(textIndent.Value * 20)).ToString();
            }
            pPr.Append(indent);
        }

        var topPt = GetPt(styleAttr, "margin-top");
        var bottomPt = GetPt(styleAttr, "margin-bottom");
        var lineHeight = GetNumber(styleAttr, "line-height");
        if (topPt.HasValue || bottomPt.HasValue || lineHeight.HasValue)
        {
            var spacing = new SpacingBetweenLines();
            if (topPt.HasValue) spacing.Before = ((int)(topPt.Value * 20)).ToString();
            if (bottomPt.HasValue) spacing.After = ((int)(bottomPt.Value * 20)).ToString();
            if (lineHeight.HasValue)
            {
                spacing.Line = ((int)(lineHeight.Value * 240)).ToString();
                spacing.LineRule = LineSpacingRuleValues.Auto;
            }
            pPr.Append(spacing);
        }
    }

    /// <summary>
    /// Recursive walk in which each text node becomes one run carrying the current properties.
    /// Formatting tags clone the properties for their descendants only, so the effects nest without
    /// leaking to siblings.
    /// </summary>
    private static void AppendInlines(OpenXmlElement container, IEnumerable<INode> nodes, MainDocumentPart mainPart, InlineProps props)
    {
        foreach (var node in nodes)
        {
            if (node is IText t)
            {
                var s = t.Text;
                // Only empty text is skipped; whitespace is kept here, unlike in AppendBlocks.
                if (string.IsNullOrEmpty(s)) continue;
                container.Append(BuildRun(s.Replace("\u00A0", " "), props));
                continue;
            }
            if (node is not IElement el)
                continue;

            switch (el.LocalName.ToLowerInvariant())
            {
                // Style attributes on these formatting tags are not read; only the default branch
                // applies CSS.
                case "strong" or "b":
                {
                    var p = props.Clone();
                    p.Bold = true;
                    AppendInlines(container, el.ChildNodes, mainPart, p);
                    break;
                }
                case "em" or "i":
                {
                    var p = props.Clone();
                    p.Italic = true;
                    AppendInlines(container, el.ChildNodes, mainPart, p);
                    break;
                }
                case "u":
                {
                    var p = props.Clone();
                    p.Underline = true;
                    AppendInlines(container, el.ChildNodes, mainPart, p);
                    break;
                }
                case "s" or "del" or "strike":
                {
                    var p = props.Clone();
                    p.Strike = true;
                    AppendInlines(container, el.ChildNodes, mainPart, p);
                    break;
                }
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
                case "br":
                {
                    // A data-pagebreak marker produces a page-break run, pairing with RenderRun's
                    // output.
                    if (el.GetAttribute("data-pagebreak") is "true" or "1")
                        container.Append(new Run(new Break { Type = BreakValues.Page }));
                    else
                        container.Append(new Run(new Break()));
                    break;
                }
                case "a":
                    AppendHyperlink(container, el, mainPart, props);
                    break;
                case "img":
                    // Same placeholder as RenderRun emits for drawings; reading it back gives
                    // plain text, not an image.
                    container.Append(BuildRun("[изображение]", props));
                    break;
                // span, font, unknown tags and block tags inside inline context apply their CSS
                // and then recurse into their children.
                default:
                {
                    var child = props.Clone();
                    ApplyInlineCss(child, ParseStyleAttribute(el.GetAttribute("style")));
                    AppendInlines(container, el.ChildNodes, mainPart, child);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The link's whole text content becomes a single run, so formatting nested inside the link is
    /// not kept separately. A link with empty text adds nothing.
    /// </summary>
    private static void AppendHyperlink(OpenXmlElement container, IElement el, MainDocumentPart mainPart, InlineProps props)
    {
        var href = el.GetAttribute("href") ?? "";
        var text = el.TextContent;
        if (string.IsNullOrEmpty(text)) return;

        var hlProps = props.Clone();
        hlProps.Underline = true;
        // Links are blue only when no colour is inherited.
        hlProps.Color ??= "0000FF";
        var run = BuildRun(text, hlProps);

        // Only absolute http or https URIs get a hyperlink relationship; any other href gives a
        // plain run that only looks like a link.
        if (Uri.TryCreate(href, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            // The external relationship lives on the main part, and its id is what
            // DocxReadContext.GetHyperlinkTarget resolves when reading back.
            var rel = mainPart.AddHyperlinkRelationship(uri, true);
            container.Append(new Hyperlink(run) { Id = rel.Id });
        }
        else
        {
            container.Append(run);
        }
    }

    private static Run BuildRun(string text, InlineProps props)
    {
        var rPr = new RunProperties();
        if (!string.IsNullOrEmpty(props.FontFamily))
            rPr.Append(new RunFonts { Ascii = props.FontFamily, HighAnsi = props.FontFamily, ComplexScript = props.FontFamily });
        if (props.Bold) rPr.Append(new Bold());
        if (props.Italic) rPr.Append(new Italic());
        if (props.Strike) rPr.Append(new Strike());
        if (props.Underline) rPr.Append(new Underline { Val = UnderlineValues.Single });
        if (props.Sub) rPr.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript });
        if (props.Sup) rPr.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
        if (!string.IsNullOrEmpty(props.Color))
            rPr.Append(new Color { Val = props.Color });
        if (!string.IsNullOrEmpty(props.Highlight) && props.Highlight != "transparent")
            rPr.Append(new Highlight { Val = CssToHighlight(props.Highlight) });
        if (props.FontSizePt.HasValue)
            rPr.Append(new FontSize { Val = ((int)Math.Round(props.FontSizePt.Value * 2.0)).ToString() });
        var run = new Run();
        // RunProperties are omitted when no property was set.
        if (rPr.HasChildren)
            run.Append(rPr);
        // Preserve keeps leading and trailing spaces, including the single-space runs AppendBlocks
        // creates.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }

    /// <summary>
    /// Case-insensitive; accepts the six names or hex values, plus #008000 for green, so every
    /// colour HighlightToCss returns maps back. Any other value gives None.
    /// </summary>
    private static HighlightColorValues CssToHighlight(string css) => css.ToLowerInvariant() switch
    {
        "yellow" or "#ffff00" => HighlightColorValues.Yellow,
        "#00ff00" or "#008000" or "green" => HighlightColorValues.Green,
        "#00ffff" or "cyan" => HighlightColorValues.Cyan,
        "magenta" or "#ff00ff" => HighlightColorValues.Magenta,
        "#0000ff" or "blue" => HighlightColorValues.Blue,
        "#ff0000" or "red" => HighlightColorValues.Red,
        _ => HighlightColorValues.None,
    };

    /// <summary>
    /// Properties can only be switched on here, so "font-weight: normal" does not clear inherited
    /// bold. Values are compared as written; only keys are lower-cased by ParseStyleAttribute.
    /// </summary>
    private static void ApplyInlineCss(InlineProps props, Dictionary<string, string> styles)
    {
        if (styles.TryGetValue("font-weight", out var fw))
        {
            // "bold" or a number of 600 or more counts as bold: "700" is bold, while "500" and
            // "bolder" are not.
            if (fw == "bold" || (int.TryParse(fw, out var fwn) && fwn >= 600))
                props.Bold = true;
        }
        if (styles.TryGetValue("font-style", out var fst) && fst.Contains("italic"))
            props.Italic = true;
        // text-decoration is used when present; text-decoration-line is read only otherwise.
        if (styles.TryGetValue("text-decoration", out var td) || styles.TryGetValue("text-decoration-line", out td))
        {
            if (td.Contains("underline")) props.Underline = true;
            if (td.Contains("line-through")) props.Strike = true;
        }
        if (styles.TryGetValue("vertical-align", out var va))
        {
            if (va == "sub") props.Sub = true;
            if (va == "super") props.Sup = true;
        }
        if (styles.TryGetValue("color", out var color))
            props.Color = NormalizeColor(color);
        if (styles.TryGetValue("background-color", out var bg))
            props.Highlight = bg;
        else if (styles.TryGetValue("background", out bg))
            props.Highlight = bg;
        if (styles.TryGetValue("font-family", out var ff))
            props.FontFamily = ff.Split(',')[0].Trim().Trim('\'', '"');
        if (styles.TryGetValue("font-size", out var fs))
            props.FontSizePt = ParseLengthPt(fs);
    }

    /// <summary>
    /// Parses an inline style attribute into a case-insensitive map with lower-cased keys; null or
    /// blank input gives an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseStyleAttribute(string? style)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(style))
            return result;
        foreach (var part in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = part.IndexOf(':');
            // Parts with no colon, or with a colon first, are skipped; the value keeps everything
            // after the first colon.
            if (idx <= 0) continue;
            var key = part[..idx].Trim().ToLowerInvariant();
            var value = part[(idx + 1)..].Trim();
            if (key.Length > 0 && value.Length > 0)
                result[key] = value;
        }
        return result;
    }

    private static double? GetPt(Dictionary<string, string> styles, string key)
        => styles.TryGetValue(key, out var v) ? ParseLengthPt(v) : null;

    private static double? GetNumber(Dictionary<string, string> styles, string key)
        => styles.TryGetValue(key, out var v) && double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// Converts a CSS length to points: "16px" gives 12, "1.5em" gives 18, "150%" gives 18, and
    /// "12" or "12pt" gives 12.
    /// </summary>
    private static double? ParseLengthPt(string value)
    {
        value = value.Trim().ToLowerInvariant();
        // Not anchored at the end, so "12pt !important" gives 12. Units not listed leave the unit
        // group empty and the number is taken as points, so "2cm" gives 2.
        var match = Regex.Match(value, @"^(-?[0-9.,]+)\s*(pt|px|em|rem|%)?");
        if (!match.Success) return null;
        // A comma passes the regex, but NumberStyles.Float allows no thousands separator, so "1,5"
        // gives null.
        if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
            return null;
        return match.Groups[2].Value switch
        {
            "px" => num * 0.75,
            "em" or "rem" => num * DefaultFontSizePt,
            "%" => num * DefaultFontSizePt / 100,
            _ => num,
        };
    }

    /// <summary>
    /// Returns an uppercase six-digit hex without "#", or null. "#abc" gives "AABBCC", "red" gives
    /// "FF0000", and rgb() or an unlisted name gives null.
    /// </summary>
    private static string? NormalizeColor(string value)
    {
        value = value.Trim().ToLowerInvariant();
        if (value.StartsWith("#"))
        {
            var hex = value[1..];
            // Three-digit hex is expanded by doubling each digit; any length other than 3 or 6
            // gives null.
            if (hex.Length == 3) hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
            return hex.Length == 6 ? hex.ToUpperInvariant() : null;
        }
        return value switch
        {
            "red" => "FF0000",
            "green" => "008000",
            "blue" => "0000FF",
            "black" => "000000",
            "white" => "FFFFFF",
            "gray" or "grey" => "808080",
            "yellow" => "FFFF00",
            _ => null,
        };
    }
    #endregion
}
