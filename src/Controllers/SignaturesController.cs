/*
 * Serves documents for qualified electronic signing, lists the signatures stored for them, accepts
 * CAdES-BES signatures and deletes them, each keyed by a lowercase entity type (contract,
 * routesheet or act) and an integer id. The client first calls GetData for the document bytes and
 * their SHA-256 hex, signs those bytes, then posts the signature with that hash to Save. Save
 * rebuilds the same bytes through GetDocumentDataAsync and rejects the post when the hashes
 * differ. Save and Delete stage their signature change and an audit row on the shared context,
 * commit both in one SaveChangesAsync, and only then write a separate signature journal entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// The class-level Authorize means every action needs an authenticated user; Save narrows this
/// further to a set of roles, and the other actions add permission checks of their own.
/// </summary>
[ApiController]
[Authorize]
[Route("api/signatures")]
public class SignaturesController : ControllerBase
{
    /// <summary>
    /// Shared by every action; Save and Delete only stage changes on it until their single
    /// SaveChangesAsync call.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Used only by Save, both to verify the signature against the document bytes and to read the
    /// signer certificate out of the signature.
    /// </summary>
    private readonly CryptoProService _cryptoPro;
    /// <summary>
    /// Checked through a lambda that picks one permission flag, such as ContractsView or
    /// DataCorrection.
    /// </summary>
    private readonly PermissionService _perm;
    /// <summary>
    /// Written only after the database commit, so a journal entry can reference the stored
    /// signature id.
    /// </summary>
    private readonly SignatureJournalService _journal;

    public SignaturesController(AppDbContext context, CryptoProService cryptoPro, PermissionService perm, SignatureJournalService journal)
    {
        _context = context;
        _cryptoPro = cryptoPro;
        _perm = perm;
        _journal = journal;
    }

    // ──────────────────────────────────────────────────────────────────────────────
    //  POST /api/signatures/{entityType}/{entityId}
    //  Клиент отправляет подпись и хэш документа, мы проверяем через CryptoPro и сохраняем.
    // ──────────────────────────────────────────────────────────────────────────────

    public record SaveSignatureDto(
        string SignatureBase64,   // CAdES-BES подпись (Base64)
        string DocumentHash,      // SHA256 подписанного документа (hex)
        string CertificateSubject,
        string CertificateThumbprint,
        string CertificateIssuer
    );

    // ─────────────────────────────────────────────────────────────────────────────
    //  Хелперы — получение файла документа для верификации
    // ─────────────────────────────────────────────────────────────────────────────

    private static readonly string ContractsDir = Path.Combine(
        Directory.GetCurrentDirectory(), "contracts");

    /// <summary>
    /// GET /api/signatures/{entityType}/{entityId}/data
    /// Возвращает файл документа (договор, акт) в base64 для КриптоПро.
    /// </summary>
    [HttpGet("{entityType}/{entityId:int}/data")]
    public async Task<IActionResult> GetData(string entityType, int entityId)
    {
        // A null type becomes an empty string, which fails the allow-list and gives 400;
        // "Contract" becomes "contract", matching the lowercase values that Save stores.
        entityType = (entityType ?? "").ToLowerInvariant();
        if (!AllowedEntityTypes.Contains(entityType))
        {
            return BadRequest("Недопустимый тип документа");
        }

        // Requires Contracts.View permission
        if (entityType is "contract" or "act" && !await _perm.Can(p => p.ContractsView))
        {
            // Only contract and act need ContractsView, so route sheets pass with authentication
            // alone; `is` binds tighter than &&, so the pattern is tested before the permission
            // call.
            return Forbid();
        }

        // Null covers an unknown type, a missing record and, for acts, a missing DOCX file; each
        // of these returns 404.
        var docData = await GetDocumentDataAsync(entityType, entityId);
        if (docData == null)
        {
            return NotFound("Документ не найден");
        }

        var (bytes, fileName) = docData.Value;
        // Uses the same ComputeSha256 as Save, so a client that sends this hash back unchanged
        // passes the comparison there.
        var hash = ComputeSha256(bytes);
        return Ok(new
        {
            fileBase64 = Convert.ToBase64String(bytes),
            fileName,
            documentHash = hash
        });
    }

    // ─────────────────────────────────────────────────────────────────────────────
    //  GET /api/signatures/{entityType}/{entityId}
    //  Список подписей документа
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// GET /api/signatures/{entityType}/{entityId}
    /// Список подписей документа.
    /// </summary>
    [HttpGet("{entityType}/{entityId:int}")]
    public async Task<IActionResult> List(string entityType, int entityId)
    {
        entityType = (entityType ?? "").ToLowerInvariant();
        if (!AllowedEntityTypes.Contains(entityType))
        {
            return BadRequest("Недопустимый тип документа");
        }

        // Requires Contracts.View permission
        if (entityType is "contract" or "act" && !await _perm.Can(p => p.ContractsView))
        {
            return Forbid();
        }

        // Returns newest first and leaves out SignatureBase64 from the projection; an unknown id
        // returns 200 with an empty list, since document existence is not checked here.
        var signatures = await _context.DocumentSignatures
            .Where(s => s.EntityType == entityType && s.EntityId == entityId)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new
            {
                s.Id,
                s.EntityType,
                s.EntityId,
                s.DocumentHash,
                s.CertificateSubject,
                s.CertificateThumbprint,
                s.CertificateIssuer,
                s.SignerName,
                s.SignerUserId,
                s.Algorithm,
                s.Verified,
                s.CreatedAt
            })
            .ToListAsync();

        return Ok(signatures);
    }

    /// <summary>
    /// POST /api/signatures/{entityType}/{entityId}
    /// Body: { signatureBase64, documentHash, certificateSubject, certificateThumbprint, certificateIssuer }
    /// </summary>
    [HttpPost("{entityType}/{entityId:int}")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> Save(string entityType, int entityId, [FromBody] SaveSignatureDto dto)
    {
        // Same normalization as GetData, so the stored EntityType is always lowercase and List can
        // find it later.
        entityType = (entityType ?? "").ToLowerInvariant();
        if (!AllowedEntityTypes.Contains(entityType))
        {
            return BadRequest("Недопустимый тип документа");
        }
        if (string.IsNullOrWhiteSpace(dto.SignatureBase64))
        {
            return BadRequest("Пустая подпись");
        }

        // Получаем документ заново с сервера для расчёта hash
        var docData = await GetDocumentDataAsync(entityType, entityId);
        // The bytes are rebuilt on the server rather than taken from the client; for route sheets
        // the HTML is regenerated, so any change to entries, status or specialist names since
        // GetData changes the hash.
        if (docData == null)
        {
            return NotFound("Документ не найден");
        }

        var (bytes, fileName) = docData.Value;
        var actualHash = ComputeSha256(bytes);

        // Проверяем hash — если клиент прислал другой (например, после обновления документа)
        if (!string.Equals(actualHash, dto.DocumentHash, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so uppercase hex from the client still matches; a null
            // or missing DocumentHash never equals the computed value and ends here.
            return BadRequest("Документ изменился с момента подписания. Обновите страницу и подпишите заново.");
        }

        // Проверяем подпись через КриптоПро
        bool verified = false;
        // Bad Base64 or any exception from verification leaves verified false; the signature is
        // still saved and answered with 200, only marked unverified.
        try
        {
            var sigBytes = Convert.FromBase64String(dto.SignatureBase64);
            verified = _cryptoPro.VerifySignature(bytes, sigBytes);
        }
        catch
        {
            verified = false;
        }

        // Сведения о сертификате — из самой подписи, а не из запроса
        var signerCert = _cryptoPro.ExtractSignerCertificate(dto.SignatureBase64);

        // ID текущего пользователя
        var userIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-numeric NameIdentifier claim gives a null user id, and then signerName
        // stays empty.
        int? userId = int.TryParse(userIdStr, out var id) ? id : null;

        string signerName = "";
        if (userId is int uid)
        {
            var user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == uid);
            signerName = user?.FullName ?? "";
        }

        // The certificate fields come from the certificate extracted from the signature, not from
        // the dto's certificate fields, and fall back to empty strings when nothing is extracted.
        // DocumentHash stores the server-computed value.
        var signature = new DocumentSignature
        {
            EntityType = entityType,
            EntityId = entityId,
            SignatureBase64 = dto.SignatureBase64,
            DocumentHash = actualHash,
            CertificateSubject = signerCert?.Subject ?? "",
            CertificateThumbprint = signerCert?.Thumbprint ?? "",
            CertificateIssuer = signerCert?.Issuer ?? "",
            SignerName = signerName,
            SignerUserId = userId,
            Algorithm = "CAdES-BES",
            Verified = verified,
            CreatedAt = DateTime.UtcNow
        };

        // Add only stages the row; nothing is written until SaveChangesAsync below, which also
        // writes the audit log.
        _context.DocumentSignatures.Add(signature);

        // Аудит
        _context.AuditLogs.Add(new AuditLog
        {
            Action = "sign_kep",
            Entity = entityType,
            EntityId = entityId,
            DiffJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                FileName = fileName,
                CertSubject = signature.CertificateSubject,
                CertThumbprint = signature.CertificateThumbprint,
                Verified = verified
            }),
            ActorUserId = userId,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            CreatedAt = DateTime.UtcNow
        });

        // One commit writes the signature and its audit row together; after it, EF Core has set
        // the generated signature.Id that the journal entry and the response use.
        await _context.SaveChangesAsync();

        // Runs after the commit, so the signature is already stored whatever happens in this call.
        await _journal.LogAsync(new SignatureJournalEntry
        {
            SignatureType = "KEP",
            Event = "kep_signed",
            EntityType = entityType,
            EntityId = entityId,
            DocumentFileName = fileName,
            DocumentHash = actualHash,
            SignerRole = "employee",
            SignerName = signerName,
            ActorUserId = userId,
            DocumentSignatureId = signature.Id,
            CertificateSubject = signature.CertificateSubject,
            CertificateThumbprint = signature.CertificateThumbprint,
            CertificateIssuer = signature.CertificateIssuer,
            Algorithm = "CAdES-BES",
            CryptoVerified = verified,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            Success = true
        });

        // A 200 here does not mean the signature was verified; callers must read the verified
        // flag.
        return Ok(new { id = signature.Id, verified = signature.Verified, message = "Документ подписан КЭП" });
    }

    /// <summary>
    /// DELETE /api/signatures/{id}
    /// Удалить подпись (superadmin или право DataCorrection)
    /// </summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        // Only the first Role claim is read, and it is compared without regard to case; any other
        // role must hold DataCorrection.
        var role = User.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value ?? "";
        if (!string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase))
        {
            if (!await _perm.Can(p => p.DataCorrection))
            {
                return Forbid();
            }
        }

        // Looked up by primary key alone; the entity type plays no part in deleting.
        var signature = await _context.DocumentSignatures.FindAsync(id);
        if (signature == null)
        {
            return NotFound();
        }

        // The audit and journal entries are filed under the document the signature belonged to,
        // not under the signature itself.
        var entityType = signature.EntityType;
        var entityId = signature.EntityId;

        _context.DocumentSignatures.Remove(signature);

        var userIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        int? userId = int.TryParse(userIdStr, out var uid) ? uid : null;

        _context.AuditLogs.Add(new AuditLog
        {
            Action = "delete_signature",
            Entity = entityType,
            EntityId = entityId,
            DiffJson = System.Text.Json.JsonSerializer.Serialize(new { SignatureId = id, signature.CertificateThumbprint }),
            ActorUserId = userId,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            CreatedAt = DateTime.UtcNow
        });

        // Removes the signature and writes its audit row in one commit.
        await _context.SaveChangesAsync();

        // Thumbprint and subject are read from the removed entity instance, which still holds its
        // values in memory.
        await _journal.LogAsync(new SignatureJournalEntry
        {
            SignatureType = "KEP",
            Event = "kep_deleted",
            EntityType = entityType,
            EntityId = entityId,
            SignerRole = "operator",
            ActorUserId = userId,
            DocumentSignatureId = id,
            CertificateThumbprint = signature.CertificateThumbprint,
            CertificateSubject = signature.CertificateSubject,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            Success = true
        });

        return Ok(new { message = "Подпись удалена" });
    }

    /// <summary>
    /// Возвращает (bytes, fileName) для указанного документа.
    /// </summary>
    private async Task<(byte[] bytes, string fileName)?> GetDocumentDataAsync(string entityType, int entityId)
    {
        // Expects the lowercase type already checked against AllowedEntityTypes; any other value
        // gives null.
        if (entityType == "contract")
        {
            return await GetContractDataAsync(entityId);
        }
        if (entityType == "routesheet")
        {
            return await GetRouteSheetDataAsync(entityId);
        }
        if (entityType == "act")
        {
            return await GetActDataAsync(entityId);
        }
        return null;
    }

    private async Task<(byte[] bytes, string fileName)?> GetContractDataAsync(int contractId)
    {
        var contract = await _context.Contracts.FindAsync(contractId);
        if (contract == null)
        {
            return null;
        }

        // Если есть DOCX файл в папке contracts — используем его
        if (!string.IsNullOrWhiteSpace(contract.DocxFilePath))
        {
            // The stored path is resolved under ContractsDir, which is fixed from the working
            // directory when the class is first used.
            var filePath = Path.Combine(ContractsDir, contract.DocxFilePath);
            if (System.IO.File.Exists(filePath))
            {
                var docxBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                return (docxBytes, $"Договор_{contract.ContractNumber}.docx");
            }
        }

        // Фоллбэк: HTML-контент как бинарный массив
        var htmlBytes = System.Text.Encoding.UTF8.GetBytes(contract.HtmlContent ?? "");
        // Used when there is no DOCX path or the file is absent; null HtmlContent hashes as an
        // empty byte array, so the request still succeeds.
        return (htmlBytes, $"Договор_{contract.ContractNumber}.html");
    }

    private async Task<(byte[] bytes, string fileName)?> GetActDataAsync(int actId)
    {
        var act = await _context.ServiceActs.FindAsync(actId);
        if (act == null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(act.DocxFilePath))
        {
            var filePath = Path.Combine(ContractsDir, act.DocxFilePath);
            if (System.IO.File.Exists(filePath))
            {
                var docxBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                return (docxBytes, $"Акт_{act.ActNumber}.docx");
            }
        }

        // Acts have no HTML fallback, so an act without an existing DOCX file is reported as not
        // found.
        return null;
    }

    private async Task<(byte[] bytes, string fileName)?> GetRouteSheetDataAsync(int routeSheetId)
    {
        // Loads the contract, its client and the department because BuildRouteSheetHtml reads all
        // three.
        var sheet = await _context.RouteSheets
            .Include(r => r.Contract).ThenInclude(c => c.Client)
            .Include(r => r.Department)
            .FirstOrDefaultAsync(r => r.Id == routeSheetId);
        if (sheet == null)
        {
            return null;
        }

        // Entries are loaded with their Procedure so the builder can group them by procedure name
        // and sort order.
        var entries = await _context.RouteSheetEntries
            .Include(e => e.Procedure)
            .Where(e => e.RouteSheetId == sheet.Id)
            .ToListAsync();

        var html = BuildRouteSheetHtml(sheet, entries);
        var bytes = System.Text.Encoding.UTF8.GetBytes(html);
        // With no contract the name becomes "Маршрутный_лист_.html", since the null interpolates
        // as empty.
        return (bytes, $"Маршрутный_лист_{sheet.Contract?.ContractNumber}.html");
    }

    private static string BuildRouteSheetHtml(RouteSheet sheet, List<RouteSheetEntry> entries)
    {
        var contractNumber = sheet.Contract?.ContractNumber ?? ""; var client = sheet.Contract?.Client;
        // Trim removes the trailing space left by an empty middle name, e.g. "Last First " becomes
        // "Last First".
        var clientName = client != null ? $"{client.LastName} {client.FirstName} {client.MiddleName}".Trim() : "";
        var department = sheet.Department?.Name ?? "";

        // Specialist names stored on the sheet (JSON: procedureId -> name)
        Dictionary<string, string> specNames = new();
        // Malformed JSON or a literal null gives an empty map, so the specialist column is left
        // blank instead of the request failing.
        if (!string.IsNullOrWhiteSpace(sheet.SpecialistNames))
        {
            try
            {
                specNames = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(sheet.SpecialistNames)
                    ?? new Dictionary<string, string>();
            }
            catch { specNames = new Dictionary<string, string>(); }
        }

        // Group by Procedure (one row per procedure)
        var sb = new System.Text.StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Маршрутный лист</title></head><body>");
        sb.Append("<h2>МАРШРУТНЫЙ ЛИСТ</h2>");
        sb.Append($"<p>Договор №{contractNumber} — {clientName}</p>");
        sb.Append($"<p>Отделение: {department}</p>");
        sb.Append($"<p>Дата начала: {sheet.StartDate:yyyy-MM-dd}</p>");
        sb.Append($"<p>Статус: {sheet.Status}</p>");
        sb.Append($"<p>Чел-дней: {sheet.PersonDays}</p>");
        sb.Append("<table border=\"1\" cellpadding=\"4\" cellspacing=\"0\">");
        sb.Append("<thead><tr><th>Процедура</th><th>Выполнено дней</th><th>ФИО специалиста</th></tr></thead><tbody>");

        // Rows are ordered explicitly by sort order, then by name, so the same data produces the
        // same HTML bytes, which the hash check in Save relies on.
        foreach (var g in entries.GroupBy(e => new { e.ProcedureId, ProcedureName = e.Procedure?.Name ?? "", SortOrder = e.Procedure?.SortOrder ?? 0 })
                                 .OrderBy(g => g.Key.SortOrder)
                                 .ThenBy(g => g.Key.ProcedureName))
        {
            // Counts distinct calendar days with a completed entry, e.g. three completed entries
            // on two dates give 2.
            var completedCount = g.Where(e => e.Completed).Select(e => e.Date.Date).Distinct().Count();
            // SpecialistNames is keyed by the procedure id as a string, so the int key is
            // converted before lookup.
            var specName = specNames.TryGetValue(g.Key.ProcedureId.ToString(), out var n) ? n : "";
            sb.Append($"<tr><td>{g.Key.ProcedureName}</td><td>{completedCount}</td><td>{specName}</td></tr>");
        }

        sb.Append("</tbody></table>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    private static string ComputeSha256(byte[] bytes)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        // Returns 64 lowercase hex characters for the 32-byte digest, the form GetData returns and
        // Save stores.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // Допустимые типы документов для КЭП
    static readonly string[] AllowedEntityTypes = { "contract", "routesheet", "act" };
}
