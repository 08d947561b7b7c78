/*
 * Serves client documents that live as files under an uploads folder in the working directory,
 * each with one database row. Upload writes scans into a per-client folder and stores a relative
 * path, while GenerateMedCard writes a generated medcard and stores its full path. Delete,
 * Download and DownloadMedCard resolve a stored path the same way: used as-is if it has ':' or
 * starts with '/', otherwise joined to the uploads folder. Permission checks go through
 * PermissionService with the numeric id from the name-identifier claim. DownloadMedCard can also
 * convert the stored DOCX to PDF through the conversion service.
 */
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor/documents")]
[Authorize]
public class DocumentsController : ControllerBase
{
    /// <summary>
    /// MIME type for DOCX, used when recording generated medcards and for the docx branch of
    /// DownloadMedCard.
    /// </summary>
    private const string DocxMime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    private readonly SelletorDbContext _db;
    private readonly PermissionService _permissionService;
    private readonly IConfiguration _configuration;
    private readonly DocumentGeneratorService _docGen;
    private readonly IxdezoConversionService _conv;

    public DocumentsController(
        SelletorDbContext db,
        PermissionService permissionService,
        IConfiguration configuration,
        DocumentGeneratorService docGen,
        IxdezoConversionService conv)
    {
        _db = db;
        _permissionService = permissionService;
        _configuration = configuration;
        _docGen = docGen;
        _conv = conv;
    }

    /// <summary>
    /// A missing or non-numeric name-identifier claim yields 0, which is then passed to permission
    /// checks and stored as the creator id.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    /// <summary>
    /// Needs only authentication, with no permission check; both filters are optional, combine with
    /// AND, and results come newest first.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] Guid? clientId, [FromQuery] string? category)
    {
        var query = _db.Documents.AsQueryable();
        
        if (clientId.HasValue)
            query = query.Where(d => d.ClientId == clientId.Value);
        
        // A blank or whitespace category means no category filter; otherwise the category must be
        // equal.
        if (!string.IsNullOrWhiteSpace(category))
            query = query.Where(d => d.Category == category);
            
        var docs = await query.OrderByDescending(d => d.CreatedAt).ToListAsync();
        return Ok(docs);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Deleting needs the edit_contracts permission.
        var hasEditPerm = await _permissionService.HasPermissionAsync(UserId, "edit_contracts");
        if (!hasEditPerm)
        {
            return Forbid();
        }

        var doc = await _db.Documents.FindAsync(id);
        if (doc == null)
        {
            return NotFound();
        }

        // A path with ':' (a drive letter) or a leading '/' is used as-is; anything else, such as
        // Upload's "<clientId>/<guid>.pdf", is joined to the uploads folder under the working
        // directory.
        var filePath = doc.FilePath.Contains(":") || doc.FilePath.StartsWith("/")
            ? doc.FilePath
            : Path.Combine(Directory.GetCurrentDirectory(), "uploads", doc.FilePath);

        // A file already gone from disk does not block removal of the database row.
        if (System.IO.File.Exists(filePath))
        {
            System.IO.File.Delete(filePath);
        }

        _db.Documents.Remove(doc);
        await _db.SaveChangesAsync();

        return NoContent();
    }

