/*
 * Converts a DOCX stream into PDF bytes by walking the Open XML body and drawing it with
 * PdfSharpCore, with no external layout engine. Convert reads the page geometry and list formats,
 * then sends each top-level paragraph or table to RenderParagraph or RenderTable. Both go through
 * one Renderer, which holds the current page's XGraphics, the vertical cursor Y and the list
 * counters. Text is broken into styled segments (CollectSegs), wrapped greedily into measured
 * lines (WrapSegs) and drawn one line at a time (DrawLine). The font resolver is installed once
 * per process before any XFont is created, and it maps Word family names to TrueType files found
 * on disk.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using PdfSharpCore.Pdf;

namespace Ixdezo.Api.Selletor.Services;

public static class DocxPdfConverter
{
    private const string DefaultFamily = "Times New Roman";
    private const double DefaultSizePt = 12;
    private static bool _fontsReady;
    private static readonly object FontLock = new();

    /// <summary>
    /// Must run before the first XFont or MeasureString call, because PdfSharpCore looks fonts up
    /// through the global resolver.
    /// </summary>
    private static void EnsureFonts()
    {
        // The lock keeps two first conversions on different threads from racing on the resolver
        // assignment. After that, the flag makes every later call return at once.
        lock (FontLock)
        {
            if (_fontsReady) return;
            // ГЗ и ПУ в одном процессе: резолвер общий, после первого использования его не сменить
            if (PdfSharpCore.Fonts.GlobalFontSettings.FontResolver.GetType().Name != nameof(IxdezoFontResolver))
                PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = new IxdezoFontResolver();
            _fontsReady = true;
        }
    }

    /// <summary>
    /// The stream is opened read-only. The result is the complete saved PDF, and even a DOCX with
    /// no body yields a one-page PDF, because a page is added before the body check.
    /// </summary>
    public static byte[] Convert(Stream docxStream)
    {
        EnsureFonts();
        using var wordDoc = WordprocessingDocument.Open(docxStream, false);
        var mainPart = wordDoc.MainDocumentPart;
        var body = mainPart?.Document?.Body;

        var r = new Renderer { Doc = new PdfDocument() };
        r.Doc.Info.Creator = "АИС «Орбита» — Орбита Офис";

        // Поля и размер страницы — из последней секции документа (A4 по умолчанию)
        double mTop = 56.7, mBottom = 56.7;
        // Defaults are A4 in points: 595.3 × 841.9 pt is 11906 × 16838 twips divided by 20. Top
        // and bottom margins of 56.7 pt are 1134 twips; left and right margins are 1701 and 850
        // twips.
        double mLeft = 85.05, mRight = 42.5;
        double pageW = 595.3, pageH = 841.9;
        // A body-level sectPr (the last section) is preferred. Otherwise the last sectPr anywhere
        // is used, for example one stored inside a paragraph's properties.
        var sect = body?.Elements<SectionProperties>().LastOrDefault()
                   ?? mainPart?.Document?.Descendants<SectionProperties>().LastOrDefault();
        if (sect != null)
        {
            var pg = sect.GetFirstChild<PageSize>();
            if (pg != null)
            {
                var wTwips = pg.Width?.Value ?? 0;
                var hTwips = pg.Height?.Value ?? 0;
                // A zero or missing width or height keeps the A4 default. Margins below, by
                // contrast, accept any value that is present.
                if (wTwips > 0) pageW = TwipsToPt(wTwips);
                if (hTwips > 0) pageH = TwipsToPt(hTwips);
            }
            var pm = sect.GetFirstChild<PageMargin>();
            if (pm != null)
            {
                if (pm.Left?.Value != null) mLeft = TwipsToPt(pm.Left.Value);
                if (pm.Right?.Value != null) mRight = TwipsToPt(pm.Right.Value);
                if (pm.Top?.Value != null) mTop = TwipsToPt(pm.Top.Value);
                if (pm.Bottom?.Value != null) mBottom = TwipsToPt(pm.Bottom.Value);
            }
        }

        r.PageW = pageW;
        r.PageH = pageH;
        r.ContentX = mLeft;
        r.ContentY = mTop;
        // The content width is clamped to at least 50 pt, so extreme margins cannot give a zero or
        // negative wrap width.
        r.ContentW = Math.Max(50, pageW - mLeft - mRight);
        r.BottomLimit = pageH - mBottom;

        // A page must exist before rendering, because it creates the Gfx that WrapSegs uses for
        // measuring and sets Y to the top margin.
        r.NewPage();
        if (body != null)
        {
            var numbering = mainPart?.NumberingDefinitionsPart?.Numbering;
            // List formats are gathered before any paragraph is rendered, so RenderParagraph can
            // choose between a bullet and a counter for each numId/ilvl.
            if (numbering != null) CollectNumberingFormats(numbering, r);

            // Only paragraphs and tables are rendered. Any other body-level element is skipped by
            // FlattenBlocks.
            foreach (var block in FlattenBlocks(body))
            {
                if (block is Paragraph p)
                {
                    RenderParagraph(p, r, 0);
                    continue;
                }
                if (block is Table t) RenderTable(t, r);
            }
        }

        using var ms = new MemoryStream();
        r.Doc.Save(ms);
        return ms.ToArray();
    }

    // -------- Позиции и размеры --------

    private static double TwipsToPt(double twips) => twips / 20.0;

    /// <summary>
    /// Twips come as strings in these attributes. Anything missing or unparsable counts as 0 pt;
    /// for example, "567" becomes 28.35 pt.
    /// </summary>
    private static double TwipsStrToPt(string? s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v / 20.0 : 0;

    /// <summary>Обход блоков body с раскрытием sdtBlock (обёртки содержимого корпуса).</summary>
    private static IEnumerable<OpenXmlElement> FlattenBlocks(OpenXmlElement parent)
    {
        // Content controls (sdt blocks) are descended recursively, so a paragraph nested in
        // several of them still comes out in document order.
        foreach (var child in parent.ChildElements)
        {
            if (child is Paragraph or Table) { yield return child; continue; }
            if (child is SdtBlock sdt)
                foreach (var inner in FlattenBlocks(sdt)) yield return inner;
        }
    }

    /// <summary>Карта формат нумерации по ключу numId_ilvl (bullet/decimal).</summary>
    private static void CollectNumberingFormats(Numbering numbering, Renderer r)
    {
        // Abstract numbering definitions are read first, then bound to concrete numIds. Any format
        // other than bullet (roman, letters and so on) is recorded as "decimal".
        var abstractFormats = new Dictionary<int, Dictionary<int, string>>();
        foreach (var abs in numbering.Elements<AbstractNum>())
        {
            int absId = abs.AbstractNumberId?.Value ?? -1;
            var levels = new Dictionary<int, string>();
            foreach (var lvl in abs.Elements<Level>())
            {
                int ilvl = lvl.LevelIndex?.Value ?? 0;
                var nf = lvl.NumberingFormat?.Val?.Value;
                levels[ilvl] = nf == NumberFormatValues.Bullet ? "bullet" : "decimal";
            }
            // An abstractNum without an id is dropped, so no instance can reach it.
            if (absId >= 0) abstractFormats[absId] = levels;
        }
        foreach (var inst in numbering.Elements<NumberingInstance>())
        {
            int numId = inst.NumberID?.Value ?? -1;
            int absId = inst.AbstractNumId?.Val?.Value ?? -1;
            // Keys look like "5_0" for numId 5, level 0. An instance whose abstract id is unknown
            // adds nothing, and such paragraphs later default to decimal.
            if (numId >= 0 && abstractFormats.TryGetValue(absId, out var levels))
                foreach (var kv in levels) r.NumberFormats[$"{numId}_{kv.Key}"] = kv.Value;
        }
    }

    // -------- Абзацы --------

    private static void RenderParagraph(Paragraph p, Renderer r, double indentExtra)
    {
        // Layout order: detect a page-break paragraph, then read alignment, indents, spacing,
        // heading and list prefix. Segments are then wrapped and drawn line by line, advancing
        // r.Y.
        var pPr = p.ParagraphProperties;
        // пустой абзац с разрывом страницы — просто новая страница
        if (p.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page)
            && string.IsNullOrWhiteSpace(p.InnerText.Replace("\t", "").Replace("\u00A0", "")))
        {
            r.NewPage();
            return;
        }

        var jc = pPr?.Justification?.Val?.Value;
        XParagraphAlignment align = XParagraphAlignment.Left;
        if (jc.HasValue)
        {
            // Start and Left, and any unlisted value, stay left-aligned. Both and Distribute
            // become Justify, which DrawLine applies to every line except the last.
            if (jc.Value == JustificationValues.Center) align = XParagraphAlignment.Center;
            else if (jc.Value == JustificationValues.End || jc.Value == JustificationValues.Right) align = XParagraphAlignment.Right;
            else if (jc.Value == JustificationValues.Both || jc.Value == JustificationValues.Distribute) align = XParagraphAlignment.Justify;
        }

        var ind = pPr?.Indentation;
        double indent = indentExtra + TwipsStrToPt(ind?.Left?.Value);
        // A hanging indent is stored as a negative first-line offset. For example, hanging="360"
        // gives firstLine = -18 pt, so the first line starts 18 pt left of the rest.
        double firstLine = TwipsStrToPt(ind?.FirstLine?.Value) - TwipsStrToPt(ind?.Hanging?.Value);

        var sp = pPr?.SpacingBetweenLines;
        double spaceBefore = TwipsStrToPt(sp?.Before?.Value);
        double spaceAfter = TwipsStrToPt(sp?.After?.Value);
        double lineMultiplier = 1.0;
        // Only "auto" line spacing is honoured, where Line is in 240ths of a line: "360" gives a
        // multiplier of 1.5. Values under 240 are raised to 1.0, and exact or at-least rules are
        // ignored.
        if (sp != null && sp.Line?.Value != null && sp.LineRule?.Value == LineSpacingRuleValues.Auto &&
            double.TryParse(sp.Line!.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lv))
            lineMultiplier = Math.Max(1.0, lv / 240.0);

        // заголовки
        int? outline = pPr?.OutlineLevel?.Val?.Value;
        // Outline levels 0–5 become headings 1–6, which are always bold. Level 0 gives 16 pt,
        // level 4 and deeper fall back to 12 pt, and explicit run sizes still override these.
        int? headingNum = outline is >= 0 and <= 5 ? outline + 1 : null;
        bool bold = false;
        double? forcedSize = null;
        if (headingNum is int hlev)
        {
            bold = true;
            forcedSize = hlev switch { 1 => 16, 2 => 15, 3 => 13, 4 => 12.5, _ => DefaultSizePt };
        }

        // нумерованные/маркированные списки
        int numId = pPr?.NumberingProperties?.NumberingId?.Val?.Value ?? 0;
        int ilvl = pPr?.NumberingProperties?.NumberingLevelReference?.Val?.Value ?? 0;
        string? listPrefix = null;
        if (numId > 0)
        {
            // A numId/ilvl with no collected format is numbered as decimal.
            var fmt = r.NumberFormats.TryGetValue($"{numId}_{ilvl}", out var f) ? f : "decimal";
            if (fmt == "bullet") listPrefix = "•  ";
            else
            {
                // A counter restarts at 1 when the list changes or goes one level deeper, and
                // otherwise increments. For numId 3 at levels 0,0,1,0 this gives 1., 2., 1., 3.:
                // the return to level 0 continues from 2. LastNumId/LastIlvl are only updated by
                // numbered, not bulleted, paragraphs.
                if (numId != r.LastNumId || ilvl > r.LastIlvl) r.Counters[$"{numId}_{ilvl}"] = 1;
                else r.Counters[$"{numId}_{ilvl}"] = r.Counters.GetValueOrDefault($"{numId}_{ilvl}") + 1;
                r.LastNumId = numId; r.LastIlvl = ilvl;
                listPrefix = $"{r.Counters[$"{numId}_{ilvl}"]}.  ";
            }
            // Without explicit indentation, each level indents 18 pt and the first line hangs back
            // 18 pt. At level 0 the prefix therefore sits on the margin and wrapped text aligns 18
            // pt in.
            if (ind == null) { indent += 18 * (ilvl + 1); firstLine = -18; }
        }

        var segs = CollectSegs(p, bold, forcedSize);
        // A paragraph with no visible segments still takes one default line of height: 12 × 1.15 =
        // 13.8 pt at single spacing, plus its before and after spacing.
        if (segs.Count == 0 && listPrefix == null)
        {
            double emptyH = DefaultSizePt * 1.15 * lineMultiplier;
            r.EnsureSpace(emptyH); r.Y += emptyH + spaceBefore + spaceAfter;
            return;
        }
        // Space before is added together with room for one default-size line, so a heading's
        // spacing is not left alone at the bottom of a page.
        r.EnsureSpace(spaceBefore + DefaultSizePt);
        r.Y += spaceBefore;

        // The wrap width excludes the left indent, and WrapSegs subtracts the first-line offset
        // only from the first line.
        var lines = WrapSegs(segs, listPrefix, r.ContentW - indent, firstLine, align, r);
        for (int li = 0; li < lines.Count; li++)
        {
            var ln = lines[li];
            // The line height follows the tallest segment on that line, times the spacing
            // multiplier, with a 4 pt floor for empty lines. EnsureSpace may start a new page
            // before each line, so a paragraph can split across pages.
            double lh = Math.Max(ln.Ascent + ln.Descent, 4) * lineMultiplier;
            r.EnsureSpace(lh);
            DrawLine(ln, r, indent, lh, align, firstLine, li == 0, li == lines.Count - 1);
            r.Y += lh;
            // After the first line, the first-line offset no longer applies.
            firstLine = 0;
        }
        r.Y += spaceAfter;
    }

    /// <summary>Сегменты всех run-ов контейнера (абзац / ячейка) с учётом свойств шрифта.</summary>
    private static List<Seg> CollectSegs(OpenXmlElement container, bool baseBold, double? baseSize)
    {
        // Runs are taken from direct children only: plain runs, runs inside hyperlinks (forced
        // underlined) and inline content controls (recursed). Other inline elements contribute
        // nothing.
        var segs = new List<Seg>();
        foreach (var child in container.ChildElements)
        {
            if (child is Run run) { CollectRunSegs(run, baseBold, baseSize, segs); continue; }
            if (child is Hyperlink hl)
            {
                foreach (var hr in hl.Elements<Run>())
                    CollectRunSegs(hr, baseBold, baseSize, segs, underline: true);
                continue;
            }
            if (child is SdtRun sdt) { segs.AddRange(CollectSegs(sdt, baseBold, baseSize)); continue; }
        }
        return segs;
    }

    private static void CollectRunSegs(Run run, bool baseBold, double? baseSize, List<Seg> segs, bool underline = false)
    {
        var rpr = run.RunProperties;
        // Hidden text produces no segments, so it neither takes space nor shows in the PDF.
        if (IsOn(rpr?.Vanish)) return; // скрытый текст (маркеры отметок ЭП) в печатную форму не идёт
        bool b = baseBold || IsOn(rpr?.Bold);
        bool i = IsOn(rpr?.Italic);
        bool strike = IsOn(rpr?.Strike);
        // Any underline style other than None counts as a single underline.
        bool u = underline || (rpr?.Underline?.Val?.Value is { } uval && uval != UnderlineValues.None);
        var va = rpr?.VerticalTextAlignment?.Val?.Value;
        var fonts = rpr?.RunFonts;
        // The ASCII font slot wins over HighAnsi. Theme-font references are not resolved, so
        // without either slot the default family is used.
        string family = fonts?.Ascii?.Value ?? fonts?.HighAnsi?.Value ?? DefaultFamily;
        double size = baseSize ?? DefaultSizePt;
        // sz is in half-points: "28" gives 14 pt. It overrides a heading's forced size.
        if (rpr?.FontSize?.Val?.Value is { } fs && double.TryParse(fs, NumberStyles.Float, CultureInfo.InvariantCulture, out var fsv))
            size = fsv / 2.0;

        var color = XColors.Black;
        // "auto" and unparsable values stay black. Otherwise the RGB hex string is split into
        // bytes; for example, "1F4E79" gives R=31, G=78, B=121.
        if (rpr?.Color?.Val?.Value is { } cv && !string.IsNullOrEmpty(cv)
            && !cv.Equals("auto", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(cv, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var cn))
            color = XColor.FromArgb(255, (int)((cn >> 16) & 0xFF), (int)((cn >> 8) & 0xFF), (int)(cn & 0xFF));

        foreach (var node in run.ChildElements)
        {
            if (node is Text t)
            {
                // Empty text nodes are skipped so they cannot create zero-width words during
                // wrapping.
                if (t.Text.Length == 0) continue;
                segs.Add(new Seg
                {
                    Text = t.Text, Family = family, Size = size,
                    Bold = b, Italic = i, Underline = u, Strike = strike,
                    Sup = va == VerticalPositionValues.Superscript,
                    Sub = va == VerticalPositionValues.Subscript,
                    Color = color
                });
                continue;
            }
            if (node is Break brk)
            {
                // Page and line breaks become marker segments ("\f" and "\n"), which WrapSegs
                // handles specially and which are never measured or drawn as text.
                if (brk.Type?.Value == BreakValues.Page)
                    segs.Add(new Seg { Text = "\f" });
                else
                    segs.Add(new Seg { Text = "\n" });
                continue;
            }
            if (node is TabChar)
            {
                // A tab is approximated by four spaces in the run's font, so tab stops are not
                // honoured.
                segs.Add(new Seg { Text = "    ", Family = family, Size = size });
                continue;
            }
            if (node is Drawing)
            {
                // Images are not embedded. An italic placeholder string takes their place in the
                // text flow.
                segs.Add(new Seg { Text = "[изображение]", Family = family, Size = size, Italic = true });
                continue;
            }
        }
    }

    /// <summary>
    /// An on/off element with no val attribute means on, so a bare bold element is bold. An
    /// explicit false turns it off.
    /// </summary>
    private static bool IsOn(OnOffType? v) => v != null && (v.Val == null || v.Val.Value);

    /// <summary>
    /// A Seg is one styled text piece. Its Width is filled in by WrapSegs and later used by
    /// DrawLine for advancing and for underline/strike length.
    /// </summary>
    private sealed class Seg
    {
        public string Text = "";
        public string Family = DefaultFamily;
        public double Size = DefaultSizePt;
        public bool Bold, Italic, Underline, Strike, Sup, Sub;
        public XColor Color = XColors.Black;
        public XFont? Font;
        public double Width;

        /// <summary>
        /// The font is built once and cached, so measuring and drawing use the same XFont.
        /// Superscript and subscript are set at 70% of the nominal size; for example, 12 pt becomes
        /// 8.4 pt.
        /// </summary>
        public XFont GetFont()
        {
            if (Font != null) return Font;
            var style = (Bold ? XFontStyle.Bold : XFontStyle.Regular) |
                        (Italic ? XFontStyle.Italic : XFontStyle.Regular);
            double size = Size * (Sup || Sub ? 0.7 : 1.0);
            Font = new XFont(Family, size, style);
            return Font;
        }
    }

    /// <summary>
    /// SpaceBefore runs parallel to Segs and marks where an inter-word space belongs. Width already
    /// includes those spaces, and EndsWithBreak turns off justification for the line.
    /// </summary>
    private sealed class Line
    {
        public List<Seg> Segs = new();
        public List<bool> SpaceBefore = new(); // есть ли пробел перед сегментом
        public double Ascent, Descent, Width;
        public bool EndsWithBreak;
    }

    /// <summary>Жадный перенос последовательности сегментов по ширине.</summary>
    private static List<Line> WrapSegs(List<Seg> segs, string? listPrefix, double width, double firstIndent,
        XParagraphAlignment align, Renderer r)
    {
        var lines = new List<Line>();
        var current = new Line();
        // Only the first line loses the first-line offset. A negative offset (hanging) makes the
        // first line wider than the rest.
        double available = width - firstIndent;

        void AddSeg(Seg seg, bool spaceBefore)
        {
            var font = seg.GetFont();
            seg.Width = r.Gfx.MeasureString(seg.Text, font).Width;
            current.Segs.Add(seg);
            current.SpaceBefore.Add(spaceBefore);
            // Ascent and descent are estimated as 78% and 22% of the font height. The line keeps
            // the largest of each across its segments.
            current.Ascent = Math.Max(current.Ascent, font.GetHeight() * 0.78);
            current.Descent = Math.Max(current.Descent, font.GetHeight() * 0.22);
            current.Width += seg.Width + (spaceBefore ? r.Gfx.MeasureString(" ", font).Width : 0);
        }

        void FinishLine(bool endsWithBreak = false)
        {
            current.EndsWithBreak = endsWithBreak;
            lines.Add(current);
            current = new Line();
            // Every line after the first gets the full width.
            available = width;
        }

        // The list prefix is the first segment of the first line, in the default family at 12 pt,
        // whatever the run sizes are.
        if (!string.IsNullOrEmpty(listPrefix))
            AddSeg(new Seg { Text = listPrefix!, Size = DefaultSizePt }, false);

        foreach (var incoming in segs)
        {
            // A line break ends the line and marks it, so a justified paragraph does not stretch
            // the line before the break.
            if (incoming.Text == "\n") { FinishLine(true); continue; }
            if (incoming.Text == "\f")
            {
                // A page break closes the current line and adds a line that holds only "\f", which
                // DrawLine turns into r.NewPage().
                FinishLine();
                lines.Add(new Line { EndsWithBreak = false });
                lines[^1].Segs.Add(new Seg { Text = "\f" });
                continue;
            }

            // Each run is split on single spaces. Text from adjacent runs joins with no space,
            // because the first part of each run has wantSpace false.
            var parts = incoming.Text.Split(' ');
            for (int pi = 0; pi < parts.Length; pi++)
            {
                bool wantSpace = pi > 0;
                var word = parts[pi];
                // Empty parts come from repeated spaces. They add a space of width only in
                // mid-line, so spaces at a line start are dropped.
                if (word.Length == 0)
                {
                    if (current.Segs.Count > 0)
                        AddSeg(new Seg { Text = "", Family = incoming.Family, Size = incoming.Size }, true);
                    continue;
                }
                var seg = new Seg { Text = word, Family = incoming.Family, Size = incoming.Size,
                    Bold = incoming.Bold, Italic = incoming.Italic, Underline = incoming.Underline,
                    Strike = incoming.Strike, Sup = incoming.Sup, Sub = incoming.Sub, Color = incoming.Color };
                double wordW = r.Gfx.MeasureString(word, seg.GetFont()).Width;
                double spaceW = r.Gfx.MeasureString(" ", seg.GetFont()).Width;
                // A single word wider than the whole line is cut to the longest prefix that fits,
                // but never shorter than one character. The remainder is put back into parts and
                // pi is decremented, so the next pass handles the tail as a new word and may cut
                // it again.
                if (wordW > width && word.Length > 1)
                {   // слово шире строки (хэш документа) переносится по знакам, остаток — следующим словом
                    int n = word.Length - 1;
                    while (n > 1 && r.Gfx.MeasureString(word[..n], seg.GetFont()).Width > width) n--;
                    parts[pi--] = word[n..];
                    seg.Text = word = word[..n];
                    wordW = r.Gfx.MeasureString(word, seg.GetFont()).Width;
                }

                // A word moves to a new line only if the line already has content. A first word
                // that is still too wide (a one-character word) stays on the line rather than
                // looping.
                if (current.Segs.Count > 0 && current.Width + (wantSpace ? spaceW : 0) + wordW > available)
                {
                    FinishLine();
                    // The space that triggered the wrap is not carried over to the start of the
                    // new line.
                    wantSpace = false;
                }
                AddSeg(seg, wantSpace);
            }
        }
        // At least one line is always returned. A paragraph that ended on a break does not add a
        // trailing empty line.
        if (current.Segs.Count > 0 || lines.Count == 0) FinishLine();
        return lines;
    }

    private static void DrawLine(Line line, Renderer r, double leftPt, double lineH, XParagraphAlignment align,
        double firstIndent, bool isFirst, bool isLast = false)
    {
        // Empty lines draw nothing; the caller still advances Y by their height.
        if (line.Segs.Count == 0) return;
        if (line.Segs.Count == 1 && line.Segs[0].Text == "\f")
        {
            r.NewPage();
            return;
        }

        // The baseline sits one ascent below the line's top edge, which is r.Y.
        double baseY = r.Y + line.Ascent;
        double x0 = r.ContentX + leftPt + (isFirst ? firstIndent : 0);
        double content = line.Width;
        double x = x0;

        double justifyExtra = 0;
        // Center and Right place the line inside the full content width and ignore both indents.
        // Left and Justify start at the left indent plus the first-line offset on the first line.
        if (align == XParagraphAlignment.Center) x = r.ContentX + (r.ContentW - content) / 2;
        else if (align == XParagraphAlignment.Right) x = r.ContentX + r.ContentW - content;
        else if (align == XParagraphAlignment.Justify && !line.EndsWithBreak && !isLast)
        {
            int gaps = line.SpaceBefore.Count(s => s);
            // The free width is spread evenly over the marked gaps. For example, a content width
            // of 470 pt, a line of 430 pt and 4 gaps give 10 pt extra per gap.
            if (gaps > 0) justifyExtra = (r.ContentW - leftPt - content - (isFirst ? firstIndent : 0)) / gaps;
        }

        for (int i = 0; i < line.Segs.Count; i++)
        {
            var seg = line.Segs[i];
            // A space is drawn only before segments that WrapSegs marked, measured in that
            // segment's font, plus any justification extra.
            if (i > 0 && line.SpaceBefore[i])
                x += r.Gfx.MeasureString(" ", seg.GetFont()).Width + justifyExtra;
            var font = seg.GetFont();
            // Superscript rises by 28% of the reduced font height and subscript drops by 18%.
            double y = baseY + (seg.Sup ? -font.GetHeight() * 0.28 : seg.Sub ? font.GetHeight() * 0.18 : 0);
            var brush = new XSolidBrush(seg.Color);
            r.Gfx.DrawString(seg.Text, font, brush, new XPoint(x, y));
            double w = seg.Width;
            if (seg.Underline)
            {
                double uy = y + font.GetHeight() * 0.08;
                // The rule thickness grows with the size but is at least 0.6 pt; a 12 pt segment
                // gets 0.75 pt.
                r.Gfx.DrawLine(new XPen(seg.Color, Math.Max(0.6, seg.Size / 16.0)), x, uy, x + w, uy);
            }
            if (seg.Strike)
            {
                double sy = y - font.GetHeight() * 0.26;
                r.Gfx.DrawLine(new XPen(seg.Color, Math.Max(0.6, seg.Size / 16.0)), x, sy, x + w, sy);
            }
            x += w;
        }
    }

    /// <summary>
    /// Column widths come from the table grid and are scaled to the content width. Rows are laid
    /// out fully before drawing so each row's height is known, and every cell gets a rectangle of
    /// the row height.
    /// </summary>
    private static void RenderTable(Table table, Renderer r)
    {
        // ширины колонок из tblGrid (twips → pt)
        var widths = new List<double>();
        var grid = table.GetFirstChild<TableGrid>();
        if (grid != null)
            foreach (var gc in grid.Elements<GridColumn>())
                widths.Add(TwipsStrToPt(gc.Width?.Value));
        // If the grid is missing or has a zero total, the first row's cell count is used to split
        // the content width evenly.
        if (widths.Count == 0 || widths.Sum() <= 0)
        {
            int cols = table.Elements<TableRow>().FirstOrDefault()?.Elements<TableCell>().Count() ?? 1;
            widths = Enumerable.Repeat(r.ContentW / Math.Max(1, cols), Math.Max(1, cols)).ToList();
        }
        double total = widths.Sum();
        // For example, grid columns of 2000 and 4000 twips (100 and 300 pt) on a 467.75 pt content
        // width get a scale of about 1.169, becoming about 116.9 and 350.8 pt.
        double scale = r.ContentW / total;
        for (int i = 0; i < widths.Count; i++) widths[i] *= scale;

        foreach (var row in table.Elements<TableRow>())
        {
            var cells = row.Elements<TableCell>().ToList();
            // сгенерировать строки каждой ячейки заранее, чтобы знать высоту строки
            var cellLines = new List<List<Line>>();
            int ci = 0;
            foreach (var cell in cells)
            {
                int span = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                double cw = 0;
                // A merged cell (gridSpan) sums the widths of the grid columns it covers. ci
                // tracks the grid column rather than the cell index, so later cells line up after
                // the span.
                for (int k = 0; k < span && ci + k < widths.Count; k++) cw += widths[ci + k];
                // 8 pt is removed for 4 pt padding on each side, with a 30 pt minimum wrap width.
                cw = Math.Max(30, cw - 8);
                var lines = new List<Line>();
                var paras = FlattenBlocks(cell).OfType<Paragraph>().ToList();
                // Paragraph and cell empties still add an empty line, so an empty cell keeps a
                // minimum height.
                if (paras.Count == 0) lines.Add(new Line());
                foreach (var p in paras)
                {
                    // Cell paragraphs use only run formatting: no alignment, indents, spacing,
                    // list prefixes or heading sizes, and they are always wrapped left-aligned.
                    var segs = CollectSegs(p, false, null);
                    if (segs.Count == 0) lines.Add(new Line());
                    else lines.AddRange(WrapSegs(segs, null, cw, 0, XParagraphAlignment.Left, r));
                }
                cellLines.Add(lines);
                ci += span;
            }

            double rowH = 4;
            foreach (var lines in cellLines)
            {
                double h = 0;
                // Cell lines use a fixed 1.15 spacing factor. The row height is the tallest cell
                // plus 6 pt (3 pt top and bottom padding), with a 4 pt minimum.
                foreach (var l in lines) h += Math.Max(l.Ascent + l.Descent, 4) * 1.15;
                rowH = Math.Max(rowH, h + 6);
            }
            // The request is capped at one page's content height, so a row taller than a page
            // still starts on a fresh page instead of asking for space that no page has.
            r.EnsureSpace(Math.Min(rowH, r.BottomLimit - r.ContentY));

            double x = r.ContentX;
            double rowTop = r.Y;
            var pen = new XPen(XColors.Black, 0.75);
            int col = 0;
            // Cells beyond the number of grid columns are not drawn.
            for (int cellIndex = 0; cellIndex < cellLines.Count && cellIndex < widths.Count; cellIndex++)
            {
                int span = cells[cellIndex].TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                double cw = 0;
                for (int k = 0; k < span && col + k < widths.Count; k++) cw += widths[col + k];
                r.Gfx.DrawRectangle(pen, x, rowTop, cw, rowH);

                double cy = rowTop + 3;
                foreach (var ln in cellLines[cellIndex])
                {
                    double lh = Math.Max(ln.Ascent + ln.Descent, 4) * 1.15;
                    // DrawLine positions text from r.ContentX, r.ContentW and r.Y. These are
                    // pointed at the cell for one line and restored afterwards, so the page layout
                    // is unchanged after the table.
                    double saveContentX = r.ContentX, saveContentW = r.ContentW, saveY = r.Y;
                    r.ContentX = x + 4;
                    r.ContentW = cw - 8;
                    r.Y = cy;
                    if (ln.Segs.Count > 0) DrawLine(ln, r, 0, lh, XParagraphAlignment.Left, 0, true, true);
                    r.ContentX = saveContentX;
                    r.ContentW = saveContentW;
                    r.Y = saveY;
                    cy += lh;
                }
                x += cw;
                col += span;
            }
            // The row is drawn as a block and the cursor moves down by the full row height. A row
            // is never split across pages.
            r.Y += rowH;
        }
        // A fixed 6 pt gap follows every table.
        r.Y += 6;
    }

    // -------- Шрифты --------

    /// <summary>Резолвер семейств OOXML → шрифты Liberation Serif/Sans/Mono или их аналоги Windows.</summary>
    private sealed class IxdezoFontResolver : PdfSharpCore.Fonts.IFontResolver
    {
        /// <summary>
        /// Directories are searched in this order, so a match in an earlier directory wins over one
        /// in the Windows font folder.
        /// </summary>
        private static readonly string[] FontDirs =
        {
            "/usr/share/fonts/truetype/liberation",
            "/usr/share/fonts/liberation",
            "/usr/share/fonts/truetype",
            "C:\\Windows\\Fonts"
        };

        /// <summary>
        /// Keys are a family class (serif, sans, mono) plus "b" and/or "i". Each list gives
        /// candidate file names, tried in order within each directory.
        /// </summary>
        private static readonly Dictionary<string, string[]> NameToFiles =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["serif"] = new[] { "LiberationSerif-Regular.ttf", "times.ttf", "Times New Roman.ttf" },
                ["serifb"] = new[] { "LiberationSerif-Bold.ttf", "timesbd.ttf", "Times New Roman Bold.ttf" },
                ["serifi"] = new[] { "LiberationSerif-Italic.ttf", "timesi.ttf", "Times New Roman Italic.ttf" },
                ["serifbi"] = new[] { "LiberationSerif-BoldItalic.ttf", "timesbi.ttf", "Times New Roman Bold Italic.ttf" },
                ["sans"] = new[] { "LiberationSans-Regular.ttf", "arial.ttf", "Arial.ttf" },
                ["sansb"] = new[] { "LiberationSans-Bold.ttf", "arialbd.ttf", "Arial Bold.ttf" },
                ["sansi"] = new[] { "LiberationSans-Italic.ttf", "ariali.ttf", "Arial Italic.ttf" },
                ["sansbi"] = new[] { "LiberationSans-BoldItalic.ttf", "arialbi.ttf", "Arial Bold Italic.ttf" },
                ["mono"] = new[] { "LiberationMono-Regular.ttf", "cour.ttf", "Courier New.ttf" },
                ["monob"] = new[] { "LiberationMono-Bold.ttf", "courbd.ttf" },
                ["monoi"] = new[] { "LiberationMono-Italic.ttf", "couri.ttf" },
                ["monobi"] = new[] { "LiberationMono-BoldItalic.ttf", "courbi.ttf" }
            };

        private static readonly Dictionary<string, string> ResolvedPaths =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each face gets its first match, scanning directory by directory. A face with no file
        /// anywhere is absent from ResolvedPaths, and ResolveTypeface then falls back.
        /// </summary>
        static IxdezoFontResolver()
        {
            foreach (var kv in NameToFiles)
            {
                foreach (var dir in FontDirs)
                {
                    foreach (var file in kv.Value)
                    {
                        var p = Path.Combine(dir, file);
                        if (File.Exists(p)) { ResolvedPaths[kv.Key] = p; break; }
                    }
                    if (ResolvedPaths.ContainsKey(kv.Key)) break;
                }
            }
        }

        public string DefaultFontName => ResolvedPaths.Count > 0
            ? ResolvedPaths.Keys.First()
            : "serif";

        /// <summary>
        /// The family is reduced to a class and combined with the style suffix; for example, a sans
        /// family in bold italic gives "sansbi". If that face is missing, the regular face of the
        /// class is used, then any found face, and null if no font file was found at all.
        /// </summary>
        public PdfSharpCore.Fonts.FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string fam = MapFamily(familyName);
            string suffix = (isBold ? "b" : "") + (isItalic ? "i" : "");
            string key = fam + suffix;
            string chosen = ResolvedPaths.ContainsKey(key) ? key
                          : ResolvedPaths.ContainsKey(fam) ? fam
                          : ResolvedPaths.Count > 0 ? ResolvedPaths.Keys.First() : null!;
            return chosen != null ? new PdfSharpCore.Fonts.FontResolverInfo(chosen) : null;
        }

        public byte[]? GetFont(string faceName)
        {
            // Face names are the keys from ResolvedPaths. The file is read from disk on every
            // call, and null is returned for an unknown face.
            if (!ResolvedPaths.TryGetValue(faceName, out var path)) return null;
            return File.ReadAllBytes(path);
        }

        private static string MapFamily(string? family)
        {
            if (string.IsNullOrWhiteSpace(family)) return "serif";
            // Matching is by substring on a trimmed, unquoted, lower-case name. For example,
            // "'Some Mono'" gives mono, and any unmatched family falls back to serif.
            var f = family.Trim().Trim('\'', '"').ToLowerInvariant();
            if (f.Contains("courier") || f.Contains("mono") || f.Contains("consolas")) return "mono";
            if (f.Contains("arial") || f.Contains("helvetica") || f.Contains("calibri")
               || f.Contains("verdana") || f.Contains("tahoma") || f.Contains("sans")) return "sans";
            return "serif";
        }
    }

    /// <summary>
    /// Renderer holds the per-document layout state. Y is the top of the next line in points from
    /// the page top. ContentY is the top margin, and BottomLimit is the page height minus the
    /// bottom margin.
    /// </summary>
    private sealed class Renderer
    {
        public PdfDocument Doc = null!;
        public XGraphics Gfx = null!;
        public double PageW, PageH;
        public double ContentX, ContentY, ContentW, BottomLimit;
        public double Y;

        /// <summary>
        /// Each page gets its own XGraphics. Any code still holding the old Gfx would draw on the
        /// previous page.
        /// </summary>
        public void NewPage()
        {
            var page = Doc.AddPage();
            page.Width = XUnit.FromPoint(PageW);
            page.Height = XUnit.FromPoint(PageH);
            Gfx = XGraphics.FromPdfPage(page);
            Y = ContentY;
        }

        /// <summary>
        /// The check only breaks the page when the next item would cross the bottom limit.
        /// Something taller than a whole page still overflows after the break.
        /// </summary>
        public void EnsureSpace(double needed)
        {
            if (Y + needed > BottomLimit) NewPage();
        }

        public readonly Dictionary<string, string> NumberFormats = new(); // numId_ilvl → bullet|decimal
        /// <summary>
        /// Counters are keyed by "numId_ilvl" like NumberFormats and persist across the whole
        /// document. LastNumId/LastIlvl hold the last numbered paragraph, used to decide restarts.
        /// </summary>
        public readonly Dictionary<string, int> Counters = new();
        public int LastNumId = -1;
        public int LastIlvl = 0;
    }
}
