/*
 * Serves the service price list over HTTP: listing active services, reading a bundle's component
 * list, creating, updating and soft-deleting services, and importing prices from CSV or Excel.
 * Every write and file endpoint first asks PermissionService whether the caller, identified by the
 * NameIdentifier claim, holds "edit_price". Both Excel endpoints share static helpers that clean
 * cell text, pick header columns, recognise codes, prices and totals rows, and build normalized
 * matching keys. AnalyzeXlsx only reads the workbook and compares its rows with active services.
 * ImportXlsxReplace deactivates every service, upserts the file's rows and rebuilds all bundles
 * inside one database transaction.
 */
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.DTOs;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

/// <summary>
/// Every action requires an authenticated user; the edit actions also need the edit_price
/// permission, which is checked inside each call rather than by attribute.
/// </summary>
[ApiController]
[Route("api/selletor/services")]
[Authorize]
public class ServicesController : ControllerBase
{
    /// <summary>
    /// ImportXlsxReplace relies on this context's change tracker (Services.Local) to see services
    /// it has added but not yet saved.
    /// </summary>
    private readonly SelletorDbContext _db;
    /// <summary>
    /// Only the edit_price permission key is asked for in this controller.
    /// </summary>
    private readonly PermissionService _permissionService;

    public ServicesController(SelletorDbContext db, PermissionService permissionService)
    {
        _db = db;
        _permissionService = permissionService;
    }

    /// <summary>
    /// A missing or non-numeric NameIdentifier claim yields 0, and that 0 is passed to the
    /// permission check as it is.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    [HttpGet]
    public async Task<IActionResult> List()
    {
        // Only active services are returned, so soft-deleted services and services deactivated by
        // a replace import are hidden; whole entities are serialized.
        var data = await _db.Services
            .Where(s => s.IsActive)
            .OrderBy(s => s.Name)
            .ToListAsync();
        return Ok(data);
    }

    // Состав комплекса (услуг-компонентов) для услуги-комплекса.
    [HttpGet("{id}/bundle-items")]
    public async Task<IActionResult> GetBundleItems(Guid id)
    {
        // A service counts as a bundle only if a ServiceBundle row points at it; for any other id
        // an empty array comes back rather than 404.
        var bundle = await _db.ServiceBundles.AsNoTracking().FirstOrDefaultAsync(b => b.BundleServiceId == id);
        if (bundle == null)
            return Ok(Array.Empty<object>());

        // Code, name and price come from the current service row and quantity from the item; the
        // inner join drops items whose service row is gone, and SortOrder gives back the order
        // ImportXlsxReplace assigned.
        var items = await _db.ServiceBundleItems.AsNoTracking()
            .Join(_db.Services.AsNoTracking(),
                bi => bi.ServiceId,
                s => s.Id,
                (bi, s) => new { bi, s })
            .Where(x => x.bi.ServiceBundleId == bundle.Id)
            .OrderBy(x => x.bi.SortOrder)
            .Select(x => new
            {
                serviceId = x.s.Id,
                code = x.s.Code,
                name = x.s.Name,
                price = x.s.Price,
                quantity = x.bi.Quantity
            })
            .ToListAsync();

        return Ok(items);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateServiceRequest req)
    {
        // Create, update, delete and all imports share the single edit_price permission; Forbid
        // gives 403 to an authenticated user without it.
        var canEdit = await _permissionService.HasPermissionAsync(UserId, "edit_price");
        if (!canEdit)
            return Forbid();

        // A blank code is replaced by a deterministic one built from name and price, where a null
        // price hashes as 0; e.g. name "Комплекс Чекап" at 5000 hashes "комплекс чекап|5000" with
        // two decimals and gets the "KPLX-" prefix.
        var code = string.IsNullOrWhiteSpace(req.Code)
            ? GenerateAutoCode(req.Name, req.Price ?? 0)
            : req.Code;

        // New services start active; Price is stored exactly as sent, so it may stay null even
        // though the generated code used 0.
        var s = new Service
        {
            Code = code,
            Name = req.Name,
            Price = req.Price,
            DurationMinutes = req.DurationMinutes,
            Category = req.Category,
            IsActive = true
        };
        _db.Services.Add(s);
        await _db.SaveChangesAsync();
        return Ok(s);
    }

    /// <summary>
    /// The same name and price always give the same code, so re-importing an unchanged row without
    /// a code reproduces it; names starting with "Комплекс" in any case get "KPLX", all others
    /// "SRV".
    /// </summary>
    private static string GenerateAutoCode(string name, decimal price)
    {
        var prefix = name.Trim().StartsWith("Комплекс", StringComparison.OrdinalIgnoreCase) ? "KPLX" : "SRV";
        using var sha1 = SHA1.Create();
        // The name is trimmed and lowercased first, so "Массаж " and "массаж" at the same price
        // get one code; the two-decimal price text follows the current culture's decimal
        // separator.
        var raw = $"{NormalizeName(name)}|{price:F2}";
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = sha1.ComputeHash(bytes);
        var hex = Convert.ToHexString(hash);
        // A 20-byte SHA-1 digest gives 40 uppercase hex characters; only the first 10 are kept, so
        // a code is the prefix, a dash and 10 characters, e.g. 14 characters for "SRV-".
        return prefix + "-" + hex[..10];
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateServiceRequest req)
    {
        var canEdit = await _permissionService.HasPermissionAsync(UserId, "edit_price");
        if (!canEdit)
            return Forbid();

        // Partial update: a null field leaves the stored value alone, so no field can be cleared
        // to null here, while an empty string Code or Name is written as sent.
        var s = await _db.Services.FindAsync(id);
        if (s == null) return NotFound();
        if (req.Code != null) s.Code = req.Code;
        if (req.Name != null) s.Name = req.Name;
        // Price is nullable on the entity; the HasValue guard keeps an omitted price from wiping
        // the stored one.
        if (req.Price.HasValue) s.Price = req.Price;
        if (req.DurationMinutes.HasValue) s.DurationMinutes = req.DurationMinutes.Value;
        if (req.Category != null) s.Category = req.Category;
        if (req.IsActive.HasValue) s.IsActive = req.IsActive.Value;
        await _db.SaveChangesAsync();
        return Ok(s);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var canEdit = await _permissionService.HasPermissionAsync(UserId, "edit_price");
        if (!canEdit)
            return Forbid();

        // The row stays in the table with its bundle items, so GetBundleItems still lists it as a
        // component while List hides it.
        var s = await _db.Services.FindAsync(id);
        if (s == null) return NotFound();
        s.IsActive = false; // soft delete
        await _db.SaveChangesAsync();
        return NoContent();
    }

