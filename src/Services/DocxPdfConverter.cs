/*
 * Converts a .docx stream into PDF bytes by walking the Word body with the Open XML SDK and
 * drawing text with PdfSharpCore. Convert installs the font resolver once, reads page size and
 * margins from the last section properties, and creates a shared Renderer. It then sends each
 * top-level paragraph or table, with block content controls unwrapped, to RenderParagraph or
 * RenderTable. Paragraphs become styled segments, are wrapped into lines against the content
 * width, and are drawn line by line. The Renderer carries the current page, graphics context,
 * vertical cursor Y and list counters, and adds a new page whenever a line or row would pass the
 * bottom margin.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;

namespace Ixdezo.Api.Services;

/// <summary>
/// Конвертация готового .docx в PDF средствами самого приложения (без LibreOffice).
/// Читает абзацы, таблицы и списки из документа, переносит текст по ширине страницы,
/// встраивает шрифты с поддержкой кириллицы (с сервера или из Windows).
/// </summary>
public static class DocxPdfConverter
{
    /// <summary>
    /// Guards the one-time resolver installation in EnsureFonts, because several conversions may
    /// run at once.
    /// </summary>
    private static readonly object FontLock = new();
    /// <summary>
    /// Becomes true after the first EnsureFonts call and is never reset, so later calls return
    /// without touching the global font settings.
    /// </summary>
    private static bool _fontsReady;
    private const string DefaultFamily = "Times New Roman";
    private const double DefaultSizePt = 12;

    // ---------------- Шрифты ----------------
    private sealed class IxdezoFontResolver : IFontResolver
    {
        /// <summary>
        /// Searched in this order for each logical font name, so a font in an earlier directory
        /// wins over the same family in a later one.
        /// </summary>
        private static readonly string[] FontDirs =
        {
            "/usr/share/fonts/truetype/ptastra",
            "/usr/share/fonts/truetype/ptmono",
            "/usr/share/fonts/truetype/liberation",
            "/usr/share/fonts/liberation",
            "/usr/share/fonts/truetype",
            "C:\\Windows\\Fonts",
        };

        // logical name -> candidate file names
        private static readonly Dictionary<string, string[]> NameToFiles = new(StringComparer.OrdinalIgnoreCase)
        {
            ["serif"]     = new[] { "PTAstraSerif-Regular.ttf", "LiberationSerif-Regular.ttf", "times.ttf", "Times New Roman.ttf" },
            ["serifb"]    = new[] { "PTAstraSerif-Bold.ttf", "LiberationSerif-Bold.ttf", "timesbd.ttf", "Times New Roman Bold.ttf" },
            ["serifi"]    = new[] { "PTAstraSerif-Italic.ttf", "LiberationSerif-Italic.ttf", "timesi.ttf", "Times New Roman Italic.ttf" },
            ["serifbi"]   = new[] { "PTAstraSerif-BoldItalic.ttf", "LiberationSerif-BoldItalic.ttf", "timesbi.ttf", "Times New Roman Bold Italic.ttf" },
            ["sans"]      = new[] { "PTAstraSans-Regular.ttf", "LiberationSans-Regular.ttf", "arial.ttf", "Arial.ttf" },
            ["sansb"]     = new[] { "PTAstraSans-Bold.ttf", "LiberationSans-Bold.ttf", "arialbd.ttf", "Arial Bold.ttf" },
            ["sansi"]     = new[] { "PTAstraSans-Italic.ttf", "LiberationSans-Italic.ttf", "ariali.ttf", "Arial Italic.ttf" },
            ["sansbi"]    = new[] { "PTAstraSans-BoldItalic.ttf", "LiberationSans-BoldItalic.ttf", "arialbi.ttf", "Arial Bold Italic.ttf" },
            ["mono"]      = new[] { "PTM55F.ttf", "LiberationMono-Regular.ttf", "cour.ttf", "Courier New.ttf" },
            ["monob"]     = new[] { "PTM75F.ttf", "LiberationMono-Bold.ttf", "courbd.ttf" },
            ["monoi"]     = new[] { "PTM55F.ttf", "LiberationMono-Italic.ttf", "couri.ttf" },
            ["monobi"]    = new[] { "PTM75F.ttf", "LiberationMono-BoldItalic.ttf", "courbi.ttf" },
        };

        /// <summary>Реальный путь к файлу для каждого логического имени (найденный при инициализации).</summary>
        private static readonly Dictionary<string, string> ResolvedPaths =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs once per process and fills ResolvedPaths. For each logical name it walks the
        /// directories in order and, inside a directory, tries the candidate files in order. The
        /// first existing file wins. The inner break plus the ContainsKey check stop the directory
        /// loop as soon as a match is found. Logical names with no file on disk get no entry, and
        /// the lookups below fall back for them.
        /// </summary>
        static IxdezoFontResolver()
        {
            foreach (var (logical, files) in NameToFiles)
            {
                foreach (var dir in FontDirs)
                {
                    foreach (var f in files)
                    {
                        var p = Path.Combine(dir, f);
                        if (File.Exists(p))
                        {
                            ResolvedPaths[logical] = p;
                            break;
                        }
                    }
                    if (ResolvedPaths.ContainsKey(logical)) break;
                }
            }
        }

        /// <summary>
        /// Uses the first resolved key when any font was found; otherwise it returns "serif", which
        /// has no resolved file.
        /// </summary>
        public string DefaultFontName => ResolvedPaths.Count > 0 ? ResolvedPaths.Keys.First() : "serif";

        /// <summary>
        /// Maps a Word family plus style flags onto one of the logical keys that GetFont can load.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Сопоставление по семейству Word -> логическое имя
            var baseKey = MapFamily(familyName);
            // Сначала пытаемся точный ключ со стилем: serif/serifb/serifi/serifbi
            var styleKey = (isBold ? "b" : "") + (isItalic ? "i" : "");
            // Example: family "Arial", bold and italic gives baseKey "sans", styleKey "bi", exact
            // "sansbi".
            var exact = baseKey + styleKey;
            // Fallback chain: the exact styled key, then the plain family key, then any resolved
            // font. It returns null only when no font file was found at all.
            var key = ResolvedPaths.ContainsKey(exact) ? exact
                    : ResolvedPaths.ContainsKey(baseKey) ? baseKey
                    : ResolvedPaths.Count > 0 ? ResolvedPaths.Keys.First() : null;
            return key != null ? new FontResolverInfo(key) : null;
        }

        public byte[]? GetFont(string faceName)
        {
            // Reads the file from disk on each call. A face name that ResolveTypeface never
            // produced, or one with no resolved file, yields null.
            return ResolvedPaths.TryGetValue(faceName, out var path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// Order matters: the mono test runs first, so "DejaVu Sans Mono" maps to "mono", not
        /// "sans". Unknown, empty or whitespace-only families become "serif".
        /// </summary>
        private static string MapFamily(string family)
        {
            if (string.IsNullOrWhiteSpace(family)) return "serif";
            // Strips surrounding quotes and lowercases the name so the substring tests below
            // ignore case and quoting, e.g. "'Courier New'" becomes "courier new".
            var f = family.Trim().Trim('\'', '"').ToLowerInvariant();
            if (f.Contains("courier") || f.Contains("mono") || f.Contains("consolas")) return "mono";
            if (f.Contains("arial") || f.Contains("helvetica") || f.Contains("calibri") ||
                f.Contains("verdana") || f.Contains("tahoma") || f.Contains("sans")) return "sans";
            return "serif";
        }
    }

    /// <summary>
    /// Must run before any XFont is created, because PdfSharpCore asks the global resolver for font
    /// bytes when fonts are measured or drawn.
    /// </summary>
    private static void EnsureFonts()
    {
        lock (FontLock)
        {
            // The lock plus the flag make the install happen at most once, even when conversions
            // start on several threads together.
            if (_fontsReady) return;
            // ГЗ и ПУ в одном процессе: резолвер общий, после первого использования его не сменить
            if (PdfSharpCore.Fonts.GlobalFontSettings.FontResolver.GetType().Name != nameof(IxdezoFontResolver))
                PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = new IxdezoFontResolver();
            _fontsReady = true;
        }
    }

    // ---------------- Публичный вход ----------------
    public static byte[] Convert(Stream docxStream)
    {
        // Called first so that the measuring in WrapSegs and the drawing in DrawLine can find
        // fonts with Cyrillic glyphs.
        EnsureFonts();
        // Opened read-only (isEditable false). The caller keeps ownership of the stream, and the
        // package is disposed when Convert returns.
        using var wd = WordprocessingDocument.Open(docxStream, false);
        var main = wd.MainDocumentPart;
        var body = main?.Document?.Body;

        var doc = new PdfDocument();

        doc.Info.Creator = "АИС «Орбита» — Орбита Офис";

        // Размер страницы и поля из sectPr (если есть)
        double pageW = 595.3, pageH = 841.9; // A4 в пунктах
        double marginLeft = 85.05, marginRight = 42.5, marginTop = 56.7, marginBottom = 56.7;

        // Prefers the body's final direct section properties, which describe the last section.
        // Otherwise it takes the last one found anywhere in the document. Earlier sections are
        // ignored, so the whole PDF uses one page geometry.
        var sect = body?.Elements<SectionProperties>().LastOrDefault()
                   ?? main?.Document?.Descendants<SectionProperties>().LastOrDefault();
        if (sect != null)
        {
            var pgSz = sect.GetFirstChild<PageSize>();
            if (pgSz != null)
            {
                var w = pgSz.Width?.Value ?? 0;
                var h = pgSz.Height?.Value ?? 0;
                // Zero or missing sizes keep the A4 defaults. Example: w:w 11906 twips becomes
                // 595.3 pt.
                if (w > 0) pageW = TwipsToPt(w);
                if (h > 0) pageH = TwipsToPt(h);
            }
            var pgMar = sect.GetFirstChild<PageMargin>();
            if (pgMar != null)
            {
                // Each margin is overridden on its own, so a document that sets only the left
                // margin keeps the other defaults.
                if (pgMar.Left?.Value != null) marginLeft = TwipsToPt(pgMar.Left.Value);
                if (pgMar.Right?.Value != null) marginRight = TwipsToPt(pgMar.Right.Value);
                if (pgMar.Top?.Value != null) marginTop = TwipsToPt(pgMar.Top.Value);
                if (pgMar.Bottom?.Value != null) marginBottom = TwipsToPt(pgMar.Bottom.Value);
            }
        }

        // ContentW is clamped to at least 50 pt so that extreme margins never give a zero or
        // negative wrap width.
        var renderer = new Renderer
        {
            Doc = doc,
            PageW = pageW,
            PageH = pageH,
            ContentX = marginLeft,
            ContentY = marginTop,
            ContentW = Math.Max(50, pageW - marginLeft - marginRight),
            BottomLimit = pageH - marginBottom,
        };
        // Creates the first page and its XGraphics. The renderer cannot measure or draw before
        // this, because Gfx is null until NewPage runs.
        renderer.NewPage();

        if (body != null)
        {
            // Загружаем форматы нумерации (маркеры/счётчики абзацев)
            var numbering = main?.NumberingDefinitionsPart?.Numbering;
            // Fills r.NumberFormats before any paragraph is rendered, because RenderParagraph
            // looks up bullet versus decimal there.
            if (numbering != null) CollectNumberingFormats(numbering, renderer);

            // Blocks are rendered strictly in document order, and each one advances the shared
            // r.Y. Other body children, such as section properties, are yielded by FlattenBlocks
            // and never reach this switch.
            foreach (var block in FlattenBlocks(body))
            {
                switch (block)
                {
                    case Paragraph p:
                        RenderParagraph(p, renderer, indentExtra: 0);
                        break;
                    case Table t:
                        RenderTable(t, renderer);
                        break;
                }
            }
        }

        // Saves only after all blocks are drawn, so the returned array holds the complete PDF.
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    // ---------------- Обход блоков (без SDT-обёрток) ----------------
    private static IEnumerable<OpenXmlElement> FlattenBlocks(OpenXmlElement parent)
    {
        // Yields paragraphs and tables in order and descends recursively into block-level content
        // controls. Any other child element is dropped, including a control's properties.
        foreach (var child in parent.ChildElements)
        {
            // Nested tables inside cells are not reached here, because tables are yielded whole
            // and their contents are handled by RenderTable.
            if (child is Paragraph || child is Table)
                yield return child;
            else if (child is SdtBlock sdt)
                foreach (var inner in FlattenBlocks(sdt))
                    yield return inner;
        }
    }

    // ---------------- Нумерация абзацев ----------------
    private static void CollectNumberingFormats(Numbering numbering, Renderer r)
    {
        // AbstractNum -> EffectiveFormat per level
        var absMap = new Dictionary<int, Dictionary<int, string>>();
        // First pass: for each abstract definition, records per level whether it is a bullet list.
        // Every other number format collapses to "decimal".
        foreach (var abs in numbering.Elements<AbstractNum>())
        {
            var absId = abs.AbstractNumberId?.Value ?? -1;
            var levels = new Dictionary<int, string>();
            foreach (var lvl in abs.Elements<Level>())
            {
                var ilvl = lvl.LevelIndex?.Value ?? 0;
                var fmt = lvl.NumberingFormat?.Val?.Value;
                // A repeated level index overwrites the earlier entry, so the last Level element
                // for an index wins.
                levels[ilvl] = fmt == NumberFormatValues.Bullet ? "bullet" : "decimal";
            }
            // Abstract definitions without an id get -1 and are skipped, so no instance can point
            // to them.
            if (absId >= 0) absMap[absId] = levels;
        }
        // NumberingInstance -> key "numId_ilvl"
        foreach (var inst in numbering.Elements<NumberingInstance>())
        {
            var numId = inst.NumberID?.Value ?? -1;
            var absId = inst.AbstractNumId?.Val?.Value ?? -1;
            // Second pass: instances that point to an unknown abstract id are skipped. Their
            // paragraphs then fall back to "decimal" in RenderParagraph. Example: numId 5 using
            // abstract 2 with a bullet at level 0 stores "5_0" -> "bullet".
            if (numId >= 0 && absMap.TryGetValue(absId, out var levels))
            {
                foreach (var kv in levels)
                    r.NumberFormats[$"{numId}_{kv.Key}"] = kv.Value;
            }
        }
    }

    // ---------------- Рендер абзаца ----------------
    private static void RenderParagraph(Paragraph p, Renderer r, double indentExtra)
    {
        var pPr = p.ParagraphProperties;

        // Пустой абзац, выполняющий жёсткий разрыв страницы
        if (p.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page) &&
            string.IsNullOrWhiteSpace(p.InnerText.Replace("\t", "").Replace("\u00A0", "")))
        {
            // A paragraph whose only content is a page break (tabs and no-break spaces count as
            // empty) starts a new page and adds no spacing. Page breaks inside paragraphs with
            // text are handled later as "\f" segments.
            r.NewPage();
            return;
        }

        // Left and start justification, or none at all, fall through to left alignment. Distribute
        // is drawn the same as full justify.
        var just = pPr?.Justification?.Val?.Value;
        var align = XParagraphAlignment.Left;
        if (just == JustificationValues.Center) align = XParagraphAlignment.Center;
        else if (just == JustificationValues.Right || just == JustificationValues.End) align = XParagraphAlignment.Right;
        else if (just == JustificationValues.Both || just == JustificationValues.Distribute) align = XParagraphAlignment.Justify;

        var ind = pPr?.Indentation;
        // Indentation values are in twips. indentExtra adds to the left indent, and every call in
        // this class passes 0.
        double left = indentExtra + TwipsStrToPt(ind?.Left?.Value);
        // Hanging indent counts as a negative first-line offset. Example: hanging 360 with no
        // firstLine gives firstLine -18 pt, so the first line starts 18 pt left of the others.
        double firstLine = TwipsStrToPt(ind?.FirstLine?.Value) - TwipsStrToPt(ind?.Hanging?.Value);

        var spacing = pPr?.SpacingBetweenLines;
        double before = TwipsStrToPt(spacing?.Before?.Value);
        double after = TwipsStrToPt(spacing?.After?.Value);
        double lineMult = 1.0;
        // Only the "auto" line rule is treated as a multiple. Exact and at-least rules keep single
        // spacing.
        if (spacing?.Line?.Value != null &&
            spacing.LineRule?.Value == LineSpacingRuleValues.Auto &&
            double.TryParse(spacing.Line.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ls))
        {
            lineMult = Math.Max(1.0, ls / 240.0); // 240 twips = одинарный
        }

        // Заголовки: по уровню структуры (outline)
        double? forcedSize = null;
        bool forcedBold = false;
        // Outline levels 0 to 5 become headings 1 to 6. Any other level, or none, leaves the run
        // formatting unchanged.
        int? headingLevel = pPr?.OutlineLevel?.Val?.Value switch
        {
            0 => 1, // Heading1
            1 => 2,
            2 => 3,
            3 => 4,
            4 => 5,
            5 => 6,
            _ => null,
        };
        if (headingLevel != null)
        {
            forcedBold = true;
            // Headings 5 and 6 stay at the default 12 pt and are shown only in bold. The forced
            // size replaces any size set on the runs only when the run has no w:sz of its own.
            forcedSize = headingLevel switch
            {
                1 => 16,
                2 => 15,
                3 => 13,
                4 => 12.5,
                _ => DefaultSizePt,
            };
        }

        // Нумерация (список)
        int numId = pPr?.NumberingProperties?.NumberingId?.Val?.Value ?? 0;
        int ilvl = pPr?.NumberingProperties?.NumberingLevelReference?.Val?.Value ?? 0;
        string? listPrefix = null;
        if (numId > 0)
        {
            var fmtKey = $"{numId}_{ilvl}";
            var fmt = r.NumberFormats.TryGetValue(fmtKey, out var f) ? f : "decimal";
            // Bullets are drawn as a fixed bullet glyph whatever marker the numbering defines, and
            // they never touch the counters.
            if (fmt == "bullet")
            {
                listPrefix = "•  ";
            }
            else
            {
                // простой счётчик по numId
                if (numId != r.LastNumId || ilvl > r.LastIlvl)
                {
                    // A counter restarts at 1 when the list id changes or the level goes deeper.
                    // Example for numId 3 with levels 0,0,1,1,0: the output is 1, 2, 1, 2, 3.
                    // Returning to level 0 continues the level-0 counter because 0 is not deeper
                    // than 1.
                    r.Counters[$"{numId}_{ilvl}"] = 1;
                }
                else
                {
                    // GetValueOrDefault covers a key never set before (moving to a shallower level
                    // first seen now), which then starts at 1.
                    r.Counters[$"{numId}_{ilvl}"] = r.Counters.GetValueOrDefault($"{numId}_{ilvl}") + 1;
                }
                // Stored on the shared renderer, so numbering state runs across all paragraphs of
                // the document in order, including paragraphs inside table cells only if they pass
                // through RenderParagraph, which they do not.
                r.LastNumId = numId;
                r.LastIlvl = ilvl;
                listPrefix = $"{r.Counters[$"{numId}_{ilvl}"]}.  ";
            }
            // Отступ для элемента списка, если не задан явно
            if (ind == null) { left += 18 * (ilvl + 1); firstLine = -18; }
        }

        // Сборка сегментов
        var segs = CollectSegs(p, forcedBold, forcedSize);
        // A paragraph with no text, tabs, breaks or drawings and no list prefix still takes
        // vertical space. Example: single spacing gives 12 * 1.15 = 13.8 pt, plus before/after.
        if (segs.Count == 0 && listPrefix == null)
        {
            // пустой абзац: высота 1.15 интервала
            double emptyH = DefaultSizePt * 1.15 * lineMult;
            // Checks only the line height, not before/after, so the spacing itself may run past
            // the bottom margin without forcing a page.
            r.EnsureSpace(emptyH);
            r.Y += emptyH + before + after;
            return;
        }

        // Reserves room for the spacing before plus one default-sized line, so the paragraph's
        // spacing and first line start on the same page.
        r.EnsureSpace(before + DefaultSizePt);
        r.Y += before;

        // Wraps against the width left after the paragraph indent. WrapSegs also subtracts
        // firstLine from the first line's width only.
        var lines = WrapSegs(segs, listPrefix, r.ContentW - left, firstLine, align, r);

        for (int i = 0; i < lines.Count; i++)
        {
            var ln = lines[i];
            // Ascent plus descent equals the tallest font's height on the line. The 4 pt floor
            // keeps an empty line from having zero height.
            double lineH = Math.Max(ln.Ascent + ln.Descent, 4) * lineMult;
            r.EnsureSpace(lineH);
            DrawLine(ln, r, left, lineH, align, firstLine, isFirst: i == 0, isLast: i == lines.Count - 1);
            r.Y += lineH;
            firstLine = 0; // дальше обычный левый отступ
        }
        r.Y += after;
    }

    // ---------------- Извлечение сегментов из абзаца/объекта ----------------
    private static List<Seg> CollectSegs(OpenXmlElement container, bool baseBold, double? baseSize)
    {
        // Only runs, hyperlinks and inline content controls produce segments. Other inline
        // children add nothing, in order.
        var segs = new List<Seg>();
        foreach (var child in container.ChildElements)
        {
            switch (child)
            {
                case Run run:
                    CollectRunSegs(run, baseBold, baseSize, segs);
                    break;
                // Hyperlink runs are always underlined, whatever their own run properties say.
                case Hyperlink hl:
                    foreach (var run in hl.Elements<Run>())
                        CollectRunSegs(run, baseBold, baseSize, segs, underline: true);
                    break;
                // Inline content controls are flattened recursively, so runs nested in several
                // controls are still collected.
                case SdtRun sdt:
                    segs.AddRange(CollectSegs(sdt, baseBold, baseSize));
                    break;
            }
        }
        return segs;
    }

    private static void CollectRunSegs(Run run, bool baseBold, double? baseSize, List<Seg> segs, bool underline = false)
    {
        var rPr = run.RunProperties;
        // Heading bold (baseBold) cannot be turned off by a run. Italic, strike and underline come
        // only from the run itself.
        bool bold = baseBold || IsOn(rPr?.Bold);
        bool italic = IsOn(rPr?.Italic);
        bool strike = IsOn(rPr?.Strike);
        // Any underline style other than None counts as a plain single underline.
        bool ul = underline || (rPr?.Underline?.Val?.Value is { } u && u != UnderlineValues.None);
        var vert = rPr?.VerticalTextAlignment?.Val?.Value;

        var fonts = rPr?.RunFonts;
        // Only the Ascii and then HighAnsi font slots are read. Theme fonts and East Asian or
        // complex-script slots are ignored, so the family later goes through MapFamily.
        string family = fonts?.Ascii?.Value ?? fonts?.HighAnsi?.Value ?? DefaultFamily;
        double size = baseSize ?? DefaultSizePt;
        // w:sz is stored in half-points. Example: "28" becomes 14 pt. A missing or unparsable
        // value keeps baseSize or 12 pt.
        var szVal = rPr?.FontSize?.Val?.Value;
        if (szVal != null && double.TryParse(szVal, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var halfPts))
            size = halfPts / 2.0; // half-points -> pt

        var color = XColors.Black;
        var colHex = rPr?.Color?.Val?.Value;
        // "auto" and missing colours stay black. Example: "C00000" parses to 0xC00000, giving R
        // 192, G 0, B 0.
        if (!string.IsNullOrEmpty(colHex) && !colHex.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            if (long.TryParse(colHex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var rgb))
                color = XColor.FromArgb(255, (int)((rgb >> 16) & 0xFF), (int)((rgb >> 8) & 0xFF), (int)(rgb & 0xFF));
        }

        foreach (var child in run.ChildElements)
        {
            switch (child)
            {
                // Empty text elements are skipped so they never create zero-width words.
                case Text t when t.Text.Length > 0:
                    segs.Add(new Seg
                    {
                        Text = t.Text,
                        Family = family,
                        Size = size,
                        Bold = bold,
                        Italic = italic,
                        Underline = ul,
                        Strike = strike,
                        Sup = vert == VerticalPositionValues.Superscript,
                        Sub = vert == VerticalPositionValues.Subscript,
                        Color = color,
                    });
                    break;
                // Line breaks become "\n" and page breaks become "\f". WrapSegs turns these into
                // forced line ends and page-break lines, so they must stay unstyled markers.
                case Break br:
                    if (br.Type?.Value == BreakValues.Page)
                        segs.Add(new Seg { Text = "\f" });
                    else
                        segs.Add(new Seg { Text = "\n" });
                    break;
                // A tab becomes four spaces. WrapSegs splits this into five empty words, so a tab
                // adds up to five space widths once the line has content.
                case TabChar:
                    segs.Add(new Seg { Text = "    ", Family = family, Size = size });
                    break;
                // Images are not drawn. An italic placeholder text takes their place and wraps
                // like ordinary words.
                case Drawing:
                    segs.Add(new Seg { Text = "[изображение]", Family = family, Size = size, Italic = true });
                    break;
            }
        }
    }

    /// <summary>
    /// Follows the OOXML on/off rule: an element with no w:val means on. Example: &lt;w:b/&gt; is
    /// bold and &lt;w:b w:val="0"/&gt; is not. A missing element means off.
    /// </summary>
    private static bool IsOn(OnOffType? v) =>
        v != null && (v.Val == null || v.Val.Value);

    // ---------------- Перенос по словам и раскладка ----------------
    private static List<Line> WrapSegs(List<Seg> segs, string? listPrefix, double width, double firstIndent, XParagraphAlignment align, Renderer r)
    {
        var lines = new List<Line>();
        var current = new Line();
        // Only the first line is shortened by the first-line indent. A negative hanging value
        // gives it extra width. NewLine resets the width to the full value.
        double available = width - firstIndent;

        // The list prefix is added as an unstyled 12 pt segment before the content, so it is
        // measured and wrapped as part of the first line.
        if (!string.IsNullOrEmpty(listPrefix))
        {
            var ps = new Seg { Text = listPrefix, Size = DefaultSizePt };
            AddSeg(ps, false);
        }

        // Appends a segment to the current line and grows the line's width and vertical metrics.
        // The width includes one space when spaceBefore is set. SpaceBefore stays parallel to
        // Segs, and DrawLine relies on that.
        void AddSeg(Seg seg, bool spaceBefore)
        {
            var f = seg.GetFont();
            double w = r.Gfx.MeasureString(seg.Text, f).Width;
            seg.Width = w;
            current.Segs.Add(seg);
            current.SpaceBefore.Add(spaceBefore);
            // Splits the font height 78/22 between ascent and descent. The largest font on the
            // line decides both.
            current.Ascent = Math.Max(current.Ascent, f.GetHeight() * 0.78);
            current.Descent = Math.Max(current.Descent, f.GetHeight() * 0.22);
            current.Width += w + (spaceBefore ? r.Gfx.MeasureString(" ", f).Width : 0);
        }

        // Closes the current line. endsWithBreak marks a manual line break, so DrawLine does not
        // stretch that line when justifying.
        void NewLine(bool endsWithBreak = false)
        {
            current.EndsWithBreak = endsWithBreak;
            lines.Add(current);
            current = new Line();
            available = width;
        }

        foreach (var seg in segs)
        {
            // A manual line break always ends the line, even an empty one, so consecutive breaks
            // leave blank lines.
            if (seg.Text == "\n") { NewLine(endsWithBreak: true); continue; }
            // A page break closes the current line and then adds a line holding only a "\f"
            // segment. DrawLine sees that single segment and starts a new page instead of drawing.
            if (seg.Text == "\f") { NewLine(); lines.Add(new Line { EndsWithBreak = false }); lines[lines.Count - 1].Segs.Add(new Seg { Text = "\f" }); continue; }

            // Splitting on single spaces keeps every space. Example: "a  b" gives "a", "", "b",
            // and the empty word keeps the extra space.
            var words = seg.Text.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                bool space = i > 0;
                var word = words[i];
                // Empty words add a zero-width segment flagged with a preceding space, which keeps
                // repeated spaces visible. At the very start of a line they are dropped.
                if (word.Length == 0)
                {
                    if (current.Segs.Count > 0)
                        AddSeg(new Seg { Text = "", Family = seg.Family, Size = seg.Size }, true);
                    continue;
                }
                var ws = new Seg
                {
                    Text = word,
                    Family = seg.Family,
                    Size = seg.Size,
                    Bold = seg.Bold,
                    Italic = seg.Italic,
                    Underline = seg.Underline,
                    Strike = seg.Strike,
                    Sup = seg.Sup,
                    Sub = seg.Sub,
                    Color = seg.Color,
                };
                // Measures with the cloned word segment's font, which is cached in ws.Font, so
                // AddSeg reuses the same XFont.
                double ww = r.Gfx.MeasureString(word, ws.GetFont()).Width;
                double spaceW = r.Gfx.MeasureString(" ", ws.GetFont()).Width;

                // Wraps only when the line already holds something. A single word wider than the
                // whole width therefore sits alone on its own line and overflows instead of being
                // split.
                if (current.Segs.Count > 0 &&
                    current.Width + (space ? spaceW : 0) + ww > available)
                {
                    NewLine();
                    space = false;
                }
                AddSeg(ws, space);
            }
        }

        // Always returns at least one line, even for empty input, so callers never get an empty
        // list.
        if (current.Segs.Count > 0 || lines.Count == 0)
            NewLine();

        return lines;
    }

    private static void DrawLine(Line line, Renderer r, double leftPt, double lineH, XParagraphAlignment align,
                                 double firstIndent, bool isFirst, bool isLast = false)
    {
        // Table cells add empty lines for blank paragraphs, and they are skipped here without
        // drawing.
        if (line.Segs.Count == 0) return;
        // Renders the marker line made by WrapSegs for a page break. The caller still adds the
        // line's height to r.Y on the new page.
        if (line.Segs.Count == 1 && line.Segs[0].Text == "\f") { r.NewPage(); return; }

        double baselineY = r.Y + line.Ascent;
        double x0 = r.ContentX + leftPt + (isFirst ? firstIndent : 0);
        double x = x0;
        double lineW = line.Width;

        // Center and right alignment place the line from its measured width alone, ignoring the
        // left indent and the first-line indent.
        if (align == XParagraphAlignment.Center)
            x = r.ContentX + (r.ContentW - lineW) / 2;
        else if (align == XParagraphAlignment.Right)
            x = r.ContentX + r.ContentW - lineW;

        double extra = 0;
        // Justification spreads the leftover width evenly over the flagged spaces. The last line
        // and lines ending in a manual break stay left-aligned. Example: 20 pt left over and 4
        // gaps give 5 pt extra per gap.
        if (align == XParagraphAlignment.Justify && !line.EndsWithBreak && !isLast)
        {
            int gaps = line.SpaceBefore.Count(s => s);
            if (gaps > 0)
                extra = (r.ContentW - leftPt - lineW - (isFirst ? firstIndent : 0)) / gaps;
        }

        for (int i = 0; i < line.Segs.Count; i++)
        {
            var seg = line.Segs[i];
            // The space is taken from the font of the segment that follows it, matching how AddSeg
            // measured it.
            if (i > 0 && line.SpaceBefore[i])
                x += r.Gfx.MeasureString(" ", seg.GetFont()).Width + extra;

            var font = seg.GetFont();
            double y = baselineY;
            // Superscript and subscript move the baseline by part of the already reduced font
            // height. The line metrics were taken from that smaller font too.
            if (seg.Sup) y -= font.GetHeight() * 0.28;
            else if (seg.Sub) y += font.GetHeight() * 0.18;

            var brush = new XSolidBrush(seg.Color);
            r.Gfx.DrawString(seg.Text, font, brush, new XPoint(x, y));

            double textW = seg.Width;
            if (seg.Underline)
            {
                // Underline sits slightly below the baseline and strike-through above it. Both use
                // seg.Width, which AddSeg measured.
                double uy = y + font.GetHeight() * 0.08;
                // Pen width grows with the font size and is never thinner than 0.6 pt. Example: 12
                // pt gives 0.75 pt.
                r.Gfx.DrawLine(new XPen(seg.Color, Math.Max(0.6, seg.Size / 16)), x, uy, x + textW, uy);
            }
            if (seg.Strike)
            {
                double sy = y - font.GetHeight() * 0.26;
                r.Gfx.DrawLine(new XPen(seg.Color, Math.Max(0.6, seg.Size / 16)), x, sy, x + textW, sy);
            }

            x += textW;
        }
    }

    // ---------------- Таблицы ----------------
    private static void RenderTable(Table table, Renderer r)
    {
        // Column widths come from the table grid in twips and are converted to points.
        var gridCols = new List<double>();
        var tblGrid = table.GetFirstChild<TableGrid>();
        if (tblGrid != null)
        {
            foreach (var gc in tblGrid.Elements<GridColumn>())
                gridCols.Add(TwipsStrToPt(gc.Width?.Value));
        }
        // With no usable grid, the columns are split evenly by the cell count of the first row. An
        // empty table falls back to one full-width column.
        if (gridCols.Count == 0 || gridCols.Sum() <= 0)
        {
            // Равномерно
            var firstRow = table.Elements<TableRow>().FirstOrDefault();
            int n = firstRow == null ? 1 : firstRow.Elements<TableCell>().Count();
            gridCols = Enumerable.Repeat(r.ContentW / Math.Max(1, n), Math.Max(1, n)).ToList();
        }
        // Scales the columns so they fill the content width exactly. Example: a grid of 2000 +
        // 3000 twips (100 + 150 pt) on 467.75 pt gives a scale of 1.871, so 187.1 and 280.65 pt.
        double totalGrid = gridCols.Sum();
        double scale = r.ContentW / totalGrid;
        for (int i = 0; i < gridCols.Count; i++) gridCols[i] *= scale;

        // Each row is first laid out to find its height and only then drawn, because borders need
        // the final height before text is placed.
        foreach (var row in table.Elements<TableRow>())
        {
            var cells = row.Elements<TableCell>().ToList();

            // 1. Разложить ячейки на строки, чтобы понять высоту строки таблицы
            var cellLines = new List<List<Line>>();
            int cursorCol = 0;
            foreach (var cell in cells)
            {
                // Merged cells add up the widths of the grid columns they cover. A span past the
                // last column is cut off there.
                int span = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                double w = 0;
                for (int i = 0; i < span && cursorCol + i < gridCols.Count; i++)
                    w += gridCols[cursorCol + i];
                // Takes 4 pt of padding from each side for the text width, never less than 30 pt.
                w = Math.Max(30, w - 8);

                var cellBlocks = new List<Line>();
                // Only paragraphs in the cell are laid out, with no alignment, indentation or list
                // prefix. Nested tables in a cell are skipped.
                var cellParas = FlattenBlocks(cell).OfType<Paragraph>().ToList();
                if (cellParas.Count == 0)
                    cellBlocks.Add(new Line());
                foreach (var cp in cellParas)
                {
                    var inner = CollectSegs(cp, false, null);
                    if (inner.Count == 0) { cellBlocks.Add(new Line()); continue; }
                    cellBlocks.AddRange(WrapSegs(inner, null, w, 0, XParagraphAlignment.Left, r));
                }
                cellLines.Add(cellBlocks);
                cursorCol += span;
            }

            // Row height is the tallest cell's total line height at a fixed 1.15 spacing, plus 6
            // pt of padding, and at least 4 pt.
            double rowH = 4; // поля ячейки
            foreach (var cb in cellLines)
            {
                double h = 0;
                foreach (var ln in cb) h += Math.Max(ln.Ascent + ln.Descent, 4) * 1.15;
                rowH = Math.Max(rowH, h + 6);
            }
            // Caps the request at one page's content height, so a row taller than a page causes at
            // most one page break and is not moved again.
            r.EnsureSpace(Math.Min(rowH, r.BottomLimit - r.ContentY));

            // 2. Рамки ячеек и их текст
            double xStart = r.ContentX;
            double y0 = r.Y;
            var pen = new PdfSharpCore.Drawing.XPen(XColors.Black, 0.75);
            double x = xStart;
            int gridCol = 0;
            // Cells beyond the number of grid columns are not drawn, although they were laid out
            // above.
            for (int colIdx = 0; colIdx < cellLines.Count && colIdx < gridCols.Count; colIdx++)
            {
                int span = cells[colIdx].TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                double w = 0;
                for (int i = 0; i < span && gridCol + i < gridCols.Count; i++)
                    w += gridCols[gridCol + i];

                // Every cell gets a 0.75 pt black border of the full row height, so cells in one
                // row always line up.
                r.Gfx.DrawRectangle(pen, x, y0, w, rowH);

                double y = y0 + 3;
                {
                    foreach (var ln in cellLines[colIdx])
                    {
                        double lineH = Math.Max(ln.Ascent + ln.Descent, 4) * 1.15;
                        // рисуем в контексте ячейки
                        var saveX = r.ContentX;
                        // DrawLine positions text from r.ContentX, r.ContentW and r.Y, so these
                        // are swapped to the cell box for each line and then restored. Without the
                        // restore, later paragraphs would inherit the cell geometry.
                        var saveW = r.ContentW;
                        r.ContentX = x + 4;
                        r.ContentW = w - 8;
                        var savedY = r.Y;
                        r.Y = y;
                        // Empty lines are still counted in the height through y, even though
                        // nothing is drawn for them.
                        if (ln.Segs.Count > 0)
                            DrawLine(ln, r, 0, lineH, XParagraphAlignment.Left, 0, isFirst: true, isLast: true);
                        r.ContentX = saveX;
                        r.ContentW = saveW;
                        r.Y = savedY;
                        y += lineH;
                    }
                }
                x += w;
                gridCol += span;
            }
            // The row is drawn from the same y0, and only afterwards does r.Y move past it, so no
            // page break can occur in the middle of a row.
            r.Y += rowH;
        }
        // Leaves a fixed 6 pt gap after each table.
        r.Y += 6;
    }

    // ---------------- Модели вывода ----------------
    private sealed class Seg
    {
        public string Text = "";
        public string Family = DefaultFamily;
        public double Size = DefaultSizePt;
        public bool Bold, Italic, Underline, Strike, Sup, Sub;
        public XColor Color = XColors.Black;
        public double Width;
        public XFont? Font;
        /// <summary>
        /// Builds and caches the XFont on first use, so later style changes to this segment are
        /// ignored. Superscript and subscript use 70% of the size. Example: 12 pt becomes 8.4 pt.
        /// </summary>
        public XFont GetFont()
        {
            if (Font != null) return Font;
            var style = (Bold ? XFontStyle.Bold : 0) | (Italic ? XFontStyle.Italic : 0);
            double s = Size * ((Sup || Sub) ? 0.7 : 1.0);
            Font = new XFont(Family, s, style);
            return Font;
        }
    }

    /// <summary>
    /// One wrapped line: the segments in drawing order, their measured total width, and the tallest
    /// ascent and descent among them.
    /// </summary>
    private sealed class Line
    {
        public double Ascent, Descent, Width;
        public bool EndsWithBreak;
        public List<Seg> Segs = new();
        /// <summary>
        /// Parallel to Segs: entry i says whether a space is drawn before Segs[i]. Justification
        /// also counts these entries as gaps.
        /// </summary>
        public List<bool> SpaceBefore = new();
    }

    /// <summary>
    /// Shared, mutable layout state for one conversion. It is not meant to be shared across
    /// threads, and the table code changes its content box temporarily.
    /// </summary>
    private sealed class Renderer
    {
        public PdfDocument Doc = null!;
        /// <summary>
        /// Replaced on every NewPage, so any cached drawing state belongs to the current page only.
        /// </summary>
        public XGraphics Gfx = null!;
        public double PageW, PageH, ContentX, ContentY, ContentW, BottomLimit, Y;
        public readonly Dictionary<string, string> NumberFormats = new();
        public readonly Dictionary<string, int> Counters = new();
        /// <summary>
        /// LastNumId starts at -1, which matches no real list id, so the first numbered paragraph
        /// always starts its counter at 1.
        /// </summary>
        public int LastNumId = -1, LastIlvl;

        /// <summary>
        /// Adds a page with the section's size and moves the cursor back to the top margin. Margins
        /// and content width do not change between pages.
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
        /// Breaks the page only when the needed height would pass the bottom limit. Content taller
        /// than a whole page still overflows the new page.
        /// </summary>
        public void EnsureSpace(double needed)
        {
            if (Y + needed > BottomLimit) NewPage();
        }
    }

    // ---------------- Единицы ----------------
    private static double TwipsToPt(double twips) => twips / 20.0;

    /// <summary>
    /// Null, empty or unparsable strings become 0, so missing indents and spacing read as none.
    /// Example: "567" becomes 28.35 pt.
    /// </summary>
    private static double TwipsStrToPt(string? s)
    {
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return 0;
        return v / 20.0;
    }
}
