/*
 * Exposes the HTTP endpoints for electronic signing of contracts. Staff endpoints, limited by
 * role, start a patient signing request for a phone number, cancel it, read its status, sign as
 * the employee or mark the contract as employee-signed, list certificates, and sign for the
 * patient in one step with an OTP. Anonymous endpoints, keyed by a link token, let the patient
 * view the contract, check the OTP and sign. The signing work is done by SigningService and
 * CryptoProService. This controller checks preconditions, normalises the phone number and adds an
 * AuditLog row after a successful send, cancel or inline patient signing.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// Контроллер электронной подписи договоров
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class SigningsController : ControllerBase
{
    /// <summary>
    /// Used directly for the contract and client lookups and for adding audit rows; the signing
    /// data itself goes through SigningService.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly SigningService _signingService;
    private readonly CryptoProService _cryptoPro;

    public SigningsController(AppDbContext db, SigningService signingService, CryptoProService cryptoPro)
    {
        _db = db;
        _signingService = signingService;
        _cryptoPro = cryptoPro;
    }

    /// <summary>
    /// Отправить договор на подписание (создать запрос)
    /// </summary>
    [HttpPost("contracts/{contractId}/send-for-signing")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> SendForSigning(int contractId, [FromBody] SendForSigningDto dto)
    {
        // FindAsync looks the contract up by primary key, so an unknown id returns 404 before any
        // status check.
        var contract = await _db.Contracts.FindAsync(contractId);
        if (contract == null)
            return NotFound("Договор не найден");

        // Сотрудник может отправить на подписание как draft, так и signed
        // signed означает что нужно подписание пациента
        if (contract.Status != "draft" && contract.Status != "signed")
            return BadRequest("Отправить на подписание можно только черновик или договор, подписанный сотрудником");

        // The service receives the normalised "+7XXXXXXXXXX" form, not the raw input, so every
        // stored phone has the same shape.
        if (!TryNormalizePhone(dto.PatientPhone, out var normalizedPhone))
            return BadRequest("Некорректный номер телефона. Ожидается российский номер, например +79001234567");

        // A null result means sending failed; the method returns early, so no audit row is
        // written.
        var signing = await _signingService.SendForSigningAsync(contractId, normalizedPhone, dto.IncludeLink);
        if (signing == null)
            return BadRequest("Ошибка отправки");

        // Log
        var actorIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-numeric NameIdentifier claim gives a null actor, and the audit row is
        // still written.
        int? actorId = int.TryParse(actorIdStr, out var id) ? id : null;

        // The diff records only the new signing id and the phone it was sent to.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "send_for_signing",
            Entity = "contract",
            EntityId = contractId,
            DiffJson = JsonSerializer.Serialize(new { signing.Id, signing.PatientPhone }),
            ActorUserId = actorId,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            CreatedAt = DateTime.UtcNow
        });
        // Saves the audit row added just above, after the service call has already returned a
        // signing.
        await _db.SaveChangesAsync();

        // The signing id and its expiry are returned so the caller can show when the link stops
        // working.
        return Ok(new
        {
            Message = "Договор отправлен на подписание",
            signing.Id,
            signing.ExpiresAt
        });
    }

    /// <summary>
    /// Получить статус подписания
    /// </summary>
    [HttpGet("contracts/{contractId}/signing-status")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> GetSigningStatus(int contractId)
    {
        // When there is no signing, Ok(null) is returned, so the caller gets a success response
        // with no status object rather than 404.
        var status = await _signingService.GetSigningStatusAsync(contractId);
        if (status == null)
            return Ok(null);

        return Ok(status);
    }

    /// <summary>
    /// Отменить подписание
    /// </summary>
    [HttpPost("contracts/{contractId}/cancel-signing")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> CancelSigning(int contractId)
    {
        // A false result from the service is reported as 404, and no audit row is written.
        var success = await _signingService.CancelSigningAsync(contractId);
        if (!success)
            return NotFound();

        // Log
        var actorIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        int? actorId = int.TryParse(actorIdStr, out var id) ? id : null;

        // Cancelling has no changed fields to record, so the diff is an empty JSON object.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "cancel_signing",
            Entity = "contract",
            EntityId = contractId,
            DiffJson = "{}",
            ActorUserId = actorId,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            UserAgent = Request.Headers.UserAgent.ToString(),
            CreatedAt = DateTime.UtcNow
        });
        await _db.SaveChangesAsync();

        return Ok(new { message = "Подписание отменено" });
    }

    /// <summary>
    /// Сотрудник подписывает договор КЭП (сразу после создания)
    /// </summary>
    [HttpPost("contracts/{contractId}/sign-employee")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> SignAsEmployee(int contractId, [FromBody] SignEmployeeDto? dto = null)
    {
        // This endpoint needs a numeric user id to attribute the signature, so a missing or
        // non-numeric claim gives 401.
        var userIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (!int.TryParse(userIdStr, out var userId))
            return Unauthorized();

        // The body is optional; without it, a null thumbprint is passed to the service.
        var (success, message, signResult) = await _signingService.SignAsEmployeeAsync(contractId, userId, dto?.CertificateThumbprint);
        
        if (!success)
            return BadRequest(new { error = message });

        // signResult may be null even on success, in which case the fields come back null and
        // isTestSignature is false.
        return Ok(new { 
            message = "Договор подписан КЭП", 
            signedAt = signResult?.SignedAt,
            algorithm = signResult?.Algorithm,
            isTestSignature = signResult?.IsTestSignature ?? false,
            certificateSubject = signResult?.CertificateSubject
        });
    }

    /// <summary>
    /// Сотрудник отмечает договор как подписанный КЭП (без подписи через CryptoPro)
    /// </summary>
    [HttpPost("contracts/{contractId}/mark-employee-signed")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> MarkEmployeeSigned(int contractId)
    {
        var userIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (!int.TryParse(userIdStr, out var userId))
            return Unauthorized();

        // No certificate is involved here; the service only records the employee mark for this
        // user.
        var (success, message) = await _signingService.MarkEmployeeSignedAsync(contractId, userId);
        
        if (!success)
            return BadRequest(new { error = message });

        return Ok(new { message = "Договор отмечен как подписанный КЭП" });
    }

    /// <summary>
    /// Получить статус подписи сотрудника
    /// </summary>
    [HttpGet("contracts/{contractId}/employee-signing-status")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> GetEmployeeSigningStatus(int contractId)
    {
        var status = await _signingService.GetEmployeeSigningStatusAsync(contractId);
        if (status == null)
            return Ok(null);

        return Ok(status);
    }

    /// <summary>
    /// Получить список доступных сертификатов ЭП
    /// </summary>
    [HttpGet("certificates")]
    [Authorize(Roles = "superadmin,admin,head")]
    public IActionResult GetCertificates()
    {
        // This call is synchronous, and unlike most other staff endpoints its role list does not
        // include "test".
        var certificates = _cryptoPro.GetAvailableCertificates();
        return Ok(certificates);
    }

    /// <summary>
    /// Подписать договор пациентом - проверить OTP и выполнить подпись за один шаг
    /// </summary>
    [HttpPost("contracts/{contractId}/verify-otp-and-sign")]
    [Authorize(Roles = "superadmin,admin,head,test")]
    public async Task<IActionResult> VerifyOtpAndSignInline(int contractId, [FromBody] VerifyOtpInlineDto dto)
    {
        // The IP address and user agent are read once and used both for the service call and for
        // the audit row.
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
        var userAgent = Request.Headers.UserAgent.ToString();

        var (success, message) = await _signingService.VerifyOtpAndSignInlineAsync(contractId, dto.OtpCode, ipAddress, userAgent);
        
        if (!success)
            return BadRequest(new { error = message });

        // Log
        var actorIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // The actor is the staff user who entered the patient's OTP, not the patient.
        int? actorId = int.TryParse(actorIdStr, out var id) ? id : null;

        _db.AuditLogs.Add(new AuditLog
        {
            Action = "sign_patient_inline",
            Entity = "contract",
            EntityId = contractId,
            DiffJson = JsonSerializer.Serialize(new { method = "inline_otp" }),
            ActorUserId = actorId,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            CreatedAt = DateTime.UtcNow
        });
        await _db.SaveChangesAsync();

        return Ok(new { message = "Договор подписан пациентом (электронная подпись)" });
    }

    /// <summary>
    /// Анонимная страница подписания (для пациента по ссылке)
    /// </summary>
    [HttpGet("public/{token}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetPublicSigningPage(string token)
    {
        // A token that is unknown, or whose contract did not load, is reported the same way, as an
        // invalid link.
        var signing = await _signingService.GetByTokenAsync(token);
        if (signing == null || signing.Contract == null)
            return NotFound(new { error = "Ссылка недействительна" });

        // Expiry only applies while the contract is unsigned; for example, a signing that expired
        // yesterday with status "signed" skips this branch and is reported as "signed" by the next
        // one. Both branches send empty strings for the HTML and the patient name, so the contract
        // text is not shown.
        if (signing.ExpiresAt < DateTime.UtcNow && signing.Status != "signed")
            return Ok(new PublicSigningPageDto(
                signing.ContractId,
                signing.Contract.ContractNumber,
                "",
                "",
                "expired",
                signing.ExpiresAt
            ));

        if (signing.Status == "signed")
            return Ok(new PublicSigningPageDto(
                signing.ContractId,
                signing.Contract.ContractNumber,
                "",
                "",
                "signed",
                signing.ExpiresAt
            ));

        // The client is loaded only for an active link; a missing client gives an empty name.
        var client = await _db.Clients.FindAsync(signing.Contract.ClientId);
        // Trim removes the trailing space left by an empty middle name, so "Ivanov Ivan " becomes
        // "Ivanov Ivan".
        var patientName = client != null 
            ? $"{client.LastName} {client.FirstName} {client.MiddleName}".Trim()
            : "";

        // Only this branch sends the full contract HTML, together with the stored signing status.
        return Ok(new PublicSigningPageDto(
            signing.ContractId,
            signing.Contract.ContractNumber,
            signing.Contract.HtmlContent,
            patientName,
            signing.Status,
            signing.ExpiresAt
        ));
    }

    /// <summary>
    /// Проверить OTP код (для предварительной проверки)
    /// </summary>
    [HttpPost("public/{token}/verify")]
    [AllowAnonymous]
    public async Task<IActionResult> VerifyOtp(string token, [FromBody] VerifyOtpDto dto)
    {
        // This check does not sign anything. A wrong code and an expired link give the same error
        // message.
        var isValid = await _signingService.VerifyOtpAsync(token, dto.OtpCode);
        if (!isValid)
            return BadRequest(new { error = "Неверный код или ссылка истекла" });

        return Ok(new { message = "Код подтверждён" });
    }

    /// <summary>
    /// Подписать документ (анонимно, для пациента по ссылке)
    /// </summary>
    [HttpPost("public/{token}/sign")]
    [AllowAnonymous]
    public async Task<IActionResult> SignDocument(string token, [FromBody] SignDocumentDto dto)
    {
        var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
        var userAgent = Request.Headers.UserAgent.ToString();

        // The OTP is passed again at signing time. This anonymous path adds no AuditLog row of its
        // own.
        var (success, message) = await _signingService.SignAsync(token, dto.OtpCode, ipAddress, userAgent);
        if (!success)
            return BadRequest(new { error = message });

        return Ok(new { message = "Договор подписан" });
    }

    /// <summary>
    /// Нормализация телефона в формат 7XXXXXXXXXX (11 цифр)
    /// </summary>
    /// <param name="phone">Входной телефон</param>
    /// <param name="normalized">Нормализованный телефон</param>
    private static bool TryNormalizePhone(string phone, out string normalized)
    {
        // On any failure the out value stays an empty string.
        normalized = string.Empty;

        // Worked examples: "8 (900) 123-45-67" keeps the digits 89001234567, which has 11 digits
        // and starts with 8, so it becomes 79001234567. "9001234567" has 10 digits and gets a 7
        // prepended. Any other count, or 11 digits starting with something other than 7 or 8,
        // returns false.
        if (string.IsNullOrWhiteSpace(phone))
            return false;

        // Оставляем только цифры
        var digits = new string(phone.Where(char.IsDigit).ToArray());

        // Нормализация 8-900-1234567 -> 79001234567
        if (digits.Length == 11 && (digits[0] == '8' || digits[0] == '7'))
            digits = "7" + digits[1..];
        else if (digits.Length == 10)
            digits = "7" + digits;
        else
            return false;

        // Проверка формата 7XXXXXXXXXX
        if (digits.Length != 11 || digits[0] != '7')
            return false;

        // The plus sign is added last, so a successful result is always "+7" followed by ten
        // digits, twelve characters in all.
        normalized = "+" + digits;
        return true;
    }
}
