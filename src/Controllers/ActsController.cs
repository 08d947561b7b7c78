/*
 * Serves the service act tied to a contract. It reports the act's state, builds its .docx from an
 * act template, serves that file for download, records employee and patient signatures, and
 * deletes the act with its related records. Creation fills the template with contract data and
 * writes the file under ContractsDir. Only the file name is stored on the ServiceAct row, so
 * download and delete rebuild the full path from the same folder. Signing steps go through
 * ActSigningService, after which the controller adds its own audit log entry and saves it
 * separately. Each endpoint checks either a role list or a PermissionService flag before it
 * touches data.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Route("api/acts")]
[Authorize]
public class ActsController : ControllerBase
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Resolved once, from the process working directory, when the type is first used. Act files
    /// are written and read here by bare file name.
    /// </summary>
    private static readonly string ContractsDir = Path.Combine(Directory.GetCurrentDirectory(), "contracts");

    /// <summary>
    /// Base folder for a template's DocxFilePath, which is stored relative to it.
    /// </summary>
    private static readonly string TemplatesDir = Path.Combine(Directory.GetCurrentDirectory(), "templates");
    private readonly ActSigningService _actSigning;
    private readonly PermissionService _perm;

    public ActsController(AppDbContext db, ActSigningService actSigning, PermissionService perm)
    {
        _db = db;
        _actSigning = actSigning;
        _perm = perm;
    }

    // GET /api/acts/contract/{contractId}
    [HttpGet("contract/{contractId:int}")]
    public async Task<IActionResult> GetByContract(int contractId)
    {
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        // Create refuses a second act for the same contract, so at most one row is expected here.
        var act = await _db.ServiceActs.FirstOrDefaultAsync(a => a.ContractId == contractId);
        // A missing act is answered with 200 and act set to null, not with 404.
        if (act is null) return Ok(new { act = (object?)null });

        string? templateName = null;
        if (act.TemplateId is not null)
        {
            // Looked up separately and left null if the template row no longer exists.
            templateName = await _db.DocumentTemplates.Where(t => t.Id == act.TemplateId.Value).Select(t => t.Name).FirstOrDefaultAsync();
        }

        // Последняя подпись по акту
        var sig = await _db.DocumentSignatures
            .Where(s => s.EntityType == "act" && s.EntityId == act.Id)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new { s.SignerName, s.CertificateSubject, s.Verified, s.CreatedAt })
            .FirstOrDefaultAsync();

        // True if any signing row for this act is in employee_signed status, regardless of its
        // age.
        var hasEmployeeSigning = await _db.ActSignings.AnyAsync(s => s.ActId == act.Id && s.Status == "employee_signed");
        // Only the most recent pending or signed patient request by SentAt is returned. Rows in
        // employee_signed status are excluded, because that status is reported through
        // hasEmployeeSigning.
        var otp = await _db.ActSignings
            .Where(s => s.ActId == act.Id && (s.Status == "pending" || s.Status == "signed"))
            .OrderByDescending(s => s.SentAt)
            .Select(s => new { s.Status, s.PatientPhone, s.SentAt, s.SignedAt, s.ExpiresAt })
            .FirstOrDefaultAsync();

        return Ok(new
        {
            act = new
            {
                act.Id,
                act.ContractId,
                act.ActNumber,
                act.Status,
                act.DocxFilePath,
                templateName,
                act.EmployeeSignedAt,
                act.PatientSignedAt,
                act.PatientPhone,
                act.CreatedAt
            },
            hasEmployeeSigning,
            signature = sig,
            otp
        });
    }

    // POST /api/acts — создать акт об оказании услуг
    public record CreateActDto(int ContractId, int TemplateId);

    [HttpPost]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> Create([FromBody] CreateActDto dto)
    {
        // Client, Department and Signer are loaded because both renderers need all three.
        var contract = await _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .FirstOrDefaultAsync(c => c.Id == dto.ContractId);

        // A contract whose client, department or signer is missing gets the same "not found"
        // answer as a contract that does not exist.
        if (contract is null || contract.Client is null || contract.Department is null || contract.Signer is null)
        {
            return BadRequest("Договор не найден");
        }

        // Enforces one act per contract, the rule GetByContract relies on.
        var exists = await _db.ServiceActs.AnyAsync(a => a.ContractId == dto.ContractId);
        if (exists)
        {
            return BadRequest("Акт для этого договора уже создан");
        }

        // Ищем шаблон. Выбранный пользователем шаблон ДОЛЖЕН быть шаблоном акта
        // (Kind = "act"). Если не найден — сразу возвращаем понятную ошибку, без
        // какого-либо скрытого фолбэка на «первый попавшийся» шаблон.
        var template = await _db.DocumentTemplates.FindAsync(dto.TemplateId);
        if (template is null)
        {
            return BadRequest("Шаблон не найден");
        }

        // Kind is compared case-insensitively, so "Act" and "ACT" are also accepted.
        if (!string.Equals(template.Kind, "act", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest("Выбранный шаблон не является шаблоном акта");
        }

        // The act number is taken directly from the contract number.
        var actNumber = contract.ContractNumber; // общая сквозная нумерация: номер акта = номер договора
        var now = DateTime.UtcNow;

        // Две независимые ветки, ни одна не проверяет значение Format —
        // наличие .docx = Word, иначе наличие HtmlContent = HTML.
        byte[] docxBytes;
        // When a template has both a .docx file and HtmlContent, the .docx branch wins.
        if (!string.IsNullOrWhiteSpace(template.DocxFilePath))
        {
            var tplPath = Path.Combine(TemplatesDir, template.DocxFilePath);
            if (!System.IO.File.Exists(tplPath))
            {
                return BadRequest("Файл шаблона (.docx) не найден на сервере");
            }

            // The same UTC timestamp is passed for both date arguments.
            docxBytes = DocxTemplateRenderer.Render(tplPath, contract.Client, contract.Department, contract.Signer, actNumber, now, now, null);
        }
        else if (!string.IsNullOrWhiteSpace(template.HtmlContent))
        {
            var html = DocumentTemplateRenderer.Render(template.HtmlContent, contract.Client, contract.Department, contract.Signer, actNumber, now, now);
            // The HTML branch renders to HTML first and then converts it, so both branches end
            // with .docx bytes.
            docxBytes = DocxHtmlConverter.HtmlToDocx(html);
        }
        else
        {
            return BadRequest("Шаблон акта пуст: нет ни Word-файла, ни HTML-содержимого");
        }

        if (!Directory.Exists(ContractsDir))
        {
            Directory.CreateDirectory(ContractsDir);
        }

        // Each invalid file-name character becomes a split point, and the pieces are rejoined with
        // underscores. For example, "12/3" becomes "12_3", and "A/:B" becomes "A__B".
        var safeActNo = string.Join("_", actNumber.Split(Path.GetInvalidFileNameChars()));
        // The name is act_, then the sanitized number, then a fourteen-digit UTC timestamp, which
        // keeps files for equal numbers apart.
        var fileName = $"act_{safeActNo}_{now:yyyyMMddHHmmss}.docx";
        var fullPath = Path.Combine(ContractsDir, fileName);
        await System.IO.File.WriteAllBytesAsync(fullPath, docxBytes);

        var act = new ServiceAct
        {
            ContractId = contract.Id,
            TemplateId = template.Id,
            ActNumber = actNumber,
            DocxFilePath = fileName,
            Status = "draft",
            CreatedAt = now
        };
        _db.ServiceActs.Add(act);
        // This first save is needed so that act.Id is assigned before the audit entry references
        // it.
        await _db.SaveChangesAsync();

        // May be null. The audit entry is then written without an actor.
        var actorUserId = GetCurrentUserId();
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "create",
            Entity = "act",
            EntityId = act.Id,
            DiffJson = JsonSerializer.Serialize(new { dto.ContractId, dto.TemplateId, fileName }),
            ActorUserId = actorUserId,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            CreatedAt = now
        });

        // A second save commits the audit entry. It runs only after the act row is already stored.
        await _db.SaveChangesAsync();

        return Ok(new
        {
            act.Id,
            act.ContractId,
            act.ActNumber,
            act.Status,
            templateName = template.Name,
            act.CreatedAt,
            message = "Акт об оказании услуг сформирован"
        });
    }

    // Скачать DOCX акта
    [HttpGet("{id:int}/download")]
    public async Task<IActionResult> Download(int id)
    {
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var act = await _db.ServiceActs.FindAsync(id);
        if (act is null) return NotFound("Акт не найден");
        if (string.IsNullOrWhiteSpace(act.DocxFilePath)) return NotFound("DOCX акта не сгенерирован");

        // DocxFilePath holds only the file name, so the path depends on ContractsDir being the
        // same folder used by Create.
        var fullPath = Path.Combine(ContractsDir, act.DocxFilePath);
        if (!System.IO.File.Exists(fullPath)) return NotFound("Файл акта не найден на сервере");

        var bytes = await System.IO.File.ReadAllBytesAsync(fullPath);
        // The download name is built from the act number with the same sanitizing, not from the
        // stored timestamped name.
        var safeNo = string.Join("_", act.ActNumber.Split(Path.GetInvalidFileNameChars()));
        return File(bytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "Акт_" + safeNo + ".docx");
    }

    // Отметить, что сотрудник подписал акт КЭП
    [HttpPost("{id:int}/mark-employee-signed")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> MarkEmployeeSigned(int id)
    {
        var sub = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // Unlike GetCurrentUserId, a missing or non-numeric user id here ends the request with
        // 401, because the service call needs an int.
        if (!int.TryParse(sub, out var actorUserId)) return Unauthorized();

        var (ok, data) = await _actSigning.MarkEmployeeSignedAsync(id, actorUserId);
        // On failure, the second tuple value is passed back to the client as the message.
        if (!ok) return BadRequest(new { message = data });
        return Ok(new { message = "Акт отмечен как подписанный КЭП" });
    }

    // Отправить акт на подписание пациенту (OTP по СМС)
    public record SendForSigningDto(string PatientPhone);

    [HttpPost("{id:int}/send-for-signing")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> SendForSigning(int id, [FromBody] SendForSigningDto dto)
    {
        // The phone is normalized to +7XXXXXXXXXX before the service sees it. Invalid input never
        // reaches the service.
        if (!TryNormalizePhone(dto.PatientPhone, out var normalized))
            return BadRequest("Некорректный номер телефона. Ожидается российский номер, например +79001234567");

        var (signing, message) = await _actSigning.SendOtpAsync(id, normalized);
        // A null signing means the service refused. Its message is passed straight back to the
        // client.
        if (signing is null) return BadRequest(new { message });

        var actorUserId = GetCurrentUserId();
        // The audit entry is added only after the service succeeds, and it records the normalized
        // phone stored on the signing.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "send_for_signing",
            Entity = "act",
            EntityId = id,
            DiffJson = JsonSerializer.Serialize(new { signingId = signing.Id, patientPhone = signing.PatientPhone }),
            ActorUserId = actorUserId,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            CreatedAt = DateTime.UtcNow
        });
        await _db.SaveChangesAsync();

        return Ok(new { message = "СМС с кодом отправлено пациенту", signingId = signing.Id, expiresAt = signing.ExpiresAt });
    }

    public record VerifyOtpDto(string OtpCode);

    // Пациент подписывает акт (после проверки OTP)
    [HttpPost("{id:int}/verify-otp-and-sign")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> VerifyOtpAndSign(int id, [FromBody] VerifyOtpDto dto)
    {
        // The IP address and user agent are captured once, passed to the service, and reused in
        // the audit entry, so both records match.
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
        var userAgent = Request.Headers.UserAgent.ToString();
        var userId = GetCurrentUserId();

        var (ok, message) = await _actSigning.VerifyOtpAndSignAsync(id, dto.OtpCode, userId, ipAddress, userAgent);
        // On failure nothing is logged here. Any record of failed attempts is up to the service.
        if (!ok) return BadRequest(new { message });

        _db.AuditLogs.Add(new AuditLog
        {
            Action = "sign_patient_inline",
            Entity = "act",
            EntityId = id,
            DiffJson = JsonSerializer.Serialize(new { signing = "inline_otp" }),
            ActorUserId = userId,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            CreatedAt = DateTime.UtcNow
        });
        await _db.SaveChangesAsync();

        return Ok(new { message = "Акт подписан пациентом (электронная подпись)" });
    }

    // Удаление акта вместе с его файлами, OTP-запросами и подписями.
    // superadmin — безусловно; иначе — право DataCorrection.
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        // Only the first Role claim is read. Its value is compared with superadmin
        // case-insensitively; users who are not superadmin need the DataCorrection permission.
        var role = User.FindFirst(ClaimTypes.Role)?.Value ?? "";
        var isSuperAdmin = string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase);
        if (!isSuperAdmin && !await _perm.Can(p => p.DataCorrection)) return Forbid();

        var act = await _db.ServiceActs.FindAsync(id);
        if (act is null) return NotFound("Акт не найден");

        // Физические файлы акта с диска
        if (!string.IsNullOrWhiteSpace(act.DocxFilePath))
        {
            var path = Path.Combine(ContractsDir, act.DocxFilePath);
            // Errors while deleting a file are swallowed, so a locked or missing file does not
            // stop the database cleanup.
            if (System.IO.File.Exists(path)) { try { System.IO.File.Delete(path); } catch { /* ignore */ } }
            // A .pdf with the same base name next to the .docx is removed as well.
            var pdf = Path.ChangeExtension(path, ".pdf");
            if (System.IO.File.Exists(pdf)) { try { System.IO.File.Delete(pdf); } catch { /* ignore */ } }
        }

        // The removals below are only tracked at this point and are committed together with the
        // act and the audit entry by the single save at the end.
        var signings = await _db.ActSignings.Where(s => s.ActId == id).ToListAsync();
        _db.ActSignings.RemoveRange(signings);

        var sigs = await _db.DocumentSignatures.Where(s => s.EntityType == "act" && s.EntityId == id).ToListAsync();
        _db.DocumentSignatures.RemoveRange(sigs);

        _db.ServiceActs.Remove(act);
        var actorUserId = GetCurrentUserId();
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "delete", Entity = "act", EntityId = id,
            DiffJson = JsonSerializer.Serialize(new { act.ContractId, act.ActNumber, act.DocxFilePath }),
            ActorUserId = actorUserId,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            CreatedAt = DateTime.UtcNow
        });
        // One save commits the removal of signing requests, signatures, the act and the new audit
        // entry together.
        await _db.SaveChangesAsync();
        return Ok(new { message = "Акт удалён" });
    }

    /// <summary>
    /// Parses the NameIdentifier claim as an int. It returns null when the claim is absent or not
    /// numeric, and callers then store audit entries with no actor.
    /// </summary>
    private int? GetCurrentUserId()
    {
        var sub = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        return int.TryParse(sub, out var id) ? id : null;
    }

    // Приводит к единому формату +7XXXXXXXXXX
    private static bool TryNormalizePhone(string? phone, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(phone)) return false;

        // Only digits are kept, so "+7 (900) 123-45-67" becomes "79001234567".
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // Eleven digits starting with 8 or 7 get a leading 7 ("89001234567" becomes
        // "79001234567"). Ten digits get 7 prepended ("9001234567" becomes "79001234567"). Every
        // other length is rejected.
        if (digits.Length == 11 && (digits[0] == '8' || digits[0] == '7')) digits = "7" + digits[1..];
        else if (digits.Length == 10) digits = "7" + digits;
        else return false;

        if (digits.Length != 11 || digits[0] != '7') return false;
        normalized = "+" + digits;
        return true;
    }
}