    [HttpPost("import-csv")]
    public async Task<IActionResult> ImportCsv(IFormFile file)
    {
        var canEdit = await _permissionService.HasPermissionAsync(UserId, "edit_price");
        if (!canEdit)
            return Forbid();

        if (file == null || file.Length == 0)
            return BadRequest(new { error = "No file" });

        // Lines are read one at a time; no header line is skipped, so a header such as
        // "name;price" fails the price parse and is dropped by the continue.
        using var reader = new StreamReader(file.OpenReadStream());
        var added = 0;
        while (await reader.ReadLineAsync() is { } line)
        {
            // Fields split on either ';' or ',' and are trimmed; empty fields are kept, so
            // positions stay fixed as name, price and optional code.
            var parts = line.Split(new[] { ';', ',' }, StringSplitOptions.TrimEntries);
            if (parts.Length >= 2)
            {
                var name = parts[0];
                // Prices parse with the invariant culture and any number style; a line whose
                // second field is not a number is skipped and not counted.
                if (!decimal.TryParse(parts.Length > 1 ? parts[1] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
                    continue;
                var code = parts.Length > 2 ? parts[2] : null;
                // Only name, price and the optional code are set; nothing is written until the
                // loop ends, so every parsed line goes in a single SaveChanges.
                _db.Services.Add(new Service { Name = name, Price = price, Code = code });
                added++;
            }
        }
        await _db.SaveChangesAsync();
        return Ok(new { message = $"Imported {added} services" });
    }

    [HttpPost("analyze-xlsx")]
    public async Task<IActionResult> AnalyzeXlsx(IFormFile file)
    {
        var canEdit = await _permissionService.HasPermissionAsync(UserId, "edit_price");
        if (!canEdit)
            return Forbid();

        if (file == null || file.Length == 0)
            return BadRequest(new { error = "No file" });

        // Nothing is written in this endpoint: every sheet is parsed into fileRows and then
        // compared with the active services.
        var fileRows = new List<object>();
        try
        {
            // Copying leaves the MemoryStream positioned at its end, so it is rewound to 0 before
            // ClosedXML opens the workbook from it.
            await using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;
            using var wb = new ClosedXML.Excel.XLWorkbook(ms);
            // This return runs inside the try, so a workbook with no sheets gets its own 400
            // message rather than the catch message.
            if (!wb.Worksheets.Any()) return BadRequest(new { error = "В файле нет листов" });

            foreach (var ws in wb.Worksheets)
            {
                // Bounds of the used range; an empty sheet falls back to row 1, and columns are
                // capped at 60 for every scan and for the hit arrays below.
                var firstRow = ws.FirstRowUsed()?.RowNumber() ?? 1;
                var lastRow = ws.LastRowUsed()?.RowNumber() ?? firstRow;
                var lastCol = Math.Min(ws.LastColumnUsed()?.ColumnNumber() ?? 60, 60);

                // headerRow 0 means data starts at row 1; codeCol stays null when no code header
                // is found, and codes are then searched across the whole row.
                var headerRow = 0;
                int? codeCol = null, nameCol = null, priceCol = null;

                // Ищем шапку в первых строках листа.
                for (var row = firstRow; row <= Math.Min(lastRow, firstRow + 60); row++)
                {
                    // At most 61 rows from the first used row and 80 used cells per row are
                    // examined; the first row holding both a name-like and a price-like header
                    // wins.
                    var cells = ws.Row(row).CellsUsed().Take(80).ToList();
                    if (cells.Count == 0) continue;

                    // Returns the column of the first cell, left to right, whose normalized text
                    // matches; it captures this row's cells, so it only applies to the current
                    // iteration.
                    int? FindHeaderColumn(Func<string, bool> pred)
                    {
                        foreach (var c in cells)
                        {
                            var t = Norm(c.GetString());
                            if (!string.IsNullOrWhiteSpace(t) && pred(t)) return c.Address.ColumnNumber;
                        }
                        return null;
                    }

                    // Name headers contain "наимен", "назван" or "услуга"; price headers contain
                    // "цен" or "стоим" or equal "price", all after Norm lowercasing.
                    var nCol = FindHeaderColumn(t => t.Contains("наимен") || t.Contains("назван") || t == "услуга" || t.Contains("услуга"));
                    var pCol = FindHeaderColumn(t => t.Contains("цен") || t.Contains("стоим") || t == "price");
                    // Both columns are required; the code column is optional and looked up only
                    // once the header row is fixed.
                    if (nCol == null || pCol == null) continue;

                    headerRow = row;
                    nameCol = nCol;
                    priceCol = pCol;
                    codeCol = FindHeaderColumn(t => t.Contains("код") || t == "code");
                    break;
                }

                // Эвристический fallback: ищем колонки с наибольшим числом цен и названий (без заголовков).
                if (nameCol == null || priceCol == null)
                {
                    // Without headers, each column is scored up to row 1500 (an absolute row
                    // number): a cell is a price hit when it parses to a positive number, a name
                    // hit when it has 3 or more characters with a letter and is not a totals
                    // label.
                    var sampleRows = Math.Min(lastRow, 1500);
                    // Arrays are sized lastCol + 1 so indexes match 1-based column numbers; slot 0
                    // is never used.
                    var priceHits = new int[lastCol + 1];
                    var nameHits = new int[lastCol + 1];
                    for (var row = firstRow; row <= sampleRows; row++)
                    {
                        var r = ws.Row(row);
                        for (var col = 1; col <= lastCol; col++)
                        {
                            var cell = r.Cell(col);
                            if (TryGetPrice(cell, out var p) && p > 0) priceHits[col]++;
                            var t = (cell.GetString() ?? "").Trim();
                            if (t.Length >= 3 && HasLetters(t) && !IsTotalsLabel(t)) nameHits[col]++;
                        }
                    }

                    // Only a strictly greater count replaces the best, so ties keep the leftmost
                    // column.
                    var bestPriceCol = 0;
                    var bestPriceCount = 0;
                    for (var c = 1; c <= lastCol; c++)
                    {
                        if (priceHits[c] > bestPriceCount)
                        {
                            bestPriceCount = priceHits[c];
                            bestPriceCol = c;
                        }
                    }
                    // Here continue moves on to the next worksheet, so a sheet with fewer than 10
                    // price cells yields no rows at all.
                    if (bestPriceCol == 0 || bestPriceCount < 10)
                        continue;

                    // The name column must differ from the chosen price column and also needs at
                    // least 10 hits, or the sheet is skipped.
                    var bestNameCol = 0;
                    var bestNameCount = 0;
                    for (var c = 1; c <= lastCol; c++)
                    {
                        if (c == bestPriceCol) continue;
                        if (nameHits[c] > bestNameCount)
                        {
                            bestNameCount = nameHits[c];
                            bestNameCol = c;
                        }
                    }
                    if (bestNameCol == 0 || bestNameCount < 10)
                        continue;

                    // After this fallback codeCol is still null, so codes come only from the
                    // row-wide search below.
                    nameCol = bestNameCol;
                    priceCol = bestPriceCol;
                    // Шапки нет — данные начинаются с первой строки.
                    headerRow = 0;
                }

                // nameCol and priceCol are non-null here because every path that fails to set both
                // ends in continue.
                for (var row = headerRow + 1; row <= lastRow; row++)
                {
                    var r = ws.Row(row);
                    var name = (r.Cell(nameCol.Value).GetString() ?? "").Trim();
                    // Names without a letter, such as section numbers, and totals rows are skipped
                    // before any price is parsed.
                    if (string.IsNullOrWhiteSpace(name) || !HasLetters(name) || IsTotalsLabel(name))
                        continue;

                    decimal price = 0;
                    // Приоритет: выбранная колонка цены. Иначе — первое положительное число в строке, исключая имя.
                    var ok = TryGetPrice(r.Cell(priceCol.Value), out price);
                    if (!ok)
                    {
                        for (var c = 1; c <= lastCol; c++)
                        {
                            if (c == nameCol.Value) continue;
                            if (TryGetPrice(r.Cell(c), out var p) && p > 0)
                            {
                                price = p;
                                ok = true;
                                break;
                            }
                        }
                    }
                    // Rows with no usable price anywhere are left out of the preview.
                    if (!ok)
                        continue;

                    // The code column's text is used only if it is code-shaped; otherwise the
                    // first code-shaped cell from column 1 wins, which may be the name column
                    // itself when it holds just a code.
                    string? code = null;
                    if (codeCol != null)
                    {
                        var codeText = (r.Cell(codeCol.Value).GetString() ?? "").Trim();
                        if (LooksLikeCode(codeText))
                            code = codeText;
                    }
                    if (code == null)
                    {
                        for (var c = 1; c <= lastCol; c++)
                        {
                            var t = (r.Cell(c).GetString() ?? "").Trim();
                            if (LooksLikeCode(t)) { code = t; break; }
                        }
                    }

                    // code keeps the text as it appeared, while codeNorm is the form used for
                    // grouping and matching below.
                    fileRows.Add(new
                    {
                        sheet = ws.Name,
                        row,
                        code,
                        codeNorm = string.IsNullOrWhiteSpace(code) ? null : NormalizeCode(code),
                        name,
                        price
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception while opening or reading the workbook becomes a 400 carrying the
            // exception message.
            return BadRequest(new { error = "Ошибка чтения XLSX: " + ex.Message });
        }

        // Only active services are compared, so a row matching only a soft-deleted service is
        // reported as not found.
        var existing = await _db.Services.AsNoTracking().Where(s => s.IsActive).ToListAsync();

        // Индексы для матчинга существующих услуг
        var byCode = existing
            .Where(s => !string.IsNullOrWhiteSpace(s.Code))
            .GroupBy(s => NormalizeCode(s.Code!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Both indexes group by the normalized code or the trimmed lowercased name,
        // case-insensitively, and keep lists because several services may share a key.
        var byName = existing
            .GroupBy(s => NormalizeName(s.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Casting to dynamic lets the anonymous row objects be read back by property name, bound
        // at runtime. The duplicate report then groups rows by codeNorm and keeps codes seen with
        // more than one distinct price or name (names compared case-insensitively), largest groups
        // first, with up to 20 sample rows each.
        var fileItems = fileRows.Cast<dynamic>().ToList();

        // Коды, которые встречаются в файле с разными ценами или наименованиями.
        var duplicatesInFile = fileItems
            .Where(x => x.codeNorm != null && ((string)x.codeNorm).Length > 0)
            .GroupBy(x => (string)x.codeNorm, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                code = g.Key,
                count = g.Count(),
                prices = g.Select(x => (decimal)x.price).Distinct().ToList(),
                names = g.Select(x => (string)x.name).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                sample = g.Select(x => new { sheet = x.sheet, row = x.row, code = x.code, name = x.name, price = x.price }).Take(20).ToList()
            })
            .Where(x => x.prices.Count > 1 || x.names.Count > 1)
            .OrderByDescending(x => x.count)
            .ToList();

        // A coded row whose code matches no active service goes to matchedByName when a service
        // shares its name, else to notFound; an uncoded row is reported only when its name is
        // unknown, and rows whose names match are not listed.
        var notFound = new List<object>();
        var matchedByName = new List<object>();
        var priceChanged = new List<object>();

        foreach (var fr in fileItems)
        {
            var nameKey = NormalizeName((string)fr.name);
            var codeNorm = (string)fr.codeNorm;
            if (!string.IsNullOrWhiteSpace(codeNorm))
            {
                if (!byCode.TryGetValue(codeNorm, out var sameCode) || sameCode.Count == 0)
                {
                    if (byName.TryGetValue(nameKey, out var sameName) && sameName.Count > 0)
                    {
                        matchedByName.Add(new
                        {
                            sheet = fr.sheet, row = fr.row,
                            code = fr.code, name = fr.name, price = fr.price,
                            candidates = sameName.Select(s => new { s.Id, s.Code, s.Name, s.Price }).ToList()
                        });
                    }
                    else
                    {
                        notFound.Add(new { sheet = fr.sheet, row = fr.row, code = fr.code, name = fr.name, price = fr.price });
                    }
                }
                else
                {
                    // For a known code, the first same-code service with a stored price differing
                    // from the file price by more than 0.0001 is reported once and the loop stops;
                    // services without a price are passed over, and equal prices report nothing.
                    foreach (var s in sameCode)
                    {
                        if (!s.Price.HasValue) continue;
                        if (Math.Abs(s.Price.Value - (decimal)fr.price) > 0.0001m)
                        {
                            priceChanged.Add(new
                            {
                                code = s.Code,
                                name = s.Name,
                                currentPrice = s.Price,
                                filePrice = fr.price,
                                sheet = fr.sheet,
                                row = fr.row
                            });
                            break;
                        }
                    }
                }
            }
            else if (!byName.ContainsKey(nameKey))
            {
                notFound.Add(new { sheet = fr.sheet, row = fr.row, code = (string?)null, name = fr.name, price = fr.price });
            }
        }

        // Существующие услуги без кода, для которых в файле есть строка с тем же наименованием и кодом.
        var codelessMatched = new List<object>();
        // Reverse check: an active service without a code is listed when the file has a coded row
        // with the same normalized name, with up to 5 such rows shown as candidates.
        foreach (var svc in existing.Where(s => string.IsNullOrWhiteSpace(s.Code)))
        {
            var nk = NormalizeName(svc.Name);
            var hits = fileItems
                .Where(x => NormalizeName((string)x.name) == nk && x.codeNorm != null)
                .Take(5)
                .ToList();
            if (hits.Count == 0) continue;

            codelessMatched.Add(new
            {
                id = svc.Id,
                name = svc.Name,
                price = svc.Price,
                fileMatches = hits.Select(x => new { sheet = x.sheet, row = x.row, code = x.code, price = x.price }).ToList()
            });
        }

        // Counts cover the full lists, but only priceChanged is cut to 200 entries in the body.
        return Ok(new
        {
            fileRows = fileItems.Count,
            existingTotal = existing.Count,
            duplicatesCount = duplicatesInFile.Count,
            notFoundCount = notFound.Count,
            matchedByNameCount = matchedByName.Count,
            codelessMatchedCount = codelessMatched.Count,
            priceChangedCount = priceChanged.Count,
            duplicatesInsideFile = duplicatesInFile,
            notFound,
            matchedByName,
            codelessMatched,
            priceChanged = priceChanged.Take(200).ToList()
        });
    }

    /// <summary>
    /// Полная замена прайса из Excel: все старые услуги помечаются как неактивные,
    /// затем импортируются/обновляются строки из файла по коду или совпадению наименования и цены.
    /// </summary>
    [HttpPost("import-xlsx-replace")]
    public async Task<IActionResult> ImportXlsxReplace(IFormFile file)
    {
        var canEdit = await _permissionService.HasPermissionAsync(UserId, "edit_price");
        if (!canEdit)
            return Forbid();

        if (file == null || file.Length == 0)
            return BadRequest(new { error = "No file" });

        // Validation problems carry the sheet row number; any of them rejects the whole import
        // before the database is touched.
        var errors = new List<(int Row, string Reason)>();
        // Rows from all sheets; Row is the sheet's own row number, so rows from different sheets
        // can share it.
        var rows = new List<(int Row, string? Code, string Name, decimal Price, string? Category, int? DurationMinutes)>();
        // Counts rows dropped by the exact dedup key further down.
        var duplicatesSkipped = 0;
        var duplicatesOverwritten = 0;

        // Комплексы: услуга-комплекс содержит список услуг-компонентов.
        // Строка с «комплекс» в наименовании и ценой — заголовок комплекса, строки ниже — его компоненты до следующего заголовка.
        var bundleDefs = new List<(string ParentName, decimal? ParentPrice, List<(string? Code, string Name)> Components)>();

        try
        {
            await using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;
            using var wb = new ClosedXML.Excel.XLWorkbook(ms);
            if (!wb.Worksheets.Any())
                return BadRequest(new { error = "В файле нет листов" });

            // Дедупликация внутри файла: одинаковые код/название/цена/категория/длительность берём один раз.
            var seenRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var ws in wb.Worksheets)
            {
                var firstRow = ws.FirstRowUsed()?.RowNumber() ?? 1;
                var lastRow = ws.LastRowUsed()?.RowNumber() ?? firstRow;
                var lastCol = Math.Min(ws.LastColumnUsed()?.ColumnNumber() ?? 60, 60);

                // Starting at -1 lets the first row with both headers win even if no data rows
                // follow it.
                var bestDataRows = -1;
                var headerRow = 0;
                int? codeCol = null;
                var nameCol = 0;
                var priceCol = 0;
                int? categoryCol = null, durationCol = null;

                // Шапку выбираем по числу строк с данными под ней: иногда первые строки — служебные.
                for (var row = firstRow; row <= Math.Min(lastRow, firstRow + 50); row++)
                {
                    // Up to 51 candidate rows are scored: a row with both a name and a price
                    // header counts how many of the next 25 rows have a lettered name and a price
                    // of zero or more, and the highest count wins, the earliest row on ties.
                    var cells = ws.Row(row).CellsUsed().Take(80).ToList();
                    if (cells.Count == 0) continue;

                    // "код" weighs 2 and an exact "code" 1, so the Russian header is preferred
                    // when both exist.
                    var cCol = FindBestHeaderColumn(cells, t => t.Contains("код") || t == "code", t => t.Contains("код") ? 2 : 1);
                    // Headers containing "№" or "номер" are rejected so a numbering column is not
                    // taken for names; "наимен" or "назван" weighs 3, exactly "услуга" 2, other
                    // text with "услуга" 1.
                    var nCol = FindBestHeaderColumn(cells,
                        t => (t.Contains("наимен") || t.Contains("назван") || t == "услуга" || t.Contains("услуга")) && !t.Contains("№") && !t.Contains("номер"),
                        t => t.Contains("наимен") || t.Contains("назван") ? 3 : t == "услуга" ? 2 : 1);
                    // Price headers weigh 2 with "цен" and 1 for "стоим" or "price".
                    var pCol = FindBestHeaderColumn(cells, t => t.Contains("цен") || t.Contains("стоим") || t == "price", t => t.Contains("цен") ? 2 : 1);
                    if (nCol == null || pCol == null) continue;

                    var dataRows = 0;
                    for (var dataRow = row + 1; dataRow <= Math.Min(lastRow, row + 25); dataRow++)
                    {
                        var text = ws.Row(dataRow).Cell(nCol.Value).GetString()?.Trim() ?? "";
                        // A data row counts when the name cell has a letter and the price cell
                        // parses to zero or more.
                        if (HasLetters(text) && TryGetPrice(ws.Row(dataRow).Cell(pCol.Value), out var p) && p >= 0)
                            dataRows++;
                    }

                    if (dataRows > bestDataRows)
                    {
                        bestDataRows = dataRows;
                        headerRow = row;
                        codeCol = cCol;
                        nameCol = nCol.Value;
                        priceCol = pCol.Value;
                        // Category and duration columns are looked up only for a winning header
                        // row; duration matches "длит", any text with "мин", or "duration",
                        // preferring "длит".
                        categoryCol = FindBestHeaderColumn(cells, t => t.Contains("катег") || t.Contains("раздел") || t == "category", t => t.Contains("катег") ? 2 : 1);
                        durationCol = FindBestHeaderColumn(cells, t => t.Contains("длит") || t.Contains("мин") || t == "duration", t => t.Contains("длит") ? 2 : 1);
                    }
                }

                // Если подходящей шапки нет — ищем колонки с максимумом цен и названий.
                if (bestDataRows < 3)
                {
                    // When even the best header has fewer than 3 data rows below it, columns are
                    // picked by counts sampled from row 1 up to row 2000; this replaces any header
                    // found, and data then starts at row 1.
                    var sampleRows = Math.Min(lastRow, 2000);
                    var priceHits = new int[lastCol + 1];
                    var nameHits = new int[lastCol + 1];
                    var codeHits = new int[lastCol + 1];
                    for (var row = 1; row <= sampleRows; row++)
                    {
                        var r = ws.Row(row);
                        for (var col = 1; col <= lastCol; col++)
                        {
                            var cell = r.Cell(col);
                            if (TryGetPrice(cell, out var p) && p > 0) priceHits[col]++;
                            var t = (cell.GetString() ?? "").Trim();
                            if (t.Length >= 3 && HasLetters(t)) nameHits[col]++;
                            // Code hits count code-shaped cells per column.
                            if (LooksLikeCode(t) && !IsTotalsLabel(t)) codeHits[col]++;
                        }
                    }
                    var bestPriceCol = 0; var bestPriceCnt = 0;
                    for (var c = 1; c <= lastCol; c++) if (priceHits[c] > bestPriceCnt) { bestPriceCnt = priceHits[c]; bestPriceCol = c; }
                    // As in AnalyzeXlsx, fewer than 10 price or name hits skips the whole sheet,
                    // including its bundle detection below.
                    if (bestPriceCol == 0 || bestPriceCnt < 10) continue;
                    var bestNameCol = 0; var bestNameCnt = 0;
                    for (var c = 1; c <= lastCol; c++) if (c != bestPriceCol && nameHits[c] > bestNameCnt) { bestNameCnt = nameHits[c]; bestNameCol = c; }
                    if (bestNameCol == 0 || bestNameCnt < 10) continue;
                    int? bestCodeCol = null; var bestCodeCnt = 0;
                    // The code column must differ from the price and name columns, ties go to the
                    // leftmost, and it is used only with at least 10 hits.
                    for (var c = 1; c <= lastCol; c++) if (c != bestPriceCol && c != bestNameCol && codeHits[c] > bestCodeCnt) { bestCodeCnt = codeHits[c]; bestCodeCol = c; }
                    headerRow = 0;
                    codeCol = bestCodeCnt < 10 ? null : bestCodeCol;
                    nameCol = bestNameCol;
                    priceCol = bestPriceCol;
                    // Fallback sheets have no category or duration columns.
                    categoryCol = null;
                    durationCol = null;
                }

                for (var row = headerRow + 1; row <= lastRow; row++)
                {
                    var r = ws.Row(row);
                    if (r == null) continue;

                    // Code cells are read as displayed text, so a numeric code cell yields what
                    // the sheet shows rather than its raw value.
                    var codeText = codeCol != null ? r.Cell(codeCol.Value).GetFormattedString() : "";
                    var nameText = r.Cell(nameCol).GetString();

                    string? code = string.IsNullOrWhiteSpace(codeText) ? null : CleanCellText(codeText);
                    // Non-breaking spaces become spaces and whitespace runs collapse, so the split
                    // at the first space below sees one clean separator.
                    var name = CleanCellText(nameText);

                    // Код может стоять в начале наименования: «A01.02.003 Приём ...».
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        // Example: "A01.02.003 Приём терапевта" splits at the first space;
                        // "A01.02.003" matches the code pattern, so it becomes the code and the
                        // name becomes "Приём терапевта". A name that is only a code leaves the
                        // name empty and the row is dropped later.
                        var space = name.IndexOf(' ');
                        var firstToken = space < 0 ? name : name.Substring(0, space);
                        if (LooksLikeCode(firstToken))
                        {
                            code = firstToken;
                            name = space < 0 ? "" : name.Substring(space + 1).Trim();
                        }
                    }
                    // Still without a valid code, every other cell is scanned left to right and
                    // the first code-shaped one wins; the name column is skipped.
                    if (string.IsNullOrWhiteSpace(code) || !LooksLikeCode(code))
                    {
                        for (var c = 1; c <= lastCol; c++)
                        {
                            if (c == nameCol) continue;
                            var t = CleanCellText(r.Cell(c).GetFormattedString());
                            if (LooksLikeCode(t))
                            {
                                code = t.Trim();
                                break;
                            }
                        }
                    }

                    // ok tells whether the chosen price column parsed; the value may be zero or
                    // negative and is checked further down.
                    var ok = TryGetPrice(r.Cell(priceCol), out var price);

                    string? category = categoryCol != null ? CleanCellText(r.Cell(categoryCol.Value).GetString()) : null;
                    if (string.IsNullOrWhiteSpace(category))
                        category = null;

                    int? durationMinutes = null;
                    if (durationCol != null)
                    {
                        var durCell = r.Cell(durationCol.Value);
                        // Numeric cells are read as int; text must be a plain integer after
                        // cleaning, so "30 мин" gives no duration.
                        if (durCell.DataType == ClosedXML.Excel.XLDataType.Number)
                            durationMinutes = durCell.GetValue<int>();
                        else if (int.TryParse(CleanCellText(durCell.GetString()), out var d))
                            durationMinutes = d;
                    }

                    var isEmpty = string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name) && !ok;

                    // Отбрасываем пустые строки, заголовки без букв и итоги.
                    if (isEmpty || string.IsNullOrWhiteSpace(name) || !HasLetters(name) || IsTotalsLabel(name))
                        continue;

                    // Over-long names and categories are recorded as errors rather than skipped,
                    // and any error rejects the whole file.
                    if (name.Length > 300)
                    {
                        errors.Add((row, $"{ws.Name}: Наименование слишком длинное (макс 300 символов)"));
                        continue;
                    }

                    // A code that fails the pattern after all searches is dropped, not reported.
                    if (code != null && !LooksLikeCode(code))
                        code = null;

                    if (category != null && category.Length > 100)
                    {
                        errors.Add((row, $"{ws.Name}: Категория слишком длинная (макс 100 символов)"));
                        continue;
                    }

                    // The fallback scan skips the name and code columns and accepts positive
                    // numbers only.
                    if (!ok)
                    {
                        // Цена может стоять не в выбранной колонке "цена" — берём первое положительное число в строке.
                        for (var c = 1; c <= lastCol; c++)
                        {
                            if (c == nameCol || c == codeCol) continue;
                            if (TryGetPrice(r.Cell(c), out var p) && p > 0)
                            {
                                price = p;
                                ok = true;
                                break;
                            }
                        }
                    }
                    if (!ok)
                        continue;

                    // A negative price can only come from the chosen price column, since the
                    // fallback takes positive values only; it is an error that rejects the file.
                    if (price < 0)
                    {
                        errors.Add((row, $"{ws.Name}: Некорректная цена"));
                        continue;
                    }

                    // The key joins normalized code, lowercased name, price with two decimals,
                    // lowercased category and duration (0 when missing); e.g. "A01.1 | Массаж |
                    // 1500" on two sheets keeps one row and adds one to duplicatesSkipped.
                    var codeKey = string.IsNullOrWhiteSpace(code) ? "" : NormalizeCode(code.Trim());
                    var dedupKey = $"{codeKey}|{name.ToLowerInvariant()}|{price:F2}|{(category ?? "").ToLowerInvariant()}|{(durationMinutes ?? 0)}";
                    if (!seenRows.Add(dedupKey))
                    {
                        duplicatesSkipped++;
                        continue;
                    }

                    // The cleaned code text is stored; normalization is applied only when keys are
                    // built.
                    rows.Add((row, string.IsNullOrWhiteSpace(code) ? null : code, name, price, category, durationMinutes));
                }

                // Определяем комплексы на листе: заголовок комплекса с ценой + строки-компоненты ниже до следующего заголовка.
                string? bundleHeaderName = null;
                // A second pass over the same sheet builds bundle definitions: the current
                // header's name, price and component list carry over from row to row until the
                // next header or the end of the sheet.
                decimal? bundleHeaderPrice = null;
                List<(string? Code, string Name)>? bundleComponents = null;

                // This pass runs from row 1 to the last used row regardless of the header row,
                // reusing the name column chosen above.
                var bundleLastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
                var bundleMaxCols = Math.Min(ws.LastColumnUsed()?.ColumnNumber() ?? 60, 60);

                // A header has a lettered, non-totals name containing "комплекс" in any case, plus
                // at least one positive number anywhere in the first 60 columns.
                bool IsBundleHeader(ClosedXML.Excel.IXLRow row, string nameText)
                {
                    if (string.IsNullOrWhiteSpace(nameText)) return false;
                    if (!HasLetters(nameText)) return false;
                    if (!nameText.ToLowerInvariant().Contains("комплекс")) return false;
                    if (IsTotalsLabel(nameText)) return false;
                    for (var col = 1; col <= bundleMaxCols; col++)
                    {
                        if (TryGetPrice(row.Cell(col), out var p) && p > 0) return true;
                    }
                    return false;
                }

                for (var row = 1; row <= bundleLastRow; row++)
                {
                    var r = ws.Row(row);
                    var name = CleanCellText(r.Cell(nameCol).GetString());

                    if (IsBundleHeader(r, name))
                    {
                        // Завершаем предыдущий комплекс
                        if (!string.IsNullOrWhiteSpace(bundleHeaderName) && bundleComponents != null && bundleComponents.Count > 0)
                            bundleDefs.Add((bundleHeaderName, bundleHeaderPrice, bundleComponents));

                        bundleHeaderName = name.Trim();
                        bundleHeaderPrice = null;
                        // The header price is the first positive number from column 1, which need
                        // not be the price column.
                        for (var col = 1; col <= bundleMaxCols; col++)
                        {
                            if (TryGetPrice(r.Cell(col), out var p) && p > 0)
                            {
                                bundleHeaderPrice = p;
                                break;
                            }
                        }
                        bundleComponents = new List<(string? Code, string Name)>();
                        continue;
                    }

                    // Rows before the first header are not components of anything.
                    if (string.IsNullOrWhiteSpace(bundleHeaderName) || bundleComponents == null)
                        continue;

                    // Разделы и итоги компонентами не считаем.
                    var nl = name.ToLowerInvariant();
                    // Totals, names starting with "входящ" and the three exact section headings
                    // are not components.
                    if (string.IsNullOrWhiteSpace(name) || IsTotalsLabel(name)
                        || nl.StartsWith("входящие") || nl.StartsWith("входящ")
                        || nl == "консультации"
                        || nl == "инструментальные исследования"
                        || nl == "клинико-лабораторные исследования")
                        continue;

                    // The component code is the first code-shaped cell anywhere in the row, name
                    // column included. Without a code, a name counts only when longer than 10
                    // characters and containing "(" or at least two words: "Общий анализ крови"
                    // qualifies, "Терапевт" does not.
                    string? compCode = null;
                    for (var col = 1; col <= bundleMaxCols; col++)
                    {
                        var t = CleanCellText(r.Cell(col).GetString());
                        if (LooksLikeCode(t))
                        {
                            compCode = t.Trim();
                            break;
                        }
                    }

                    // Компонент — строка с кодом или с достаточно содержательным наименованием.
                    if (!string.IsNullOrWhiteSpace(compCode)
                        || (name.Length > 10 && (name.Contains("(") || name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2)))
                        bundleComponents.Add((string.IsNullOrWhiteSpace(compCode) ? null : compCode, name));
                }

                // завершаем последний комплекс на листе
                if (!string.IsNullOrWhiteSpace(bundleHeaderName) && bundleComponents != null && bundleComponents.Count > 0)
                    bundleDefs.Add((bundleHeaderName, bundleHeaderPrice, bundleComponents));
            }

            // Схлопываем дубли внутри файла: среди строк с одинаковыми названием/ценой/категорией/длительностью
            // оставляем строки с кодом, если такие есть.
            var collapsedRows = new List<(int Row, string? Code, string Name, decimal Price, string? Category, int? DurationMinutes)>();
            // Rows equal in lowercased name, price, category and duration are grouped regardless
            // of code; if any has a code only the coded rows stay (several if codes differ),
            // otherwise the group is kept as is. E.g. "Массаж 1500" without code beside "A01.1
            // Массаж 1500" keeps only the coded row.
            foreach (var grp in rows.GroupBy(x => MakeCollapseKey(x.Name, x.Price, x.Category, x.DurationMinutes), StringComparer.OrdinalIgnoreCase))
            {
                var hasCode = grp.Any(x => !string.IsNullOrWhiteSpace(x.Code));
                if (hasCode)
                    collapsedRows.AddRange(grp.Where(x => !string.IsNullOrWhiteSpace(x.Code)));
                else
                    collapsedRows.AddRange(grp);
            }

            rows = collapsedRows;
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = "Ошибка чтения XLSX: " + ex.Message });
        }

        // Without this check an empty parse would go on to deactivate every service.
        if (rows.Count == 0)
            return BadRequest(new { error = "В файле не найдено строк с услугами" });
        // Errors are checked only after every sheet is parsed, so the response lists up to 200
        // problems plus the total count.
        if (errors.Count > 0)
            return BadRequest(new
            {
                error = "Файл содержит ошибки",
                problems = errors.Take(200).Select(e => new { row = e.Row, reason = e.Reason }).ToList(),
                totalProblems = errors.Count
            });

        // One transaction covers the rest; any exception rolls it back and returns 500, so a
        // failed import leaves services and bundles as they were.
        await using var tx = await _db.Database.BeginTransactionAsync();
        try
        {
            // All services are loaded and tracked, inactive ones too, and each is deactivated;
            // every file row then reactivates the service it matches or adds a new one, so
            // services absent from the file end up inactive.
            var existing = await _db.Services.ToListAsync();
            foreach (var s in existing) s.IsActive = false;

            // Лист без колонок категории или длительности не различает по ним услуги и не стирает их
            var fileHasCategory = rows.Any(r => r.Category != null);
            // With no category (or duration) anywhere in the file, existing services are keyed
            // with an empty category (or 0 duration), matching the keys built for the file's rows.
            var fileHasDuration = rows.Any(r => r.DurationMinutes != null);

            var byCode = new Dictionary<string, Service>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, Service>(StringComparer.OrdinalIgnoreCase);
            // Each service is indexed under a code+name+price+category+duration key and a
            // name+price+category+duration key; on a collision the first service loaded keeps the
            // slot.
            foreach (var s in existing)
            {
                var codeNorm = string.IsNullOrWhiteSpace(s.Code) ? "" : NormalizeCode(s.Code!);
                var nameK = NormalizeName(s.Name ?? "");
                var catK = fileHasCategory ? NormalizeName(s.Category ?? "") : "";
                var durK = fileHasDuration ? s.DurationMinutes : 0;
                // Example: code "а01.1" with a Cyrillic а, name " Массаж ", price 1500, no
                // category column and duration 30 gives the parts "A01.1", "массаж", 1500 with two
                // decimals, "" and 30.
                var byCodeKey = MakeKey(codeNorm, nameK, s.Price ?? 0, catK, durK);
                var byNameKey = MakeNameKey(nameK, s.Price ?? 0, catK, durK);
                if (!byCode.ContainsKey(byCodeKey)) byCode[byCodeKey] = s;
                if (!byName.ContainsKey(byNameKey)) byName[byNameKey] = s;
            }

            var updated = 0;
            var added = 0;

            foreach (var r in rows)
            {
                var codeNorm = string.IsNullOrWhiteSpace(r.Code) ? "" : NormalizeCode(r.Code!);
                var nameKey = NormalizeName(r.Name);
                var catKey = NormalizeName(r.Category ?? "");
                var durKey = r.DurationMinutes ?? 0;

                var byCodeMatchKey = MakeKey(codeNorm, nameKey, r.Price, catKey, durKey);
                var byNameMatchKey = MakeNameKey(nameKey, r.Price, catKey, durKey);

                // A coded row matches only when code, name, price, category and duration all
                // agree, so the same code with a new price creates a new service rather than
                // updating; an uncoded row matches on the name key.
                Service? match = null;
                if (!string.IsNullOrWhiteSpace(r.Code))
                    byCode.TryGetValue(byCodeMatchKey, out match);
                else
                    byName.TryGetValue(byNameMatchKey, out match);

                if (match == null)
                {
                    // Unmatched rows become new tracked services, written only at the final
                    // SaveChangesAsync.
                    match = new Service();
                    _db.Services.Add(match);
                    added++;
                }
                else
                {
                    updated++;
                }

                // The code is the file's code, else the matched service's code, else a generated
                // "SRV-" or "KPLX-" code from name and price, so every imported service ends with
                // a code.
                var excelCode = string.IsNullOrWhiteSpace(r.Code) ? null : r.Code!.Trim();
                if (string.IsNullOrWhiteSpace(excelCode))
                {
                    if (!string.IsNullOrWhiteSpace(match.Code))
                        excelCode = match.Code!.Trim();
                    else
                        excelCode = GenerateAutoCode(r.Name, r.Price);
                }

                match.Code = excelCode;
                match.Name = r.Name.Trim();
                match.Price = r.Price;
                // Category is overwritten, null included, only when some row in the file has a
                // category; duration is written only when this row has one.
                if (fileHasCategory) match.Category = r.Category;
                if (r.DurationMinutes.HasValue) match.DurationMinutes = r.DurationMinutes.Value;
                match.IsActive = true;
            }

            // The change tracker now holds the loaded services plus the new unsaved ones; only
            // those reactivated or added by this import are indexed, by normalized name and by
            // normalized code, for resolving bundles.
            var byNameMulti = _db.Services.Local
                .Where(s => s.IsActive)
                .GroupBy(s => NormalizeName(s.Name ?? ""), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var byCodeNormMulti = _db.Services.Local
                .Where(s => s.IsActive && !string.IsNullOrWhiteSpace(s.Code))
                .GroupBy(s => NormalizeCode(s.Code!), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Пересобираем состав комплексов из Excel: удаляем все существующие комплексы и их компоненты, затем создаём по файлу.
            var existingItems = await _db.ServiceBundleItems.ToListAsync();
            // Every bundle item and bundle is marked for removal, including bundles whose parent
            // is not in the file; only this file's definitions are rebuilt.
            if (existingItems.Count > 0)
                _db.ServiceBundleItems.RemoveRange(existingItems);
            var existingBundles = await _db.ServiceBundles.ToListAsync();
            if (existingBundles.Count > 0)
                _db.ServiceBundles.RemoveRange(existingBundles);

            // Храним созданные комплексы, чтобы один раз создавать запись и только дозаполнять состав.
            var createdBundles = new Dictionary<Guid, ServiceBundle>();
            // Keyed by parent service Id: definitions resolving to the same parent share one
            // bundle, the member set blocks repeated components and the sort counter continues
            // between definitions.
            var createdBundleMembers = new Dictionary<Guid, HashSet<Guid>>();
            var createdBundleMemberSort = new Dictionary<Guid, int>();

            foreach (var def in bundleDefs)
            {
                // A definition whose header name matches no imported service is dropped.
                var parentNameKey = NormalizeName(def.ParentName.Trim());
                if (!byNameMulti.TryGetValue(parentNameKey, out var parentCandidates) || parentCandidates.Count == 0)
                    continue;

                Service? parent = null;
                // With a header price, the same-name service priced within 0.0001 of it is the
                // parent; otherwise, or with no header price, the most expensive same-name service
                // is taken, a null price counting as 0.
                if (def.ParentPrice is not null)
                {
                    parent = parentCandidates
                        .FirstOrDefault(x => x.Price.HasValue && Math.Abs(x.Price.Value - def.ParentPrice.Value) < 0.0001m);
                    parent ??= parentCandidates.OrderByDescending(x => x.Price ?? 0).First();
                }
                else
                {
                    parent = parentCandidates.OrderByDescending(x => x.Price ?? 0).First();
                }

                if (!createdBundles.TryGetValue(parent.Id, out var bundle))
                {
                    bundle = new ServiceBundle
                    {
                        BundleServiceId = parent.Id,
                        BundleService = parent,
                        BundleName = parent.Name
                    };
                    _db.ServiceBundles.Add(bundle);
                    createdBundles[parent.Id] = bundle;
                    createdBundleMembers[parent.Id] = new HashSet<Guid>();
                    createdBundleMemberSort[parent.Id] = 0;
                }

                var members = createdBundleMembers[parent.Id];
                var sort = createdBundleMemberSort[parent.Id];

                foreach (var comp in def.Components)
                {
                    // 1) по коду, если есть
                    Service? child = null;
                    // A code match comes first, preferring a same-code service with the same
                    // normalized name and otherwise the first in the group.
                    if (!string.IsNullOrWhiteSpace(comp.Code))
                    {
                        var codeNormComp = NormalizeCode(comp.Code);
                        if (byCodeNormMulti.TryGetValue(codeNormComp, out var sameCode) && sameCode.Count > 0)
                        {
                            // Сопоставляем по коду, но предпочитаем совпадение имени
                            var nameKey = NormalizeName(comp.Name);
                            child = sameCode.FirstOrDefault(x => NormalizeName(x.Name ?? "") == nameKey) ?? sameCode[0];
                        }
                    }

                    // 2) по имени — при нескольких кандидатах берём самый дорогой
                    if (child is null)
                    {
                        // Without a code match, the most expensive same-name service is used;
                        // components that resolve to nothing are skipped.
                        var nameKey = NormalizeName(comp.Name.Trim());
                        if (byNameMulti.TryGetValue(nameKey, out var sameName) && sameName.Count > 0)
                            child = sameName.OrderByDescending(x => x.Price ?? 0).First();
                    }

                    if (child is null) continue;
                    // HashSet.Add returns false for a service already in this bundle, so each
                    // component appears once, always with quantity 1.
                    if (!members.Add(child.Id)) continue;

                    // SortOrder follows the order components appear in the file, which
                    // GetBundleItems uses when listing them.
                    _db.ServiceBundleItems.Add(new ServiceBundleItem
                    {
                        ServiceBundleId = bundle.Id,
                        ServiceBundle = bundle,
                        ServiceId = child.Id,
                        Service = child,
                        Quantity = 1,
                        SortOrder = sort++
                    });
                }

                // The advanced counter is stored back so a later definition for the same parent
                // appends after these items.
                createdBundleMemberSort[parent.Id] = sort;
            }

            // This counts every service still inactive after matching, including those that were
            // already inactive before the import.
            var deactivated = existing.Count(s => !s.IsActive);

            // One SaveChanges writes deactivations, updates, inserts, bundle removals and new
            // bundles; activeNow is read afterwards inside the transaction, so it reflects the new
            // state.
            await _db.SaveChangesAsync();

            var activeNow = await _db.Services.CountAsync(s => s.IsActive);
            await tx.CommitAsync();

            return Ok(new
            {
                message = "Прайс полностью заменён",
                totalInFile = rows.Count,
                added,
                updated,
                deactivated,
                activeNow,
                duplicatesSkippedInside = duplicatesSkipped,
                duplicatesOverwrittenInside = duplicatesOverwritten
            });
        }
        catch (Exception ex)
        {
            // The error text from the exception is returned with status 500 after all of this
            // import's writes are undone.
            await tx.RollbackAsync();
            return StatusCode(500, new { error = "Ошибка импорта: " + ex.Message });
        }
    }

    /// <summary>
    /// Used for header and totals matching; unlike CleanCellText it does not collapse inner
    /// whitespace runs.
    /// </summary>
    static string Norm(string? v) => (v ?? "").Trim().ToLowerInvariant().Replace("\u00A0", " ");

    // Текст ячейки: NBSP → пробел, пробельные последовательности схлопываются в один пробел.
    private static string CleanCellText(string? v)
    {
        var s = (v ?? "").Replace("\u00A0", " ");
        // \s matches tabs and line breaks too, so a wrapped cell becomes one line of single-spaced
        // words.
        return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
    }

    // Колонка шапки с наибольшим весом среди подходящих заголовков (при равенстве — первая).
    private static int? FindBestHeaderColumn(
        IEnumerable<ClosedXML.Excel.IXLCell> headerCells,
        Func<string, bool> predicate,
        Func<string, int> weight)
    {
        // int.MinValue lets the first match always win initially; the strict > keeps the leftmost
        // of equal weights. Example: headers "Услуга" (2) and "Наименование услуги" (3) pick the
        // second; no match returns null.
        int? bestCol = null;
        var bestWeight = int.MinValue;
        foreach (var cell in headerCells)
        {
            var text = Norm(cell.GetString());
            if (string.IsNullOrWhiteSpace(text) || !predicate(text)) continue;
            var w = weight(text);
            if (w > bestWeight)
            {
                bestCol = cell.Address.ColumnNumber;
                bestWeight = w;
            }
        }
        return bestCol;
    }

    /// <summary>
    /// At least one Latin or Cyrillic letter is needed; digits, punctuation and spaces alone do not
    /// count.
    /// </summary>
    private static bool HasLetters(string? s) => System.Text.RegularExpressions.Regex.IsMatch(s ?? "", @"[A-Za-zА-Яа-яЁё]");

    /// <summary>
    /// Matches "итого" or "всего" alone or followed by a space, in any case; "Итого:" does not
    /// match because the colon follows directly.
    /// </summary>
    private static bool IsTotalsLabel(string? s)
    {
        var t = Norm(s);
        return t == "итого" || t.StartsWith("итого ")
            || t == "всего" || t.StartsWith("всего ");
    }

    // Код в прайсе: буквы с цифрами или цифровые группы через точку (с необязательным буквенным префиксом).
    private static bool LooksLikeCode(string? s)
    {
        var t = (s ?? "").Trim();
        if (string.IsNullOrWhiteSpace(t)) return false;
        if (t.Length > 50) return false;
        if (t.Contains(' ')) return false;
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^[A-Za-z]{1,6}\d{1,6}$")) return true;
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^[A-Za-zА-Яа-яЁё]{0,3}\d{1,3}(\.\d{1,3}){1,6}([.-]\d{1,3})?$")) return true;
        return false;
    }

    /// <summary>
    /// Numeric cells are read directly; if that throws, the text path is tried. Text parses first
    /// with ru-RU, then invariant after spaces are removed: "1500,50" gives 1500.50 on the first
    /// attempt, "1500.50" fails ru-RU and succeeds on the second. Signs are allowed, so text can
    /// give a negative price.
    /// </summary>
    private static bool TryGetPrice(ClosedXML.Excel.IXLCell cell, out decimal price)
    {
        try
        {
            if (cell.DataType == ClosedXML.Excel.XLDataType.Number)
            {
                price = cell.GetValue<decimal>();
                return true;
            }
        }
        catch
        {
        }

        var raw = (cell.GetString() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw)) { price = 0; return false; }
        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out price)) return true;
        if (decimal.TryParse(raw.Replace(" ", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out price)) return true;
        return false;
    }

    private static string NormalizeCode(string code)
    {
        // Blank input gives an empty string, which callers treat as no code.
        if (string.IsNullOrWhiteSpace(code)) return "";
        // Пробелы убираем, кириллические буквы, похожие на латинские, приводим к латинице.
        var s = code.Trim().Replace(" ", "");
        // Cyrillic look-alikes map to Latin and the result is uppercased, so "а01.1" typed with a
        // Cyrillic а and "A01.1" share the key "A01.1"; other Cyrillic letters stay as they are.
        return s
            .Replace('А', 'A').Replace('В', 'B').Replace('С', 'C').Replace('Е', 'E')
            .Replace('Н', 'H').Replace('К', 'K').Replace('М', 'M').Replace('О', 'O')
            .Replace('Р', 'P').Replace('Т', 'T').Replace('Х', 'X').Replace('У', 'Y')
            .Replace('а', 'A').Replace('в', 'B').Replace('с', 'C').Replace('е', 'E')
            .Replace('н', 'H').Replace('к', 'K').Replace('м', 'M').Replace('о', 'O')
            .Replace('р', 'P').Replace('т', 'T').Replace('х', 'X').Replace('у', 'Y')
            .ToUpperInvariant();
    }

    /// <summary>
    /// Inner spaces are not collapsed, so "Массаж  спины" with two spaces and "Массаж спины" are
    /// different keys.
    /// </summary>
    private static string NormalizeName(string name)
        => (name ?? "").Trim().Replace("\u00A0", " ").ToLowerInvariant();

    /// <summary>
    /// The dedup key without the code; name and category are lowercased here but neither trimmed
    /// nor normalized further.
    /// </summary>
    private static string MakeCollapseKey(string name, decimal price, string? category, int? durationMinutes)
        => $"{name.ToLowerInvariant()}|{price:F2}|{(category ?? "").ToLowerInvariant()}|{(durationMinutes ?? 0)}";

    /// <summary>
    /// Price is formatted with two decimals, so 1500 and 1500.00 produce the same key part; a
    /// missing duration is passed in as 0.
    /// </summary>
    private static string MakeKey(string codeNorm, string nameKey, decimal price, string catKey, int durationMinutes)
        => $"{codeNorm}|{nameKey}|{price:F2}|{catKey}|{durationMinutes}";

    /// <summary>
    /// The code-free variant of MakeKey, used for uncoded rows.
    /// </summary>
    private static string MakeNameKey(string nameKey, decimal price, string catKey, int durationMinutes)
        => $"{nameKey}|{price:F2}|{catKey}|{durationMinutes}";
}
