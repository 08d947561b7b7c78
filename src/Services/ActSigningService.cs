/*
 * Runs two-party signing of service acts: the employee's qualified signature is recorded only once
 * a detached signature row already exists, and the patient signs with a one-time SMS code.
 * SendOtpAsync expires older pending signings, stores a bcrypt hash of a new six-digit code and
 * texts the plain code. VerifyOtpAndSignAsync checks the code against the newest pending row and
 * counts failures toward a 15-minute lock. Each successful signature updates the ServiceAct,
 * saves, and then calls RegenerateActDocxAsync, which renders the template again with stamps built
 * from the ActSigning and DocumentSignature rows. Document hashes are SHA-256 over the act's DOCX
 * in the contracts folder, and events go to the signature journal.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Net.Http;

namespace Ixdezo.Api.Services;

/// <summary>
/// ActSigning.Status values used here are pending, expired, signed (patient) and employee_signed.
/// ServiceAct.Status moves among draft, employee_signed, pending_signing and signed.
/// </summary>
public class ActSigningService
{
    /// <summary>
    /// Both folders are resolved once, from the process working directory when the type is first
    /// used. Stored act and template file names are relative and are joined onto these folders.
    /// </summary>
    private static readonly string ContractsDir = Path.Combine(Directory.GetCurrentDirectory(), "contracts");
    private static readonly string TemplatesDir = Path.Combine(Directory.GetCurrentDirectory(), "templates");

    private readonly AppDbContext _db;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly CryptoProService _cryptoPro;
    private readonly SignatureJournalService _journal;

    public ActSigningService(AppDbContext db, IConfiguration config, IHttpClientFactory httpClientFactory, CryptoProService cryptoPro, SignatureJournalService journal)
    {
        _db = db;
        _config = config;
        _httpClientFactory = httpClientFactory;
        _cryptoPro = cryptoPro;
        _journal = journal;
    }

    /// <summary>
    /// Employee marks the act as signed after CryptoPro EDS. The actual signature
    /// is stored in DocumentSignature (EntityType="act"); here we record the business fact.
    /// </summary>
    public async Task<(bool Success, string? Error)> MarkEmployeeSignedAsync(int actId, int userId)
    {
        var act = await _db.ServiceActs
            .Include(a => a.Contract)
            .FirstOrDefaultAsync(a => a.Id == actId);
        if (act == null) return (false, "Акт не найден");
        // A signed act is refused only if an employee time is also set, so a patient-signed act
        // without one can still take the employee mark.
        if (act.Status == "signed" && act.EmployeeSignedAt != null)
            return (false, "Акт уже подписан сотрудником");

        // Already marked?
        var existingEmp = await _db.ActSignings.FirstOrDefaultAsync(s =>
            s.ActId == actId && s.Status == "employee_signed");
        // This duplicate guard keeps one employee_signed row per act.
        // BuildActSignatureContextAsync later reads that row for the employee stamp.
        if (existingEmp != null) return (false, "Акт уже подписан сотрудником");

        // Must have a detached DocumentSignature
        var hasDocSignature = await _db.DocumentSignatures.AnyAsync(s => s.EntityType == "act" && s.EntityId == actId);
        // The certificate for the stamp is read from this DocumentSignature row. Without the row
        // nothing is recorded and the act is left unchanged.
        if (!hasDocSignature) return (false, "Сначала подпишите акт КЭП (отсоединённая подпись не найдена)");

        // Get signer info
        var signer = await _db.Users.FindAsync(userId);
        // A missing user does not block signing; only the audit name falls back. The row added
        // below holds "KEP" in place of a code and has a ten-year expiry, so it is never matched
        // by VerifyOtpAndSignAsync, which reads only pending rows. Its hash is taken before
        // regeneration writes a new file.
        var signerName = signer?.FullName ?? "Сотрудник";

        // Compute hash of current file
        var hash = ComputeDocxHash(act);

        // Create ActSigning record for the employee signature
        _db.ActSignings.Add(new ActSigning
        {
            ActId = actId,
            Token = Guid.NewGuid().ToString("N"),
            OtpCode = "KEP",
            Status = "employee_signed",
            PatientPhone = "",
            SentAt = DateTime.UtcNow,
            SignedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddYears(10), // EDS doesn't expire
            DocumentHash = hash,
            IpAddress = "client-side",
            UserAgent = "КЭП (CryptoPro Browser plug-in)"
        });

        act.EmployeeSignedAt = DateTime.UtcNow;
        // Only a draft advances. An act already in pending_signing or signed keeps its status, so
        // the employee mark does not undo the patient's progress.
        if (act.Status == "draft") act.Status = "employee_signed";

        _db.AuditLogs.Add(new AuditLog
        {
            Action = "sign_employee_kep",
            Entity = "act",
            EntityId = actId,
            DiffJson = JsonSerializer.Serialize(new { employee = signerName, method = "client_side_kep" }),
            ActorUserId = userId,
            CreatedAt = DateTime.UtcNow
        });

        // The signing row, the act fields and the audit entry are saved together before
        // regeneration, because regeneration reads the employee_signed row back from the database.
        await _db.SaveChangesAsync();

        // Перегенерировать DOCX — подставить ФИО/должность/штамп сотрудника из КЭП сертификата
        await RegenerateActDocxAsync(actId);

        // Success is reported even if regeneration failed, because RegenerateActDocxAsync catches
        // and logs its own errors.
        return (true, null);
    }

    /// <summary>
    /// Starts patient signing. The plain code appears only in the SMS text; the stored and returned
    /// signing holds its bcrypt hash.
    /// </summary>
    public async Task<(ActSigning? Signing, string? Error)> SendOtpAsync(int actId, string patientPhone)
    {
        var act = await _db.ServiceActs
            .Include(a => a.Contract)
            .FirstOrDefaultAsync(a => a.Id == actId);
        if (act == null) return (null, "Акт не найден");
        // Only a patient-signed act is refused, so draft and employee_signed acts can both receive
        // a code.
        if (act.Status == "signed") return (null, "Акт уже подписан пациентом");

        // Expire any existing pending signings for this act
        var existingPending = await _db.ActSignings
            .Where(s => s.ActId == actId && s.Status == "pending")
            .ToListAsync();
        // Older pending rows are marked expired so that only the newest code can be verified. The
        // change is saved together with the new row.
        foreach (var e in existingPending)
            e.Status = "expired";

        // The upper bound of GetInt32 is exclusive, so the code always has six digits, from 100000
        // to 999999.
        var otpCode = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
        // A missing or non-numeric SIGNING_TTL_HOURS gives 72 hours. For example, "24" sets
        // ExpiresAt one day after now.
        var ttlHours = int.TryParse(_config["SIGNING_TTL_HOURS"], out var h) ? h : 72;

        var signing = new ActSigning
        {
            ActId = actId,
            Token = Guid.NewGuid().ToString("N"),
            OtpCode = BCrypt.Net.BCrypt.HashPassword(otpCode),
            Status = "pending",
            PatientPhone = patientPhone,
            SentAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(ttlHours)
        };
        _db.ActSignings.Add(signing);
        // The act becomes pending_signing before the SMS goes out, so a failed send still leaves
        // it waiting. SendSmsAsync only logs failures to the console.
        act.PatientPhone = patientPhone;
        act.Status = "pending_signing";
        await _db.SaveChangesAsync();

        // The message prefers the contract number and falls back to the act number when no
        // contract is loaded.
        var contractNumber = act.Contract?.ContractNumber ?? act.ActNumber;
        var smsText = $"АИС «Орбита». Акт по договору {contractNumber}. Код для электронного подписания - {otpCode}";
        await SendSmsAsync(patientPhone, smsText);

        // Журнал: отправка OTP
        await _journal.LogAsync(new SignatureJournalEntry
        {
            SignatureType = "PEP",
            Event = "otp_sent",
            EntityType = "act",
            EntityId = actId,
            DocumentNumber = act.ActNumber,
            DocumentFileName = act.DocxFilePath,
            DocumentHash = ComputeDocxHash(act) ?? "",
            SignerRole = "patient",
            PatientPhoneMasked = SignatureJournalService.MaskPhone(patientPhone),
            SigningId = signing.Id,
            SmsProvider = _config["SMS_PROVIDER"] ?? "smsru",
            Success = true
        });

        return (signing, null);
    }

    public async Task<(bool Success, string? Error)> VerifyOtpAndSignAsync(
        int actId, string otpCode, int? actorUserId, string? ipAddress, string? userAgent)
    {
        // The newest pending row is used. The include chain loads the client so the journal entry
        // can carry the patient's name.
        var signing = await _db.ActSignings
            .Include(s => s.Act).ThenInclude(a => a.Contract).ThenInclude(c => c.Client)
            .Where(s => s.ActId == actId && s.Status == "pending")
            .OrderByDescending(s => s.SentAt)
            .FirstOrDefaultAsync();

        if (signing == null)
            return (false, "Нет ожидающего подписания для этого акта. Отправьте СМС заново.");

        // An expired code is closed and saved, so the next call reports no pending signing instead
        // of reporting expiry again.
        if (signing.ExpiresAt < DateTime.UtcNow)
        {
            signing.Status = "expired";
            await _db.SaveChangesAsync();
            return (false, "Срок действия кода истёк. Отправьте СМС заново.");
        }

        // The lock is checked before the code, so a correct code is also rejected while locked.
        // FailedAttempts is not reset when the lock lapses, so a sixth wrong code locks again at
        // once.
        if (signing.LockedUntil.HasValue && signing.LockedUntil.Value > DateTime.UtcNow)
        {
            return (false, "Превышено количество попыток. Попробуйте через 15 минут.");
        }

        // VerifyOtpHash returns false on an empty or malformed stored hash, so such rows only
        // accumulate failed attempts.
        if (!VerifyOtpHash(otpCode, signing.OtpCode))
        {
            signing.FailedAttempts++;
            // Example: the fifth wrong code raises FailedAttempts to 5 and sets LockedUntil to 15
            // minutes from now.
            if (signing.FailedAttempts >= 5)
                signing.LockedUntil = DateTime.UtcNow.AddMinutes(15);
            await _db.SaveChangesAsync();

            await _journal.LogAsync(new SignatureJournalEntry
            {
                SignatureType = "PEP",
                Event = "otp_failed",
                EntityType = "act",
                EntityId = actId,
                DocumentNumber = signing.Act?.ActNumber ?? "",
                SignerRole = "patient",
                PatientPhoneMasked = SignatureJournalService.MaskPhone(signing.PatientPhone),
                SigningId = signing.Id,
                FailedAttempts = signing.FailedAttempts,
                IsLocked = signing.LockedUntil.HasValue,
                ActorUserId = actorUserId,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                Success = false,
                ErrorMessage = "Неверный код подтверждения"
            });

            return (false, "Неверный код подтверждения");
        }

        // Compute SHA-256 hash of current DOCX file
        string? hash = ComputeDocxHash(signing.Act!);

        // The hash above comes from the file as it is before RegenerateActDocxAsync writes a new
        // file under a new name.
        signing.Status = "signed";
        signing.SignedAt = DateTime.UtcNow;
        signing.IpAddress = ipAddress;
        signing.UserAgent = userAgent;
        signing.DocumentHash = hash;

        // The act was loaded through the signing's include, so these changes are saved in the same
        // SaveChangesAsync as the signing row.
        var act = signing.Act!;
        act.Status = "signed";
        act.PatientSignedAt = DateTime.UtcNow;
        act.PatientPhone = signing.PatientPhone;
        await _db.SaveChangesAsync();

        // Журнал: ПЭП подписан
        var patient = act.Contract?.Client;
        // Trim removes only outer spaces. "Last First " becomes "Last First", but an empty first
        // name leaves a double space inside.
        var patientName = patient != null 
            ? $"{patient.LastName} {patient.FirstName} {patient.MiddleName}".Trim()
            : "";

        await _journal.LogAsync(new SignatureJournalEntry
        {
            SignatureType = "PEP",
            Event = "pep_signed",
            EntityType = "act",
            EntityId = actId,
            DocumentNumber = act.ActNumber,
            DocumentFileName = act.DocxFilePath,
            DocumentHash = hash ?? "",
            SignerRole = "patient",
            SignerName = patientName,
            PatientPhoneMasked = SignatureJournalService.MaskPhone(signing.PatientPhone),
            SigningId = signing.Id,
            ActorUserId = actorUserId,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            Success = true
        });

        // Перегенерировать DOCX — пациент подписал в штампе
        await RegenerateActDocxAsync(actId);

        return (true, null);
    }

    /// <summary>
    /// Перегенерирует DOCX акта со штампами ЭП обеих сторон (пациент ПЭП + сотрудник КЭП).
    /// Вызывается после каждой новой подписи.
    /// </summary>
    public async Task RegenerateActDocxAsync(int actId)
    {
        // Every exception is caught and written to the console, so callers carry on. A missing
        // client, department, signer, template or template file ends the method without writing
        // anything.
        try
        {
            var act = await _db.ServiceActs
                .Include(a => a.Template)
                .Include(a => a.Contract).ThenInclude(c => c.Client)
                .Include(a => a.Contract).ThenInclude(c => c.Department)
                .Include(a => a.Contract).ThenInclude(c => c.Signer)
                .FirstOrDefaultAsync(a => a.Id == actId);
            if (act?.Contract?.Client == null || act.Contract.Department == null ||
                act.Contract.Signer == null || act.Template == null) return;
            if (string.IsNullOrWhiteSpace(act.Template.DocxFilePath)) return;

            var templateDocxPath = Path.Combine(TemplatesDir, act.Template.DocxFilePath);
            if (!File.Exists(templateDocxPath)) return;

            // Собрать контекст ЭП
            var sigCtx = await BuildActSignatureContextAsync(act);

            var docxBytes = DocxTemplateRenderer.Render(
                templateDocxPath, act.Contract.Client, act.Contract.Department,
                act.Contract.Signer, act.ActNumber, DateTime.UtcNow,
                act.CreatedAt, sigCtx);

            // Записать в новый файл: подписанный файл остаётся, его хэш и отсоединённая подпись сходятся с ним
            if (!Directory.Exists(ContractsDir)) Directory.CreateDirectory(ContractsDir);
            // The stored name is reused only when it is set and no file exists under it yet.
            // Otherwise a new timestamped name is stored on the act, so the earlier signed file
            // stays on disk.
            var fileName = act.DocxFilePath;
            if (string.IsNullOrWhiteSpace(fileName) || File.Exists(Path.Combine(ContractsDir, fileName)))
            {
                // Invalid file-name characters in the act number become underscores. For example,
                // "A-12/3" gives act_A-12_3_ followed by a millisecond timestamp and .docx.
                var safeNumber = string.Join("_", act.ActNumber.Split(Path.GetInvalidFileNameChars()));
                fileName = $"act_{safeNumber}_{DateTime.UtcNow:yyyyMMddHHmmssfff}.docx";
                act.DocxFilePath = fileName;
                // The new name is saved before the write, so DocxFilePath points at it even if the
                // write below throws.
                await _db.SaveChangesAsync();
            }
            var fullPath = Path.Combine(ContractsDir, fileName);
            await File.WriteAllBytesAsync(fullPath, docxBytes);

            // Удалить кэш PDF
            var pdfPath = Path.ChangeExtension(fullPath, ".pdf");
            // A PDF with the same base name beside the DOCX is deleted as a cache of the old
            // content. A failed delete is ignored.
            if (File.Exists(pdfPath)) { try { File.Delete(pdfPath); } catch { } }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DOCX] Не удалось перегенерировать DOCX для акта {actId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Собирает DocxSignatureContext для акта: ПЭП пациента + КЭП сотрудника (по фактическим подписям в БД).
    /// </summary>
    private async Task<DocxSignatureContext> BuildActSignatureContextAsync(ServiceAct act)
    {
        var ctx = new DocxSignatureContext();
        var client = act.Contract?.Client;
        var signer = act.Contract?.Signer;

        // Patient ПЭП — только если подписано
        var patientPep = await _db.ActSignings
            .Where(s => s.ActId == act.Id && s.Status == "signed")
            .OrderByDescending(s => s.SignedAt)
            .FirstOrDefaultAsync();
        // A patient mark is added only when a signed row exists and a client is loaded.
        if (patientPep != null && client != null)
        {
            // Any non-empty legal-representative name field sends the mark to Representative under
            // the representative's name; otherwise it goes to Patient under the patient's name.
            bool isLegalRep = !string.IsNullOrWhiteSpace(client.LegalRepLastName) || !string.IsNullOrWhiteSpace(client.LegalRepFirstName) || !string.IsNullOrWhiteSpace(client.LegalRepMiddleName);
            var patientFio = $"{client.LastName} {client.FirstName} {client.MiddleName}".Trim();
            var repFio = $"{client.LegalRepLastName} {client.LegalRepFirstName} {client.LegalRepMiddleName}".Trim();
            var mark = new DocxSignatureMark
            {
                OwnerName = isLegalRep ? repFio : patientFio,
                SignedAt = patientPep.SignedAt,
                KeyInfo = MaskPhoneForMark(patientPep.PatientPhone)
            };
            if (isLegalRep) ctx.Representative = mark;
            else ctx.Patient = mark;
        }

        // Employee KEP — из DocumentSignature (EntityType="act")
        var empSigning = await _db.ActSignings
            .Where(s => s.ActId == act.Id && s.Status == "employee_signed")
            .OrderByDescending(s => s.SignedAt)
            .FirstOrDefaultAsync();
        // The employee mark requires the employee_signed row. Certificate details come from the
        // newest DocumentSignature, and if the signature or certificate is missing those fields
        // are null.
        if (empSigning != null)
        {
            var docSig = await _db.DocumentSignatures
                .Where(s => s.EntityType == "act" && s.EntityId == act.Id)
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefaultAsync();
            var empCert = docSig != null ? _cryptoPro.ExtractSignerCertificate(docSig.SignatureBase64) : null;
            // The name is chosen in order: the signer name stored with the signature, then the
            // certificate common name, then the contract signer's full name, else an empty string.
            var ownerName = !string.IsNullOrWhiteSpace(docSig?.SignerName)
                ? docSig!.SignerName
                : (!string.IsNullOrWhiteSpace(empCert?.CommonName) ? empCert!.CommonName : (signer?.FullName ?? ""));
            ctx.Employee = new DocxSignatureMark
            {
                OwnerName = ownerName,
                Position = signer?.Position,
                CertSerialNumber = empCert?.SerialNumber,
                CertValidFrom = empCert?.NotBefore,
                CertValidTo = empCert?.NotAfter,
                SignedAt = empSigning.SignedAt
            };
        }

        return ctx;
    }

    private string? ComputeDocxHash(ServiceAct act)
    {
        // The result is lowercase hex SHA-256 of the whole file, 64 characters. It is null when
        // there is no path, no file or a read error; callers store null or journal an empty
        // string.
        if (string.IsNullOrWhiteSpace(act.DocxFilePath)) return null;
        var filePath = Path.Combine(ContractsDir, act.DocxFilePath);
        if (!File.Exists(filePath)) return null;
        try
        {
            var fileBytes = File.ReadAllBytes(filePath);
            return Convert.ToHexString(SHA256.HashData(fileBytes)).ToLowerInvariant();
        }
        catch { return null; }
    }

    private static bool VerifyOtpHash(string otpCode, string storedHash)
    {
        // bcrypt verification can throw on a malformed hash. Both that case and an empty stored
        // value count as a mismatch.
        if (string.IsNullOrEmpty(storedHash)) return false;
        try { return BCrypt.Net.BCrypt.Verify(otpCode, storedHash); }
        catch { return false; }
    }

    // Маска телефона для отображения в штампе: «СМС на номер ***-4567»
    private static string MaskPhoneForMark(string? phone)
    {
        // Only digits count, so formatting is ignored: "8 (000) 000-12-34" yields "***1234". Fewer
        // than four digits gives the generic SMS-code text.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length < 4) return "СМС-код";
        return "СМС на номер ***" + digits.Substring(digits.Length - 4);
    }

    private async Task SendSmsAsync(string phone, string text)
    {
        // With no SMS_PROVIDER set, the "smsru" branch is used. A value that matches no branch
        // sends nothing and logs nothing.
        var provider = _config["SMS_PROVIDER"] ?? "smsru";
        var apiKey = _config["SMS_API_KEY"] ?? "";
        // An empty key, or one containing CHANGE_ME, skips sending; the caller still goes on as if
        // the code was sent.
        if (string.IsNullOrEmpty(apiKey) || apiKey.Contains("CHANGE_ME", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[SMS] Not configured. Would send to {phone}");
            return;
        }
        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            if (provider.Equals("smsru", StringComparison.OrdinalIgnoreCase))
            {
                var url = $"https://sms.ru/sms/send?api_id={apiKey}&to={Uri.EscapeDataString(phone)}&msg={Uri.EscapeDataString(text)}&json=1";
                // No branch checks the response status. The body is only logged, and exceptions
                // are caught at the end, so delivery problems do not reach the caller.
                var response = await httpClient.GetAsync(url);
                var responseText = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] SMS.ru response: {responseText}");
            }
            else if (provider.Equals("exolva", StringComparison.OrdinalIgnoreCase) || provider.Equals("mts", StringComparison.OrdinalIgnoreCase))
            {
                var sender = _config["SMS_SENDER"] ?? "";
                if (string.IsNullOrEmpty(sender))
                {
                    Console.WriteLine($"[SMS] Exolve: SMS_SENDER не настроен. Would send to {phone}");
                    return;
                }
                // The exolva/mts branch sends bare digits as the destination, so "+7 900
                // 000-00-00" becomes "79000000000".
                var digits = new string(phone.Where(char.IsDigit).ToArray());
                var json = JsonSerializer.Serialize(new { number = sender, destination = digits, text });
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.exolve.ru/messaging/v1/SendSMS")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                var response = await httpClient.SendAsync(request);
                var responseText = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Exolve response ({(int)response.StatusCode}): {responseText}");
            }
            else if (provider.Equals("prostor", StringComparison.OrdinalIgnoreCase))
            {
                // Split with a limit of 2 keeps any later colons in the password: "user:pa:ss"
                // gives "user" and "pa:ss".
                var parts = apiKey.Split(':', 2);
                if (parts.Length != 2)
                {
                    Console.WriteLine("[SMS] Prostor: неверный формат SMS_API_KEY (ожидается login:password)");
                    return;
                }
                var sender = _config["SMS_SENDER"] ?? "";
                var digits = new string(phone.Where(char.IsDigit).ToArray());
                // A leading 7 or 8 becomes +7, and any other number just gets a plus.
                // "89000000000" and "79000000000" both give "+79000000000", while an empty digit
                // string gives "+".
                var normalized = digits.StartsWith("7") || digits.StartsWith("8") ? "+7" + digits.Substring(1) : "+" + digits;
                var url = $"http://api.prostor-sms.ru/messages/v2/send/?login={Uri.EscapeDataString(parts[0])}&password={Uri.EscapeDataString(parts[1])}&phone={Uri.EscapeDataString(normalized)}&text={Uri.EscapeDataString(text)}";
                if (!string.IsNullOrEmpty(sender)) url += $"&sender={Uri.EscapeDataString(sender)}";
                var response = await httpClient.GetAsync(url);
                var responseText = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Prostor response ({(int)response.StatusCode}): {responseText}");
            }
            else if (provider.Equals("android", StringComparison.OrdinalIgnoreCase))
            {
                var authParts = apiKey.Split(':', 2);
                if (authParts.Length != 2)
                {
                    Console.WriteLine("[SMS] Android Gateway: неверный формат SMS_API_KEY (ожидается username:password)");
                    return;
                }
                // The configured gateway URL receives the POST directly, with no path appended.
                var gateway = _config["SMS_GATEWAY_URL"];
                if (string.IsNullOrWhiteSpace(gateway))
                {
                    Console.WriteLine("[SMS] Android Gateway: SMS_GATEWAY_URL не задан — отправка пропущена (укажите адрес локального шлюза)");
                    return;
                }
                var digits = new string(phone.Where(char.IsDigit).ToArray());
                // The same normalisation rule as the login:password branch above applies here.
                var normalized = digits.StartsWith("7") || digits.StartsWith("8") ? "+7" + digits.Substring(1) : "+" + digits;
                var json = JsonSerializer.Serialize(new
                {
                    message = text,
                    phoneNumbers = new[] { normalized }
                });
                using var request = new HttpRequestMessage(HttpMethod.Post, gateway)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // Basic credentials are rebuilt from the two parts as username:password and
                // encoded as UTF-8 Base64.
                var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(authParts[0] + ":" + authParts[1]));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
                var response = await httpClient.SendAsync(request);
                var responseText = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Android Gateway response ({(int)response.StatusCode}): {responseText}");
            }
        }
        catch (Exception ex) { Console.WriteLine($"[SMS] Error sending to {phone}: {ex.Message}"); }
    }
}