    /// <summary>
    /// Drops each character the platform marks invalid in file names, then every "..", then
    /// surrounding whitespace; e.g. "../scan.pdf" loses '/' to give "..scan.pdf", then ".." to give
    /// "scan.pdf". Used only for the stored display name.
    /// </summary>
    private string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray());
        return sanitized.Replace("..", "").Trim();
    }

    /// <summary>
    /// Needs upload_scans; checks run as permission, empty file, size, extension, and the first
    /// failure returns.
    /// </summary>
    [HttpPost("upload")]
    public async Task<IActionResult> Upload(
        [FromForm] IFormFile file,
        [FromForm] Guid clientId,
        [FromForm] Guid? contractId,
        [FromForm] string? category)
    {
        var canUploadScans = await _permissionService.HasPermissionAsync(UserId, "upload_scans");
        if (!canUploadScans)
        {
            return Forbid();
        }

        if (file == null || file.Length == 0)
            return BadRequest(new { message = "No file" });

        // 20 * 1024 * 1024 = 20,971,520 bytes; a file of exactly that size is accepted.
        const long MaxFileSize = 20 * 1024 * 1024;
        if (file.Length > MaxFileSize)
            return BadRequest(new { message = "Файл слишком большой. Максимальный размер: 20MB" });

        var allowedExtensions = new[] { ".pdf", ".jpg", ".jpeg", ".png", ".tiff" };
        // The extension comes only from the client's file name and is lowercased, so "Scan.PDF"
        // passes as ".pdf".
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!allowedExtensions.Contains(ext))
            return BadRequest(new { message = "Недопустимый формат файла. Разрешены: .pdf, .jpg, .jpeg, .png, .tiff" });

        var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", clientId.ToString());
        Directory.CreateDirectory(uploadsPath);

        // The disk name is a new GUID plus the checked extension, so the client's name never
        // reaches the file system and two uploads cannot share a name.
        var fileName = $"{Guid.NewGuid()}{ext}";
        var filePath = Path.Combine(uploadsPath, fileName);
        var sanitizedOriginalName = SanitizeFileName(file.FileName);

        // The stream is disposed before the row is saved, so the write has finished when the
        // record is added.
        await using (var fs = new FileStream(filePath, FileMode.Create))
        {
            await file.CopyToAsync(fs);
        }

        // FilePath — относительный путь для хранения в БД
        var relativeFilePath = $"{clientId}/{fileName}";

        // Category defaults to "scan", MimeType is the content type the client declared, and
        // FileSizeKB is fractional, e.g. 1536 bytes gives 1.5.
        var doc = new Document
        {
            ClientId = clientId,
            ContractId = contractId,
            Category = category ?? "scan",
            FileName = fileName,
            OriginalFileName = sanitizedOriginalName,
            FilePath = relativeFilePath,
            FileSizeKB = (decimal)file.Length / 1024,
            MimeType = file.ContentType,
            CreatedByUserId = UserId
        };

        _db.Documents.Add(doc);
        await _db.SaveChangesAsync();

        return Ok(doc);
    }

    /// <summary>
    /// Needs only authentication, with no permission check.
    /// </summary>
    [HttpGet("{id}/download")]
    public async Task<IActionResult> Download(Guid id)
    {
        var doc = await _db.Documents.FindAsync(id);
        if (doc == null) return NotFound();

        var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        var filePath = doc.FilePath.Contains(":") || doc.FilePath.StartsWith("/")
            ? doc.FilePath
            : Path.Combine(uploadsDir, doc.FilePath);
        
        if (!System.IO.File.Exists(filePath)) return NotFound();

        var bytes = await System.IO.File.ReadAllBytesAsync(filePath);
        
        // A missing MIME type falls back to a generic binary type; text types without a charset
        // get UTF-8 appended, e.g. "text/plain" becomes "text/plain; charset=utf-8".
        var mimeType = doc.MimeType ?? "application/octet-stream";
        if (mimeType.Contains("text/") && !mimeType.Contains("charset"))
        {
            mimeType += "; charset=utf-8";
        }
        
        var downloadName = doc.OriginalFileName ?? doc.FileName;
        // Any category containing "generated" gets a name built from the client's surname and a
        // document-type label; if the client is missing or the surname is blank, the stored name
        // is kept.
        if (doc.Category != null && doc.Category.Contains("generated"))
        {
            if (doc.ClientId != null)
            {
                var client = await _db.Clients.FindAsync(doc.ClientId);
                if (client != null && !string.IsNullOrWhiteSpace(client.LastName))
                {
                    var clientSurname = client.LastName;
                    // Generated categories not listed here fall to the generic label.
                    var documentType = doc.Category switch
                    {
                        "generated" => "Договор",
                        "act-generated" => "Акт",
                        "act-correction-generated" => "КорректировкаАкта",
                        "medcard-generated" => "Медкарта",
                        "consent-generated" => "Согласия",
                        _ => "Документ"
                    };
                    // The extension comes from the stored name, or ".docx" if it has none; e.g.
                    // surname S, category "act-generated" and a .pdf name give "S_Акт.pdf".
                    var ext = Path.GetExtension(downloadName);
                    if (string.IsNullOrEmpty(ext)) ext = ".docx";
                    downloadName = $"{clientSurname}_{documentType}{ext}";
                }
            }
        }

        return File(bytes, mimeType, downloadName);
    }

    /// <summary>
    /// Builds the yearly medcard from the client's earliest contract, replaces any medcards created
    /// this UTC year, and adds a MEDCARD consent if none is on record for the year.
    /// </summary>
    [HttpPost("medcard/{clientId}/generate")]
    public async Task<IActionResult> GenerateMedCard(Guid clientId)
    {
        var hasEditContracts = await _permissionService.HasPermissionAsync(UserId, "edit_contracts");
        if (!hasEditContracts) return Forbid();

        var client = await _db.Clients.FindAsync(clientId);
        if (client == null)
            return NotFound(new { message = "Клиент не найден" });

        // Takes the earliest non-deleted contract by ContractDate, with CreatedAt breaking ties;
        // Client, Signer and Department are loaded because the generator receives them directly.
        var firstContract = await _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.Signer)
            .Include(c => c.Department)
            .Include(c => c.Items)
            .Where(c => c.ClientId == clientId && !c.IsDeleted)
            .OrderBy(c => c.ContractDate)
            .ThenBy(c => c.CreatedAt)
            .FirstOrDefaultAsync();

        if (firstContract == null)
            return BadRequest(new { message = "У клиента нет ни одного договора. Сначала оформите договор." });

        var currentYear = DateTime.UtcNow.Year;
        var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", clientId.ToString());
        Directory.CreateDirectory(uploadsDir);

        // The medcard is generated before the old ones are deleted, so a generator exception
        // leaves the existing medcards untouched.
        var medcardBytes = await _docGen.GenerateMedCard(firstContract, firstContract.Client!, firstContract.Signer!, firstContract.Department!);

        // The year test uses CreatedAt against the UTC year above, so medcards from earlier years
        // are kept.
        var existingMedcards = await _db.Documents
            .Where(d => d.ClientId == clientId && d.Category == "medcard-generated" 
                && d.CreatedAt.Year == currentYear)
            .ToListAsync();

        foreach (var oldDoc in existingMedcards)
        {
            // Relative paths here are joined to this client's folder, not to the uploads root.
            var oldPath = oldDoc.FilePath.Contains(":") || oldDoc.FilePath.StartsWith("/")
                ? oldDoc.FilePath
                : Path.Combine(uploadsDir, oldDoc.FilePath);
            // Errors while deleting old files are ignored, so the rows are still removed.
            try { if (System.IO.File.Exists(oldPath)) System.IO.File.Delete(oldPath); } catch { }
        }
        _db.Documents.RemoveRange(existingMedcards);
        // The removal is saved on its own, before the new file is written.
        await _db.SaveChangesAsync();

        // Characters in the contract number that are invalid in file names become '_' by splitting
        // and rejoining, e.g. "K/7" becomes "K_7"; a null number leaves an empty segment. The
        // timestamp uses local time.
        var medcardName = $"medcard_{string.Join("_", (firstContract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
        var medcardPath = Path.Combine(uploadsDir, medcardName);
        await System.IO.File.WriteAllBytesAsync(medcardPath, medcardBytes);

        // FilePath holds the full path written above, unlike Upload's relative one, and the size
        // is read back from the file on disk.
        var doc = new Document
        {
            ClientId = clientId,
            ContractId = firstContract.Id,
            Category = "medcard-generated",
            FileName = medcardName,
            OriginalFileName = medcardName,
            FilePath = medcardPath,
            FileSizeKB = (decimal)new FileInfo(medcardPath).Length / 1024,
            MimeType = DocxMime,
            CreatedByUserId = UserId
        };

        _db.Documents.Add(doc);

        // Only an active, unrevoked MEDCARD consent whose ConsentDate falls in the current UTC
        // year counts.
        var hasMedcardConsent = await _db.Consents
            .AnyAsync(cn => cn.ClientId == clientId && cn.ConsentType == "MEDCARD" 
                && cn.IsActive && cn.RevokedAt == null
                && cn.ConsentDate.Year == currentYear);

        if (!hasMedcardConsent)
        {
            _db.Consents.Add(new Consent
            {
                ClientId = clientId,
                ConsentType = "MEDCARD",
                Method = "PaperSigned",
                CreatedByUserId = UserId
            });
        }

        // One save commits both the new document row and any new consent.
        await _db.SaveChangesAsync();

        return Ok(new { message = "Медкарта сгенерирована", documentId = doc.Id, contractNumber = firstContract.ContractNumber });
    }

    /// <summary>
    /// Serves the newest medcard created in the current UTC year; format "docx" in any case returns
    /// the stored file, and any other value is converted to PDF.
    /// </summary>
    [HttpGet("medcard/{clientId}")]
    public async Task<IActionResult> DownloadMedCard(Guid clientId, [FromQuery] string? format = "pdf")
    {
        var currentYear = DateTime.UtcNow.Year;
        var doc = await _db.Documents
            .Where(d => d.ClientId == clientId && d.Category == "medcard-generated" 
                && d.CreatedAt.Year == currentYear)
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync();

        if (doc == null)
            return NotFound(new { message = $"Медкарта за {currentYear} год не найдена. Оформите договор для генерации." });

        var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        var filePath = doc.FilePath.Contains(":") || doc.FilePath.StartsWith("/")
            ? doc.FilePath
            : Path.Combine(uploadsDir, doc.FilePath);

        if (!System.IO.File.Exists(filePath))
            return NotFound(new { message = "Файл медкарты не найден на диске." });

        var docxBytes = await System.IO.File.ReadAllBytesAsync(filePath);

        var client = await _db.Clients.FindAsync(clientId);
        // A client that is not found gets the fallback base name.
        var baseName = (client?.LastName ?? "клиент") + "_Медкарта";

        if (string.Equals(format, "docx", StringComparison.OrdinalIgnoreCase))
            return File(docxBytes, DocxMime, $"{baseName}.docx");

        // Conversion errors become a 500 whose message includes the exception text.
        try
        {
            var pdfBytes = await _conv.ConvertAsync(docxBytes, "docx", "pdf");
            return File(pdfBytes, "application/pdf", $"{baseName}.pdf");
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { message = $"PDF generation failed: {ex.Message}" });
        }
    }
}
