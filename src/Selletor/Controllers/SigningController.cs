/*
 * Exposes the HTTP endpoints for electronic signing of contracts and acts, and for reading the
 * signing journal. Each action reads the caller's id, name, IP and user agent from the request,
 * checks a permission through PermissionService, and hands the work to SigningService for
 * contracts or ActSigningService for acts. Tuple results from the services become Ok on success or
 * BadRequest with the service message on failure. The two status endpoints need only an
 * authenticated caller. The journal endpoint queries the database context directly, composing
 * optional filters before ordering, limiting and counting.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor/signing")]
[Authorize]
public class SigningController : ControllerBase
{
    /// <summary>
    /// The database context is used only by Journal; all signing work goes through the two
    /// services.
    /// </summary>
    private readonly SelletorDbContext _db;
    private readonly SigningService _signing;
    private readonly ActSigningService _actSigning;
    private readonly PermissionService _permissionService;

    public SigningController(SelletorDbContext db, SigningService signing, ActSigningService actSigning, PermissionService permissionService)
    {
        _db = db; _signing = signing; _actSigning = actSigning; _permissionService = permissionService;
    }

    /// <summary>
    /// Falls back to 0 when the claim is missing or not an integer, and that 0 is passed on to the
    /// permission check and the services unchanged.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;
    private string UserName => User.FindFirstValue(ClaimTypes.Name) ?? "Unknown";
    private string? Ip => HttpContext.Connection.RemoteIpAddress?.ToString();
    /// <summary>
    /// An absent or empty User-Agent header becomes null rather than an empty string.
    /// </summary>
    private string? Ua => Request.Headers.UserAgent.ToString() is { Length: > 0 } ua ? ua : null;

    [HttpGet("contracts/{contractId}/status")]
    public async Task<IActionResult> Status(Guid contractId)
    {
        // No permission check is made here beyond [Authorize], and a null result from the service
        // is returned as 404.
        var r = await _signing.GetStatusAsync(contractId);
        return r != null ? Ok(r) : NotFound();
    }

    public record SendOtpRequest(string Phone);

    [HttpPost("contracts/{contractId}/send-otp")]
    public async Task<IActionResult> SendOtp(Guid contractId, [FromBody] SendOtpRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        // A null phone becomes an empty string and surrounding spaces are trimmed; any further
        // validation of the number is left to the service.
        var (success, message, data) = await _signing.SendOtpAsync(contractId, req.Phone?.Trim() ?? "", UserId, UserName, Ip);
        return success ? Ok(data) : BadRequest(new { message });
    }

    public record VerifyOtpRequest(string Code);

    [HttpPost("contracts/{contractId}/verify-otp")]
    public async Task<IActionResult> VerifyOtp(Guid contractId, [FromBody] VerifyOtpRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        // Whitespace-only codes are rejected here, so the service always receives a non-empty
        // trimmed code.
        if (string.IsNullOrWhiteSpace(req.Code)) return BadRequest(new { message = "Введите код из SMS" });
        var (success, message, data) = await _signing.VerifyOtpAsync(contractId, req.Code.Trim(), UserId, UserName, Ip, Ua);
        // On success both the service data and its message are returned, unlike SendOtp, which
        // returns only the data.
        return success ? Ok(new { data, message }) : BadRequest(new { message });
    }

    [HttpPost("contracts/{contractId}/cancel-electronic")]
    public async Task<IActionResult> CancelElectronic(Guid contractId)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        var (success, message) = await _signing.CancelElectronicAsync(contractId, UserId, UserName, Ip);
        // The service message is ignored on success and a fixed text is returned instead; it is
        // used only on failure.
        return success ? Ok(new { message = "Электронное подписание отменено. Договор отмечен как подписанный собственноручно." }) : BadRequest(new { message });
    }

    // --- КЭП сотрудника ---
    [HttpGet("contracts/{contractId}/kep-data")]
    public async Task<IActionResult> KepData(Guid contractId)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        var (ok, msg, data) = await _signing.GetKepDataAsync(contractId);
        return ok ? Ok(data) : BadRequest(new { message = msg });
    }

    /// <summary>
    /// Carries the Base64 signature made on the client, the document hash it was computed over, and
    /// optional certificate details taken from the signer's certificate.
    /// </summary>
    public record KepSignRequest(string SignatureBase64, string DocumentHash, string? CertificateSubject, string? CertificateThumbprint, string? CertificateIssuer);

    [HttpPost("contracts/{contractId}/kep")]
    public async Task<IActionResult> SaveKep(Guid contractId, [FromBody] KepSignRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        if (string.IsNullOrWhiteSpace(req.SignatureBase64)) return BadRequest(new { message = "Подпись не передана" });
        // A null DocumentHash is passed as an empty string, while the certificate fields may be
        // passed as null.
        var (ok, msg) = await _signing.SaveKepSignatureAsync(contractId, req.SignatureBase64, req.DocumentHash ?? "", req.CertificateSubject, req.CertificateThumbprint, req.CertificateIssuer, UserId, UserName, Ip, Ua);
        return ok ? Ok(new { message = "Договор подписан КЭП сотрудника" }) : BadRequest(new { message = msg });
    }

    // --- Подписание актов (OTP + КЭП сотрудника) ---
    [HttpGet("acts/{actId}/status")]
    public async Task<IActionResult> ActStatus(Guid actId)
    {
        // Mirrors the contract status endpoint: authentication only, and 404 when the act is
        // unknown.
        var r = await _actSigning.GetStatusAsync(actId);
        return r != null ? Ok(r) : NotFound();
    }

    [HttpPost("acts/{actId}/send-otp")]
    public async Task<IActionResult> ActSendOtp(Guid actId, [FromBody] SendOtpRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        // Acts reuse the contract request records, so both flows share the same request body
        // shape.
        var (success, message, data) = await _actSigning.SendOtpAsync(actId, req.Phone?.Trim() ?? "", UserId, UserName, Ip);
        return success ? Ok(data) : BadRequest(new { message });
    }

    [HttpPost("acts/{actId}/verify-otp")]
    public async Task<IActionResult> ActVerifyOtp(Guid actId, [FromBody] VerifyOtpRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        if (string.IsNullOrWhiteSpace(req.Code)) return BadRequest(new { message = "Введите код из SMS" });
        var (success, message, data) = await _actSigning.VerifyOtpAsync(actId, req.Code.Trim(), UserId, UserName, Ip, Ua);
        return success ? Ok(new { data, message }) : BadRequest(new { message });
    }

    [HttpGet("acts/{actId}/kep-data")]
    public async Task<IActionResult> ActKepData(Guid actId)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        var (ok, msg, data) = await _actSigning.GetKepDataAsync(actId);
        return ok ? Ok(data) : BadRequest(new { message = msg });
    }

    [HttpPost("acts/{actId}/kep")]
    public async Task<IActionResult> ActSaveKep(Guid actId, [FromBody] KepSignRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents")) return Forbid();
        if (string.IsNullOrWhiteSpace(req.SignatureBase64)) return BadRequest(new { message = "Подпись не передана" });
        var (ok, msg) = await _actSigning.SaveKepSignatureAsync(actId, req.SignatureBase64, req.DocumentHash ?? "", req.CertificateSubject, req.CertificateThumbprint, req.CertificateIssuer, UserId, UserName, Ip, Ua);
        return ok ? Ok(new { message = "Акт подписан КЭП сотрудника" }) : BadRequest(new { message = msg });
    }

    // --- Журнал подписания ---
    // Фильтры по периоду, типу и событию + поиск по номеру документа/ФИО подписанта/ФИО сотрудника/замаскированному телефону.
    [HttpGet("journal")]
    public async Task<IActionResult> Journal([FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] string? type, [FromQuery] string? eventName, [FromQuery] string? search, [FromQuery] int limit = 500)
    {
        // The journal is guarded by view_audit, not generate_documents, so a user who can sign may
        // still be refused here.
        if (!await _permissionService.HasPermissionAsync(UserId, "view_audit")) return Forbid();

        IQueryable<Models.SignatureJournalEntry> q = _db.SignatureJournal.AsNoTracking();
        // SpecifyKind only relabels the incoming value as UTC without converting it, so the client
        // is expected to send UTC times; the lower bound is inclusive.
        if (from.HasValue) q = q.Where(j => j.EventAt >= DateTime.SpecifyKind(from.Value, DateTimeKind.Utc));
        // The upper bound is the next day, exclusive: a to value at midnight includes that whole
        // day, and a value with a time of day extends to the same time on the following day.
        if (to.HasValue) q = q.Where(j => j.EventAt < DateTime.SpecifyKind(to.Value, DateTimeKind.Utc).AddDays(1));
        // Type and event are matched exactly, while search below is a case-insensitive substring
        // match.
        if (!string.IsNullOrEmpty(type)) q = q.Where(j => j.SignatureType == type);
        if (!string.IsNullOrEmpty(eventName)) q = q.Where(j => j.Event == eventName);
        if (!string.IsNullOrEmpty(search))
        {
            var s = search.Trim();
            // ILike with surrounding % wildcards matches the term anywhere in any of the four
            // fields; null fields are skipped.
            q = q.Where(j =>
                (j.DocumentNumber != null && EF.Functions.ILike(j.DocumentNumber, $"%{s}%")) ||
                (j.SignerName != null && EF.Functions.ILike(j.SignerName, $"%{s}%")) ||
                (j.ActorName != null && EF.Functions.ILike(j.ActorName, $"%{s}%")) ||
                (j.PatientPhoneMasked != null && EF.Functions.ILike(j.PatientPhoneMasked, $"%{s}%")));
        }

        // Out-of-range limits are pulled into 1..2000, so 0 becomes 1 and 5000 becomes 2000.
        limit = Math.Clamp(limit, 1, 2000);
        var items = await q.OrderByDescending(j => j.EventAt).Take(limit).ToListAsync();
        // Counting runs as a separate query without Take, so total reports every matching row and
        // can exceed the number of returned items.
        var total = await q.CountAsync();
        return Ok(new { total, items });
    }
}
