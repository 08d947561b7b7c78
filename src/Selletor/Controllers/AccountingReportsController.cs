/*
 * Handles department accounting statements (PDFs and photos): it accepts uploads, stores them on
 * disk, and lists, downloads, deletes and exports them, with a coverage matrix of which
 * departments uploaded for which dates. Each upload writes the file under
 * uploads/accounting-reports/{departmentId}/{yyyy-MM-dd}/ and saves a database row whose FilePath
 * is relative to the uploads folder. Download, Delete and ExportZip rebuild the disk location from
 * that relative path. Every action checks a permission first, and the mutating and reading actions
 * write an audit entry.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

/// <summary>
/// PDF-выписки и фото выписок отделений.
/// Файлы принимаются, хранятся на диске и отдаются по запросу.
/// </summary>
[ApiController]
[Route("api/selletor/accounting-reports")]
[Authorize]
public class AccountingReportsController : ControllerBase
{
    private readonly SelletorDbContext _db;
    /// <summary>
    /// Second database context, used here only to look up the uploader's full name during Upload.
    /// </summary>
    private readonly Ixdezo.Api.Data.AppDbContext _gz;
    private readonly PermissionService _permissionService;
    private readonly AuditService _audit;

    /// <summary>
    /// Compared against the lower-cased extension, so ".PDF" and ".Jpg" are accepted.
    /// </summary>
    private static readonly string[] AllowedExtensions = { ".pdf", ".jpg", ".jpeg", ".png" };
    /// <summary>
    /// 30 * 1024 * 1024 = 31,457,280 bytes; a file of exactly this size passes because the check is
    /// strictly greater-than.
    /// </summary>
    private const long MaxFileSize = 30 * 1024 * 1024; // 30 MB

    public AccountingReportsController(
        SelletorDbContext db,
        Ixdezo.Api.Data.AppDbContext gz,
        PermissionService permissionService,
        AuditService audit)
    {
        _db = db;
        _gz = gz;
        _permissionService = permissionService;
        _audit = audit;
    }

    /// <summary>
    /// Yields 0 when the NameIdentifier claim is missing or not an integer, and that 0 is passed to
    /// permission checks and audit calls.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;
    /// <summary>
    /// Prefers the "fullName" claim, then the identity name, then the literal "Unknown".
    /// </summary>
    private string UserName => User.FindFirstValue("fullName") ?? User.Identity?.Name ?? "Unknown";
    private string? ClientIp => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// Strips the platform's invalid file-name characters, then removes ".." and trims; "a..b.pdf"
    /// becomes "ab.pdf". Only the stored OriginalFileName is cleaned this way; the on-disk name is
    /// a GUID.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var clean = new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray());
        return clean.Replace("..", "").Trim();
    }

    /// <summary>
    /// Creates the folder on every call if needed, so callers can rely on it existing.
    /// </summary>
    private static string StorageRoot()
    {
        var root = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "accounting-reports");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>Список выписок с фильтрами. Без файлового содержимого.</summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate,
        [FromQuery] Guid? departmentId)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_accounting_reports")) return Forbid();

        // No tracking is needed because the rows are only serialized and returned.
        var query = _db.AccountingReports.AsNoTracking().AsQueryable();

        if (startDate.HasValue)
        {
            // Dates are reduced to midnight UTC to match how Upload normalizes ReportDate, so the
            // end filter at midnight still includes reports for the end day itself.
            var from = DateTime.SpecifyKind(startDate.Value.Date, DateTimeKind.Utc);
            query = query.Where(r => r.ReportDate >= from);
        }
        if (endDate.HasValue)
        {
            var to = DateTime.SpecifyKind(endDate.Value.Date, DateTimeKind.Utc);
            query = query.Where(r => r.ReportDate <= to);
        }
        if (departmentId.HasValue)
            query = query.Where(r => r.DepartmentId == departmentId.Value);

        // Newest dates first; reports on the same date are grouped by department id.
        var reports = await query
            .OrderByDescending(r => r.ReportDate)
            .ThenBy(r => r.DepartmentId)
            .ToListAsync();

        return Ok(reports);
    }

    /// <summary>Загрузка PDF/фото выписки. Multipart: file, departmentId, reportDate, notes?</summary>
    [HttpPost("upload")]
    public async Task<IActionResult> Upload(
        [FromForm] IFormFile file,
        [FromForm] Guid departmentId,
        [FromForm] DateTime reportDate,
        [FromForm] string? notes)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "upload_accounting_reports")) return Forbid();

        // A null file and a zero-length file are both rejected with the same message.
        if (file == null || file.Length == 0)
            return BadRequest(new { error = "Файл не выбран" });
        if (file.Length > MaxFileSize)
            return BadRequest(new { error = "Файл слишком большой. Максимальный размер: 30MB" });

        // Only the extension of the client-supplied name is checked, not the file's content.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!AllowedExtensions.Contains(extension))
            return BadRequest(new { error = "Недопустимый формат файла. Разрешены: .pdf, .jpg, .jpeg, .png" });

        var dept = await _db.Departments.FindAsync(departmentId);
        if (dept == null)
            return BadRequest(new { error = "Отделение не найдено" });

        // Drops the time of day and marks the value as UTC, so every report for a given day gets
        // the same ReportDate. List, Missing and ExportZip depend on this when they compare
        // ReportDate to whole days.
        var normalizedDate = DateTime.SpecifyKind(reportDate.Date, DateTimeKind.Utc);

        var dir = Path.Combine(StorageRoot(), departmentId.ToString(), normalizedDate.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(dir);

        // A fresh GUID name means two uploads with the same original name never overwrite each
        // other on disk.
        var storedName = $"{Guid.NewGuid()}{extension}";
        var fullPath = Path.Combine(dir, storedName);

        // The file is written to disk before the database row is saved.
        await using (var fs = new FileStream(fullPath, FileMode.Create))
            await file.CopyToAsync(fs);

        // Stored relative to the uploads folder with forward slashes, e.g.
        // "accounting-reports/{departmentId}/{yyyy-MM-dd}/{guid}.pdf"; Download, Delete and
        // ExportZip prefix it with the uploads directory.
        var relativePath = Path.Combine("accounting-reports", departmentId.ToString(),
            normalizedDate.ToString("yyyy-MM-dd"), storedName).Replace("\\", "/");

        // If no user row matches, UploadedByName falls back to the claim-based UserName.
        var user = await _gz.Users.FindAsync(UserId);

        var report = new AccountingReport
        {
            DepartmentId = departmentId,
            ReportDate = normalizedDate,
            FileName = storedName,
            OriginalFileName = SanitizeFileName(file.FileName),
            FilePath = relativePath,
            FileSize = file.Length,
            ContentType = file.ContentType,
            UploadedById = UserId,
            UploadedByName = user?.FullName ?? UserName,
            UploadedAt = DateTime.UtcNow,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes,
        };

        _db.AccountingReports.Add(report);
        await _db.SaveChangesAsync();

        // Logged after SaveChangesAsync, with the report's Id as the entity key and the department
        // name, date and byte size as details.
        await _audit.LogAsync(UserId, UserName, "UPLOAD", "AccountingReport", report.Id.ToString(),
            report.OriginalFileName,
            $"Department={dept.Name}; Date={normalizedDate:yyyy-MM-dd}; Size={file.Length}", ClientIp);

        return Ok(report);
    }

    /// <summary>Скачать/открыть файл выписки.</summary>
    [HttpGet("{id}/download")]
    public async Task<IActionResult> Download(Guid id)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_accounting_reports")) return Forbid();

        var report = await _db.AccountingReports.FindAsync(id);
        if (report == null) return NotFound();

        // Rebuilds the disk location from the relative FilePath saved by Upload.
        var baseDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        var fullPath = Path.Combine(baseDir, report.FilePath);
        if (!System.IO.File.Exists(fullPath))
            return NotFound(new { error = "Файл не найден на диске" });

        // The whole file is loaded into memory before it is returned.
        var bytes = await System.IO.File.ReadAllBytesAsync(fullPath);
        // Falls back to a generic binary type when no content type was stored.
        var mime = report.ContentType ?? "application/octet-stream";
        // Uses the sanitized original name when present, otherwise the GUID-based stored name.
        var downloadName = string.IsNullOrEmpty(report.OriginalFileName) ? report.FileName : report.OriginalFileName;

        await _audit.LogAsync(UserId, UserName, "DOWNLOAD", "AccountingReport", id.ToString(),
            downloadName, null, ClientIp);

        return File(bytes, mime, downloadName);
    }

    /// <summary>Удалить выписку (файл + запись).</summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Deleting requires the upload permission, not the view permission.
        if (!await _permissionService.HasPermissionAsync(UserId, "upload_accounting_reports")) return Forbid();

        var report = await _db.AccountingReports.FindAsync(id);
        if (report == null) return NotFound();

        var baseDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        var fullPath = Path.Combine(baseDir, report.FilePath);
        // A missing file is skipped, and any error while deleting it is swallowed, so the row is
        // still removed.
        try
        {
            if (System.IO.File.Exists(fullPath))
                System.IO.File.Delete(fullPath);
        }
        catch
        {
            // не блокируем удаление записи из-за проблем с файлом на диске
        }

        _db.AccountingReports.Remove(report);
        await _db.SaveChangesAsync();

        await _audit.LogAsync(UserId, UserName, "DELETE", "AccountingReport", id.ToString(),
            report.OriginalFileName, null, ClientIp);

        return NoContent();
    }

    /// <summary>Карта покрытия: для каждой даты — какие отделения выгрузку загрузили.</summary>
    [HttpGet("missing")]
    public async Task<IActionResult> Missing(
        [FromQuery] DateTime startDate,
        [FromQuery] DateTime endDate,
        [FromQuery] bool includeWeekends = false)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_accounting_reports")) return Forbid();

        if (endDate < startDate)
            return BadRequest(new { error = "endDate меньше startDate" });

        var from = DateTime.SpecifyKind(startDate.Date, DateTimeKind.Utc);
        var to = DateTime.SpecifyKind(endDate.Date, DateTimeKind.Utc);

        // Both ends are inclusive, so the 366-day limit allows up to 367 calendar days.
        var rangeDays = (to - from).TotalDays;
        if (rangeDays > 366)
            return BadRequest(new { error = "Слишком большой диапазон (макс. 366 дней)" });

        var departments = await _db.Departments.AsNoTracking().OrderBy(d => d.Name).ToListAsync();

        // Only department/date pairs are loaded, because the matrix needs nothing else.
        var uploaded = await _db.AccountingReports.AsNoTracking()
            .Where(r => r.ReportDate >= from && r.ReportDate <= to)
            .Select(r => new { r.DepartmentId, r.ReportDate })
            .ToListAsync();

        // Several reports for the same department and day collapse into one entry.
        var uploadedSet = uploaded
            .Select(r => new { r.DepartmentId, Date = r.ReportDate.Date })
            .ToHashSet();

        var departmentList = departments.Select(dept => new
        {
            departmentId = dept.Id,
            departmentName = dept.Name,
            numberPrefix = dept.NumberPrefix,
        }).ToList();

        var dates = new List<DateTime>();
        // Walks day by day from the start to the end inclusive; when includeWeekends is false,
        // Saturdays and Sundays produce no matrix row.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            if (!includeWeekends && (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday))
                continue;
            dates.Add(d);
        }

        // Each row lists every department in name order, so the columns line up with
        // departmentList. hasUpload is true if at least one report exists for that department on
        // that day.
        var byDate = dates.Select(d => new
        {
            date = d.ToString("yyyy-MM-dd"),
            departments = departments.Select(dept => new
            {
                departmentId = dept.Id,
                departmentName = dept.Name,
                hasUpload = uploadedSet.Any(x => x.DepartmentId == dept.Id && x.Date == d.Date),
            }).ToList(),
        }).ToList();

        return Ok(new
        {
            startDate = from.ToString("yyyy-MM-dd"),
            endDate = to.ToString("yyyy-MM-dd"),
            departments = departmentList,
            matrix = byDate,
        });
    }

    /// <summary>Выгрузка PDF-выписок за период в ZIP-архив.</summary>
    [HttpGet("export-zip")]
    public async Task<IActionResult> ExportZip(
        [FromQuery] DateTime startDate,
        [FromQuery] DateTime endDate,
        [FromQuery] Guid? departmentId)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "view_accounting_reports")) return Forbid();

        if (endDate < startDate)
            return BadRequest(new { error = "endDate меньше startDate" });

        // Uses the same day normalization as Upload, so the range matches whole days inclusive.
        var from = DateTime.SpecifyKind(startDate.Date, DateTimeKind.Utc);
        var to = DateTime.SpecifyKind(endDate.Date, DateTimeKind.Utc);

        var query = _db.AccountingReports.AsNoTracking()
            .Where(r => r.ReportDate >= from && r.ReportDate <= to);

        if (departmentId.HasValue)
            query = query.Where(r => r.DepartmentId == departmentId.Value);

        var reports = await query
            .OrderBy(r => r.ReportDate)
            .ToListAsync();

        // Used to name the ZIP folders; a report whose department is missing falls back to the
        // department id as its folder name.
        var departments = await _db.Departments.AsNoTracking()
            .ToDictionaryAsync(d => d.Id, d => d.Name);

        var uploadsBaseDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        using var ms = new MemoryStream();

        // leaveOpen is true so the MemoryStream stays usable after the archive is disposed.
        // Disposing the archive writes its directory, so the stream is rewound and read only after
        // this block.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            var usedNames = new HashSet<string>();

            foreach (var r in reports)
            {
                var fullPath = Path.Combine(uploadsBaseDir, r.FilePath);
                // Reports whose file is missing on disk are left out of the archive without error,
                // although the audit Count still includes them.
                if (!System.IO.File.Exists(fullPath))
                    continue;

                var deptName = departments.TryGetValue(r.DepartmentId, out var dn) ? dn : r.DepartmentId.ToString();
                // Removes characters that are invalid in file names so the department name can
                // serve as a folder name in the entry path.
                var safeDept = new string(deptName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
                var date = r.ReportDate.ToString("yyyy-MM-dd");

                var origName = string.IsNullOrWhiteSpace(r.OriginalFileName) ? r.FileName : r.OriginalFileName;
                // Entries are laid out as department/date/original name.
                var entryName = $"{safeDept}/{date}/{origName}";

                var unique = entryName;
                var n = 1;
                // Resolves name clashes by adding a counter: a second "scan.pdf" in the same
                // folder becomes "scan_1.pdf", and a third becomes "scan_2.pdf".
                while (!usedNames.Add(unique))
                {
                    var ext = Path.GetExtension(entryName);
                    var basePart = Path.GetFileNameWithoutExtension(origName);
                    unique = $"{safeDept}/{date}/{basePart}_{n++}{ext}";
                }

                // The entry and file streams are disposed at the end of each loop pass, before the
                // next entry is created.
                var entry = zip.CreateEntry(unique, System.IO.Compression.CompressionLevel.Optimal);
                await using var es = entry.Open();
                await using var fs = System.IO.File.OpenRead(fullPath);
                await fs.CopyToAsync(es);
            }
        }

        ms.Position = 0;

        await _audit.LogAsync(UserId, UserName, "EXPORT", "AccountingReport", null,
            $"ZIP {from:yyyy-MM-dd}..{to:yyyy-MM-dd}", $"Count={reports.Count}; Dept={departmentId}", ClientIp);

        var fileName = $"accounting_reports_{from:yyyyMMdd}_{to:yyyyMMdd}.zip";
        // The archive is buffered in memory and sent as a byte array named after the compact start
        // and end dates.
        return File(ms.ToArray(), "application/zip", fileName);
    }
}
