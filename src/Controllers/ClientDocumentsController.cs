/*
 * Stores client document scans on local disk under random names and keeps one database record per
 * file, exposing upload, listing, download and deletion over HTTP. Upload checks size, extension
 * and client, writes the file, saves the record and then an audit entry. Download and Delete find
 * the file by joining the shared DocsDir with the stored name kept in the record, so records and
 * the directory must stay in step. Category and subject are reduced to fixed sets of values before
 * storage.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using System.Text.Json;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// Документы клиента (скан-копии): паспорт, СНИЛС, ИПРА, ОМС, свидетельство о рождении,
/// полный комплект, прочее. Хранение: scans/clientdocs/{guid}.{ext}
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ClientDocumentsController : ControllerBase
{
    private readonly AppDbContext _context;

    /// <summary>
    /// Resolved once from the process working directory when the class is first used, so the
    /// location depends on where the app is started.
    /// </summary>
    private static readonly string DocsDir = Path.Combine(Directory.GetCurrentDirectory(), "scans", "clientdocs");

    /// <summary>
    /// Compared against the lowercased extension of the client-supplied file name, and echoed in
    /// the rejection message.
    /// </summary>
    private static readonly string[] AllowedExtensions = [".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".heic", ".doc", ".docx"];
    /// <summary>
    /// Case-insensitive lookup; an unknown category is not rejected but stored as "other".
    /// </summary>
    private static readonly HashSet<string> AllowedCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "passport",
        "snils",
        "ipra",
        "oms",
        "birth_certificate",
        "complete_set",
        "other",
    };

    /// <summary>
    /// This is 26,214,400 bytes. The request limit on Upload adds 5 MB on top, so a file at this
    /// size still fits alongside the form fields.
    /// </summary>
    private const long MaxFileSize = 25 * 1024 * 1024; // 25 МБ

    public ClientDocumentsController(AppDbContext context)
    {
        _context = context;
        // Runs on each request because controllers are created per request; CreateDirectory does
        // nothing when the directory already exists.
        if (!Directory.Exists(DocsDir))
        {
            Directory.CreateDirectory(DocsDir);
        }
    }

    /// <summary>
    /// Missing claims give an empty role or name and user id 0; callers turn 0 into a null actor in
    /// the audit log.
    /// </summary>
    private (string role, int userId, string username) GetCurrentUserInfo()
    {
        var role = User.FindFirst(ClaimTypes.Role)?.Value ?? "";
        var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var userId = int.TryParse(userIdClaim, out var id) ? id : 0;
        var username = User.FindFirst(ClaimTypes.Name)?.Value ?? "";
        return (role, userId, username);
    }

    [HttpPost]
    [Authorize(Roles = "superadmin,admin,head")]
    [RequestSizeLimit(MaxFileSize + 5 * 1024 * 1024)]
    public async Task<IActionResult> Upload(IFormFile file, [FromForm] int clientId, [FromForm] string? category, [FromForm] string? subject)
    {
        var (_, userId, username) = GetCurrentUserInfo();
        if (file == null || file.Length == 0)
            return BadRequest("Файл не выбран");

        if (file.Length > MaxFileSize)
            return BadRequest("Файл слишком большой (максимум 25 МБ)");

        // Only the name is checked: "Scan.PDF" gives ".pdf" and passes, while a name without an
        // extension gives "" and is rejected.
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!AllowedExtensions.Contains(ext))
            return BadRequest("Недопустимый тип файла. Разрешены: " + string.Join(", ", AllowedExtensions));

        var client = await _context.Clients.FindAsync(clientId);
        if (client == null)
            return NotFound("Клиент не найден");

        // Example: " Passport " becomes "passport"; null, blank or "driver" all end up as "other".
        var cat = string.IsNullOrWhiteSpace(category) ? "other" : category.Trim().ToLowerInvariant();
        if (!AllowedCategories.Contains(cat))
            cat = "other";

        // Only "companion" in any letter case is kept; anything else, including null, becomes
        // "client".
        var subj = string.Equals(subject, "companion", StringComparison.OrdinalIgnoreCase)
            ? "companion"
            : "client";

        // A random name with the checked extension keeps the disk path independent of the uploaded
        // name.
        var storedName = $"{Guid.NewGuid():N}{ext}";
        var fullPath = Path.Combine(DocsDir, storedName);
        await using (var fs = new FileStream(fullPath, FileMode.Create))
            await file.CopyToAsync(fs);

        // The original name is cut to 255 characters; StoredPath holds only the file name and is
        // joined with DocsDir when read.
        var doc = new ClientDocument
        {
            ClientId = clientId,
            Category = cat,
            Subject = subj,
            OriginalFileName = file.FileName.Length > 255 ? file.FileName[..255] : file.FileName,
            StoredPath = storedName,
            ContentType = file.ContentType,
            FileSize = file.Length,
            UploadedBy = username,
            CreatedAt = DateTime.UtcNow
        };
        _context.ClientDocuments.Add(doc);
        // This first save assigns doc.Id, which the audit entry needs, so the two saves cannot be
        // merged into one.
        await _context.SaveChangesAsync();
        _context.AuditLogs.Add(new AuditLog
        {
            Action = "upload_client_document",
            Entity = "client_document",
            EntityId = doc.Id,
            DiffJson = JsonSerializer.Serialize(new { clientId, category = cat, subject = subj, fileName = doc.OriginalFileName }),
            ActorUserId = userId > 0 ? userId : null,
            CreatedAt = DateTime.UtcNow
        });
        await _context.SaveChangesAsync();

        return Ok(MapToDto(doc, client));
    }

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int clientId)
    {
        var client = await _context.Clients.FindAsync(clientId);
        if (client == null)
            return NotFound("Клиент не найден");

        // Sorted by Subject, then newest first within each subject; StoredPath is left out of the
        // response.
        var items = await _context.ClientDocuments
            .Where(d => d.ClientId == clientId)
            .OrderBy(d => d.Subject)
            .ThenByDescending(d => d.CreatedAt)
            .Select(d => new
            {
                d.Id,
                d.ClientId,
                d.Category,
                d.Subject,
                d.OriginalFileName,
                d.ContentType,
                d.FileSize,
                d.UploadedBy,
                d.CreatedAt,
            })
            .ToListAsync();

        return Ok(items);
    }

    [HttpGet("{id}/download")]
    public async Task<IActionResult> Download(int id)
    {
        var doc = await _context.ClientDocuments.FindAsync(id);
        if (doc == null)
            return NotFound();

        var fullPath = Path.Combine(DocsDir, doc.StoredPath);
        // A record whose file is gone gives 404 with a message, unlike a missing record, which
        // gives a bare 404.
        if (!System.IO.File.Exists(fullPath))
            return NotFound("Файл не найден на диске");

        var contentType = string.IsNullOrWhiteSpace(doc.ContentType) ? "application/octet-stream" : doc.ContentType;
        // The whole file is read into memory before sending, and the original name becomes the
        // download name.
        var bytes = await System.IO.File.ReadAllBytesAsync(fullPath);
        return File(bytes, contentType, doc.OriginalFileName);
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Delete(int id)
    {
        var (_, userId, username) = GetCurrentUserInfo();
        var doc = await _context.ClientDocuments.FindAsync(id);
        if (doc == null)
            return NotFound();

        var fullPath = Path.Combine(DocsDir, doc.StoredPath);
        if (System.IO.File.Exists(fullPath))
        {
            // Errors while deleting the file are ignored, so the record removal and audit entry
            // are still saved.
            try { System.IO.File.Delete(fullPath); } catch { }
        }

        _context.ClientDocuments.Remove(doc);
        // EntityId comes from the route id; the removal and this audit entry are written together
        // by the single save below.
        _context.AuditLogs.Add(new AuditLog
        {
            Action = "delete_client_document",
            Entity = "client_document",
            EntityId = id,
            DiffJson = JsonSerializer.Serialize(new { clientId = doc.ClientId, category = doc.Category, subject = doc.Subject, fileName = doc.OriginalFileName }),
            ActorUserId = userId > 0 ? userId : null,
            CreatedAt = DateTime.UtcNow
        });
        await _context.SaveChangesAsync();
        return Ok(new { message = "Документ удалён" });
    }

    /// <summary>
    /// Returns the same fields as the List projection, so Upload answers with an item shaped like a
    /// list entry.
    /// </summary>
    private static object MapToDto(ClientDocument d, Client client) => new
    {
        d.Id,
        d.ClientId,
        d.Category,
        d.Subject,
        d.OriginalFileName,
        d.ContentType,
        d.FileSize,
        d.UploadedBy,
        d.CreatedAt,
    };
}
