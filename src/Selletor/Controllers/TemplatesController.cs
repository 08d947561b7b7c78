/*
 * Serves document templates over HTTP by merging the built-in HTML files in the Templates folder
 * under the current directory with rows in the DocumentTemplates table, matched by file name. A
 * row overrides the disk file of the same name. Get prefers the row's HTML, converts its stored
 * Word bytes to HTML when that HTML is blank, and otherwise falls back to the file on disk. Save,
 * ResetToDefault, Create and UploadWord first check the caller's "manage_refs" permission. Create
 * and UploadWord store Word bytes with empty Content, while Save stores HTML. PDF previews pass
 * through the conversion service twice, HTML to DOCX and then DOCX to PDF.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor/templates")]
[Authorize]
public class TemplatesController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly PermissionService _permissionService;
    private readonly IxdezoConversionService _conv;
    private readonly TemplateDocxService _templateDocx;
    private const string DocxMime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    public TemplatesController(
        SelletorDbContext db,
        PermissionService permissionService,
        IxdezoConversionService conv,
        TemplateDocxService templateDocx)
    {
        _db = db;
        _permissionService = permissionService;
        _conv = conv;
        _templateDocx = templateDocx;
    }

    /// <summary>
    /// A missing or non-numeric NameIdentifier claim yields 0, and that id is what the permission
    /// checks receive.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    [HttpGet]
    public async Task<IActionResult> List()
    {
        // Builds the combined catalogue: disk names and database names are unioned and sorted, and
        // each entry is tagged with whether it has a row (customized), a disk file (builtIn), or
        // both.
        var templatesDir = Path.Combine(Directory.GetCurrentDirectory(), "Templates");
        var fileNames = Directory.Exists(templatesDir)
            ? Directory.GetFiles(templatesDir, "*.html")
                .Select(Path.GetFileName)
                .Where(f => !string.IsNullOrEmpty(f))
                .ToList()
            : new List<string?>();

        var customTemplates = await _db.DocumentTemplates
            .Select(t => new { t.FileName, t.Title })
            .ToListAsync();
        var customized = customTemplates.Select(t => t.FileName).ToList();
        // GroupBy keeps ToDictionary from throwing if a file name appears in more than one row;
        // the first row's title wins.
        var titles = customTemplates
            .GroupBy(t => t.FileName)
            .ToDictionary(g => g.Key, g => g.First().Title);

        var defaultSet = new HashSet<string>(fileNames!);
        var result = fileNames
            .Union(customized)
            .Distinct()
            .OrderBy(x => x)
            .Select(name =>
            {
                // For custom templates the shown docType is the stored title when one is set, but
                // label is still built from the parsed docType.
                ParseTemplateName(name!, out var dept, out var docType, out var serviceLabel, out var isCustom);
                var hasTitle = titles.TryGetValue(name!, out var t) && !string.IsNullOrWhiteSpace(t);
                var title = hasTitle ? t : null;
                var displayDocType = isCustom && title != null ? title : docType;
                return new
                {
                    fileName = name,
                    customized = customized.Contains(name!),
                    builtIn = defaultSet.Contains(name!),
                    isCustom,
                    title,
                    departmentKey = dept,
                    docType = displayDocType,
                    serviceLabel,
                    label = FormatLabel(dept, docType, serviceLabel)
                };
            });

        return Ok(result);
    }

    /// <summary>
    /// Worked examples: "paid-contract-adults-act.html" gives Медицинские / Взрослые / Акт;
    /// "social-contract-mobile-children-consents.html" gives Социальные / Мобильная служба (дети) /
    /// Согласия; "paid-contract-ids2.html" gives Медицинские / Из карты пациента / ИДС-2;
    /// "custom-my-form.html" is custom with docType "my-form".
    /// </summary>
    static void ParseTemplateName(string name, out string dept, out string docType, out string serviceLabel, out bool isCustom)
    {
        isCustom = false;
        var isSocial = name.StartsWith("social-contract-");
        var isPaid = name.StartsWith("paid-contract-");
        if (!isSocial && !isPaid)
        {
            isCustom = true;
            dept = "Пользовательские";
            serviceLabel = "Прочие";
            var displayId = name;
            // Names without either contract prefix are treated as user templates; the "custom-"
            // prefix and ".html" suffix are stripped only for display.
            if (displayId.StartsWith("custom-")) displayId = displayId["custom-".Length..];
            if (displayId.EndsWith(".html")) displayId = displayId[..^".html".Length];
            // A name such as "custom-.html" strips to nothing, so the full file name is shown
            // instead.
            docType = string.IsNullOrWhiteSpace(displayId) ? name : displayId;
            return;
        }

        serviceLabel = isSocial ? "Социальные" : "Медицинские";
        var rest = isSocial ? name["social-contract-".Length..] : name["paid-contract-".Length..];
        rest = rest.EndsWith(".html") ? rest[..^5] : rest;

        // The two-word mobile departments are matched before the generic split; otherwise
        // "mobile-adults-act" would split into dept "mobile" with doc type "adults-act".
        if (rest.StartsWith("mobile-adults-"))
        {
            dept = "Мобильная служба (взрослые)";
            docType = MapDocType(rest["mobile-adults-".Length..]);
            return;
        }
        if (rest.StartsWith("mobile-children-"))
        {
            dept = "Мобильная служба (дети)";
            docType = MapDocType(rest["mobile-children-".Length..]);
            return;
        }
        // Splitting into at most two parts keeps later hyphens in the doc type, so
        // "adults-photo-video" maps to dept Взрослые and doc type Фото/видео.
        var parts = rest.Split('-', 2);
        var knownDepts = new[] { "adults", "children", "mobile" };
        if (parts.Length == 2 && Array.Exists(knownDepts, d => d == parts[0]))
        {
            dept = parts[0] switch { "adults" => "Взрослые", "children" => "Дети", "mobile" => "Мобильная служба", _ => parts[0] };
            docType = MapDocType(parts[1]);
            return;
        }
        // Reached when there is no hyphen or the first segment is not a known department; e.g.
        // "paid-contract-other-x.html" gives dept Из карты пациента and doc type "other-x".
        dept = "Из карты пациента";
        docType = rest switch { "consent" => "Перс. данные", "ids" => "ИДС", "ids2" => "ИДС-2", "photo-video" => "Фото/видео", _ => rest };
    }

    static string FormatLabel(string dept, string docType, string serviceLabel) =>
        $"{serviceLabel} · {dept} · {docType}";

    /// <summary>
    /// Unknown keys are returned unchanged, so new doc types still appear under their raw name.
    /// </summary>
    static string MapDocType(string raw) => raw switch
    {
        "contract" => "Договор",
        "act" => "Акт",
        "consents" => "Согласия",
        "medcard" => "Медкарта",
        "consent" => "Перс. данные",
        "ids" => "ИДС",
        "ids2" => "ИДС-2",
        "photo-video" => "Фото/видео",
        _ => raw
    };

    [HttpGet("{fileName}")]
    public async Task<IActionResult> Get(string fileName)
    {
        // The file name is the lookup key for FindAsync.
        var tpl = await _db.DocumentTemplates.FindAsync(fileName);
        if (tpl != null)
        {
            var html = tpl.Content;
            // Word bytes are converted only when Content is blank, which is the state Create and
            // UploadWord leave behind.
            if (string.IsNullOrWhiteSpace(html) && tpl.DocxData is { Length: > 0 })
            {
                try
                {
                    using var ms = new MemoryStream(tpl.DocxData);
                    html = Ixdezo.Api.Services.DocxHtmlConverter.DocxToHtml(ms);
                }
                catch (Exception ex)
                {
                    // A conversion failure returns 500 rather than falling back to the disk file.
                    return StatusCode(500, new { error = $"Ошибка чтения шаблона Word: {ex.Message}" });
                }
            }
            // A row with neither HTML nor Word data falls through to the disk file.
            if (!string.IsNullOrWhiteSpace(html))
                return Ok(new { fileName = tpl.FileName, content = html, updatedAt = tpl.UpdatedAt });
        }
        // Path.GetFileName keeps only the last segment of the route value, so the disk lookup
        // stays inside the Templates folder.
        string filePath = Path.Combine(Directory.GetCurrentDirectory(), "Templates", Path.GetFileName(fileName));
        if (!System.IO.File.Exists(filePath)) return NotFound(new { error = "Шаблон не найден" });
        string content = await System.IO.File.ReadAllTextAsync(filePath);
        // For disk templates, updatedAt is the file's last write time in UTC.
        return Ok(new { fileName, content, updatedAt = System.IO.File.GetLastWriteTimeUtc(filePath) });
    }

    [HttpPost("preview-pdf")]
    public async Task<IActionResult> PreviewPdf([FromBody] TemplateUpdateRequest model)
    {
        if (string.IsNullOrWhiteSpace(model.Content))
            return BadRequest(new { error = "Пустой шаблон" });
        // Fragments from the editor are wrapped into a full document before conversion.
        var html = EnsureHtmlDocument(model.Content);
        try
        {
            byte[] htmlBytes = System.Text.Encoding.UTF8.GetBytes(html);
            byte[] docxBytes = await _conv.ConvertAsync(htmlBytes, "html", "docx");
            byte[] pdfBytes = await _conv.ConvertAsync(docxBytes, "docx", "pdf");
            return File(pdfBytes, "application/pdf", "template-preview.pdf");
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = $"Ошибка предпросмотра PDF: {ex.Message}" });
        }
    }

    static string EnsureHtmlDocument(string html)
    {
        // A case-insensitive substring test for "<html" counts as a full document; anything else
        // is wrapped in a minimal page with a UTF-8 charset declaration.
        if (html.Contains("<html", StringComparison.OrdinalIgnoreCase)) return html;
        return "<!DOCTYPE html>\n<html>\n<head>\n  <meta charset=\"utf-8\" />\n</head>\n<body>\n" + html + "\n</body>\n</html>";
    }

    [HttpPut("{fileName}")]
    public async Task<IActionResult> Save(string fileName, [FromBody] TemplateUpdateRequest model)
    {
        // Creates the row if none exists, otherwise overwrites Content and the timestamp, and
        // returns the stored entity.
        if (!await _permissionService.HasPermissionAsync(UserId, "manage_refs")) return Forbid();
        var tpl = await _db.DocumentTemplates.FindAsync(fileName);
        if (tpl == null)
        {
            tpl = new DocumentTemplate { FileName = fileName, Content = model.Content, UpdatedAt = DateTime.UtcNow };
            _db.DocumentTemplates.Add(tpl);
        }
        else
        {
            tpl.Content = model.Content;
            tpl.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync();
        return Ok(tpl);
    }

    [HttpDelete("{fileName}")]
    public async Task<IActionResult> ResetToDefault(string fileName)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "manage_refs")) return Forbid();
        // Removing the row makes List and Get fall back to the disk file; the call returns 204
        // even when there was no row.
        var tpl = await _db.DocumentTemplates.FindAsync(fileName);
        if (tpl != null)
        {
            _db.DocumentTemplates.Remove(tpl);
            await _db.SaveChangesAsync();
        }
        return NoContent();
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] TemplateCreateRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "manage_refs")) return Forbid();
        var title = string.IsNullOrWhiteSpace(req.Title) ? null : req.Title.Trim();
        string fileName;
        // Slot mode derives the name from service, department and doc type: Service "social",
        // DepartmentKey "adults", DocType "act" gives "social-contract-adults-act.html"; any other
        // Service gives the "paid-contract-" prefix, and an empty department gives e.g.
        // "paid-contract-consent.html".
        if (string.Equals(req.Mode, "slot", StringComparison.OrdinalIgnoreCase))
        {
            var prefix = (string.Equals(req.Service, "social", StringComparison.OrdinalIgnoreCase) ? "social-contract-" : "paid-contract-");
            var dept = (req.DepartmentKey ?? "").Trim();
            var doc = (req.DocType ?? "").Trim();
            if (string.IsNullOrEmpty(doc))
                return BadRequest(new { error = "Не указан тип документа" });
            fileName = string.IsNullOrEmpty(dept)
                ? $"{prefix}{doc}.html"
                : $"{prefix}{dept}-{doc}.html";
        }
        else
        {
            // Custom mode needs a title; the slug comes from its Latin letters and digits only, so
            // an all-Cyrillic title falls back to "custom-template.html".
            if (string.IsNullOrWhiteSpace(title))
                return BadRequest(new { error = "Укажите название шаблона" });
            var slug = Slugify(title);
            if (string.IsNullOrEmpty(slug)) slug = "template";
            fileName = $"custom-{slug}.html";
        }

        // A name counts as taken if either a row or a disk file already has it.
        var exists = await _db.DocumentTemplates.AnyAsync(t => t.FileName == fileName)
            | System.IO.File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Templates", fileName));
        if (exists)
        {
            // Slot names identify a fixed slot and are refused with 409; custom names get a
            // numeric suffix instead, trying "custom-template-2.html", then "-3", and so on until
            // a free name is found.
            if (string.Equals(req.Mode, "slot", StringComparison.OrdinalIgnoreCase))
                return Conflict(new { error = "Такой шаблон уже существует" });
            var baseName = fileName[..^".html".Length];
            for (int n = 2; ; n++)
            {
                var candidate = $"{baseName}-{n}.html";
                var candidateExists = await _db.DocumentTemplates.AnyAsync(t => t.FileName == candidate)
                    || System.IO.File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Templates", candidate));
                if (!candidateExists) { fileName = candidate; break; }
            }
        }

        byte[] docxData;
        try
        {
            if (!string.IsNullOrWhiteSpace(req.CopyFromFileName))
            {
                // Copies the Word form of an existing template; a FileNotFoundException from this
                // call is reported as a missing source.
                docxData = await _templateDocx.GetTemplateDocxAsync(req.CopyFromFileName);
            }
            else
            {
                // The title is HTML-encoded before it goes into the heading; the default heading
                // is used only in slot mode, the one path where title can still be null.
                var safeTitle = System.Net.WebUtility.HtmlEncode(title ?? "Новый шаблон");
                var html = EnsureHtmlDocument("<h1>" + safeTitle + "</h1><p></p>");
                docxData = await _conv.ConvertAsync(System.Text.Encoding.UTF8.GetBytes(html), "html", "docx");
            }
        }
        catch (FileNotFoundException)
        {
            return BadRequest(new { error = "Исходный шаблон для копирования не найден" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = $"Ошибка создания шаблона: {ex.Message}" });
        }
        // Content is left empty so Get will render the new template from DocxData.
        var tpl = new DocumentTemplate
        {
            FileName = fileName,
            DocxData = docxData,
            Content = "",
            Title = title,
            UpdatedAt = DateTime.UtcNow
        };
        _db.DocumentTemplates.Add(tpl);
        await _db.SaveChangesAsync();
        return Ok(new { fileName = tpl.FileName, title = tpl.Title, updatedAt = tpl.UpdatedAt });
    }

    /// <summary>
    /// Lowercases the trimmed input, keeps a–z and 0–9, and collapses each run of other characters
    /// into one dash, adding no dash before the first kept character. Example: "Договор ABC 12!"
    /// becomes "abc-12", since the Cyrillic word and the space come before any kept character and
    /// the "!" dash is trimmed.
    /// </summary>
    static string Slugify(string input)
    {
        var sb = new System.Text.StringBuilder();
        var prevDash = false;
        var s = input.Trim().ToLowerInvariant();
        foreach (var ch in s)
        {
            bool latin = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
            if (latin)
            {
                sb.Append(ch);
                prevDash = false;
            }
            else if (!prevDash && sb.Length > 0)
            {
                sb.Append('-');
                prevDash = true;
            }
        }
        return sb.ToString().Trim('-');
    }

    [HttpGet("{fileName}/download")]
    public async Task<IActionResult> Download(string fileName)
    {
        try
        {
            var data = await _templateDocx.GetTemplateDocxAsync(fileName);
            // The download name swaps the extension, so "custom-x.html" downloads as
            // "custom-x.docx".
            var downloadName = System.IO.Path.GetFileNameWithoutExtension(fileName) + ".docx";
            return File(data, DocxMime, downloadName);
        }
        catch (FileNotFoundException)
        {
            return NotFound(new { error = "Шаблон не найден" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = $"Ошибка скачивания: {ex.Message}" });
        }
    }

    [HttpPost("{fileName}/upload-word")]
    public async Task<IActionResult> UploadWord(string fileName, IFormFile file)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "manage_refs")) return Forbid();
        if (file == null || file.Length == 0)
            return BadRequest(new { error = "Файл не выбран" });
        // Only the client-supplied extension is checked; .doc gets its own message telling the
        // user to resave as .docx.
        var ext = System.IO.Path.GetExtension(file.FileName).TrimStart('.').ToLowerInvariant();
        if (ext == "doc")
            return BadRequest(new { error = "Формат .doc (Word 97-2003) не поддерживается. Пересохраните файл как .docx." });
        if (ext != "docx")
            return BadRequest(new { error = "Поддерживаются только файлы Word (.docx)" });
        byte[] bytes;
        // The whole upload is buffered in memory before being stored.
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            bytes = ms.ToArray();
        }
        try
        {
            var tpl = await _db.DocumentTemplates.FindAsync(fileName);
            if (tpl == null)
            {
                tpl = new DocumentTemplate
                {
                    FileName = fileName,
                    DocxData = bytes,
                    Content = "",
                    UpdatedAt = DateTime.UtcNow
                };
                _db.DocumentTemplates.Add(tpl);
            }
            else
            {
                tpl.DocxData = bytes;
                // Clearing Content makes Get convert the newly uploaded Word data instead of
                // returning HTML saved earlier.
                tpl.Content = "";
                tpl.UpdatedAt = DateTime.UtcNow;
            }
            await _db.SaveChangesAsync();
            return Ok(new { fileName = tpl.FileName, updatedAt = tpl.UpdatedAt });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = $"Ошибка загрузки Word: {ex.Message}" });
        }
    }

    public class TemplateUpdateRequest { public string Content { get; set; } = ""; }

    /// <summary>
    /// Request body for Create; when omitted, Mode is "custom" and Service is "paid".
    /// </summary>
    public class TemplateCreateRequest
    {
        public string Mode { get; set; } = "custom";
        public string Service { get; set; } = "paid";
        public string? DepartmentKey { get; set; }
        public string? DocType { get; set; }
        public string? Title { get; set; }
        public string? CopyFromFileName { get; set; }
    }
}
