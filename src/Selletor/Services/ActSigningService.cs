/*
 * Runs the two-step electronic signing of a work-completion act and produces the final signed PDF.
 * Both paths start from one fixed DOCX of the act, and EnsureActDocAsync generates it only when no
 * file is on disk. The patient path has two calls that must come in order: SendOtpAsync creates a
 * pending PEP row with a bcrypt hash of a six-digit code, then VerifyOtpAsync checks the code,
 * closes the act and builds the PDF. The employee path has GetKepDataAsync hand out the same file
 * and its hash, and SaveKepSignatureAsync check and store a detached signature. Each step also
 * adds journal rows, which are saved with the rest of the tracked changes by the next
 * SaveChangesAsync.
 */
using System.Security.Cryptography;
using System.Text;
using BCrypt.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>
/// Logic for signing acts (work-completion acts, акты выполненных работ).
/// PEP: patient SMS OTP against the customer's phone (smsru).
/// KEP: employee qualified electronic signature (SHA-256 + GOST R 34.10-2012).
/// </summary>
public class ActSigningService
{
    /// <summary>
    /// One scoped context holds the journal rows, signing rows and document rows, so a single
    /// SaveChangesAsync commits them together.
    /// </summary>
    private readonly SelletorDbContext _db;
    private readonly IConfiguration _config;
    private readonly SigningService _contractSigning;
    private readonly IxdezoConversionService _conv;
    private readonly DocumentGeneratorService _docGen;

    /// <summary>
    /// A wrong code that brings FailedAttempts to this value sets LockedUntil. The counter is not
    /// reset when the lock ends, so the next wrong code after that locks again at once.
    /// </summary>
    private const int MaxFailedAttempts = 5;
    /// <summary>
    /// Added to the current UTC time when the lock is set. The user message in VerifyOtpAsync
    /// states the same 15 minutes as fixed text.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    // HTML-кодирование значений для листа подписей
    internal static string HtmlEncode(string? v) => System.Net.WebUtility.HtmlEncode(v ?? "");

    /// <summary>
    /// All collaborators are injected. The SigningService instance is used only to send SMS. Its
    /// static helpers (MaskPhone, KepSigner) are called on the type.
    /// </summary>
    public ActSigningService(SelletorDbContext db, IConfiguration config, SigningService contractSigning,
        IxdezoConversionService conv, DocumentGeneratorService docGen)
    {
        _db = db;
        _config = config;
        _contractSigning = contractSigning;
        _conv = conv;
        _docGen = docGen;
    }

    // =========================================================================
    // PEP (patient): SMS OTP
    // =========================================================================

    public async Task<(bool Ok, string? Error, object? Result)> SendOtpAsync(Guid actId, string phone, int userId, string actorName, string? ip)
    {
        // LoadActAsync eagerly loads the contract, client, signer, department and items. Without
        // the client there is no signer name, so a missing client is reported as a missing act.
        var act = await LoadActAsync(actId);
        if (act?.Contract?.Client == null) return (false, "Акт не найден", null);

        if (string.IsNullOrWhiteSpace(phone))
            return (false, "Не указан номер телефона", null);

        // Документ-акт (фиксируем ровно ту версию, которую подписывают)
        var (actDoc, docError) = await EnsureActDocAsync(act);
        // docError comes from EnsureActDocAsync when generation fails. The fallback text covers a
        // null document that comes with no message.
        if (actDoc == null) return (false, docError ?? "Не удалось сформировать документ акта", null);

        // Hashes the exact file that was sent for signing. It is null if the file has vanished,
        // and that null is stored as the signing's DocumentHash.
        var docHash = await ComputeFileHashAsync(actDoc.FilePath);

        // Отбираем прежние попытки (отзываем старые pending)
        var oldPending = await _db.ActSignings
            .Where(s => s.ActId == actId && s.SignatureType == "PEP" && s.Status == "pending")
            .ToListAsync();
        // Any existing pending PEP row means this is a resend. The only effect is the journal
        // text.
        var isResend = oldPending.Count > 0;
        // Old pending rows are only marked expired, not deleted, so at most one pending PEP row
        // stays active. VerifyOtpAsync then picks the newest pending row.
        foreach (var old in oldPending) old.Status = "expired";

        // The upper bound is exclusive, so the code is always six digits, from 100000 to 999999.
        // Only its bcrypt hash is stored.
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        // A missing or non-numeric setting falls back to 24 hours. For example, "48" gives
        // ExpiresAt = now + 48 h.
        var ttlHours = int.TryParse(_config["SIGNING_TTL_HOURS"], out var ttl) ? ttl : 24;

        var signing = new ActSigning
        {
            ActId = actId,
            SignatureType = "PEP",
            Status = "pending",
            PatientPhone = phone,
            OtpCodeHash = BCrypt.Net.BCrypt.HashPassword(code),
            ExpiresAt = DateTime.UtcNow.AddHours(ttlHours),
            DocumentHash = docHash,
            SignerName = SignerDisplayName(act.Contract.Client),
            IpAddress = ip,
            CreatedByUserId = userId
        };
        _db.ActSignings.Add(signing);

        // The plain code exists only in this SMS text and in memory. After this method it can be
        // checked only through the hash.
        var smsText = $"АИС «Орбита». Акт {act.ActNumber} (договор {act.Contract.ContractNumber}). Код для электронного подписания - {code}";
        await _contractSigning.SendSmsAsync(phone, smsText);

        await LogAsync(new SignatureJournalEntry
        {
            SignatureType = "PEP",
            Event = "otp_sent",
            EntityType = "act",
            EntityId = actId,
            DocumentNumber = act.ActNumber,
            FileName = actDoc.FileName,
            DocumentHash = docHash,
            SignerRole = "patient",
            SignerName = signing.SignerName,
            ActorUserId = userId,
            ActorName = actorName,
            PatientPhoneMasked = SigningService.MaskPhone(phone),
            SigningId = signing.Id,
            SmsProvider = _config["SMS_PROVIDER"] ?? "smsru",
            IpAddress = ip,
            Details = isResend ? "Повторная отправка SMS-кода" : "Отправка SMS-кода для подписания акта ПЭП"
        });

        // A single save commits the expired old rows, the new pending row and the journal entry.
        // It runs after the SMS call, so if the send throws, nothing is saved.
        await _db.SaveChangesAsync();
        // The client sees only the expiry and the masked phone, never the code or its hash.
        return (true, null, new { expiresAt = signing.ExpiresAt, phone = SigningService.MaskPhone(phone) });
    }

    public async Task<(bool Ok, string? Error, object? Result)> VerifyOtpAsync(Guid actId, string otpCode, int userId, string actorName, string? ip, string? userAgent)
    {
        var act = await LoadActAsync(actId);
        if (act?.Contract?.Client == null) return (false, "Акт не найден", null);

        // Takes the newest pending PEP row. Rows that SendOtpAsync marked expired are no longer
        // matched.
        var signing = await _db.ActSignings
            .Where(s => s.ActId == actId && s.SignatureType == "PEP" && s.Status == "pending")
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        if (signing == null)
            return (false, "Нет активного сеанса подписания. Отправьте SMS-код заново.", null);

        // A row with no ExpiresAt never expires. An expired row is marked and journalled, so a
        // later call finds no pending session and asks for a new SMS.
        if (signing.ExpiresAt.HasValue && signing.ExpiresAt.Value < DateTime.UtcNow)
        {
            signing.Status = "expired";
            await LogAsync(JournalFor(signing, act, "expired", userId, actorName, ip, userAgent, false, "Срок действия кода истёк"));
            await _db.SaveChangesAsync();
            return (false, "Срок действия кода истёк. Отправьте SMS повторно.", null);
        }

        // While locked, the code is not checked at all and no attempt is counted or journalled.
        if (signing.LockedUntil.HasValue && signing.LockedUntil.Value > DateTime.UtcNow)
        {
            // Rounds the time left up to whole minutes. For example, 14.2 minutes left is shown as
            // 15 min, so the message never says 0 while a lock remains.
            var mins = Math.Ceiling((signing.LockedUntil.Value - DateTime.UtcNow).TotalMinutes);
            return (false, $"Превышено число попыток. Повторите через {mins} мин.", null);
        }

        // A null hash becomes "", which VerifyOtpHash rejects without calling bcrypt.
        var valid = VerifyOtpHash(otpCode, signing.OtpCodeHash ?? "");

        if (!valid)
        {
            // Counts the failure on the row itself. For example, after the second wrong code
            // FailedAttempts = 2 and the message says 5 − 2 = 3 attempts remain.
            signing.FailedAttempts++;
            var locked = signing.FailedAttempts >= MaxFailedAttempts;
            if (locked) signing.LockedUntil = DateTime.UtcNow.Add(LockoutDuration);

            // Проваливающаяся проверка ТОЖЕ попадает в журнал ЭП
            var failedEntry = JournalFor(signing, act, "otp_failed", userId, actorName, ip, userAgent, false, "Неверный SMS-код");
            failedEntry.FailedAttempts = signing.FailedAttempts;
            failedEntry.IsLocked = locked;
            await LogAsync(failedEntry);
            await _db.SaveChangesAsync();

            // When locked, the message replaces the remaining count, which would be 0 on the fifth
            // failure.
            return (false, locked
                ? "Неверный код. Превышено число попыток — подписание заблокировано на 15 минут."
                : $"Неверный код. Осталось попыток: {MaxFailedAttempts - signing.FailedAttempts}", null);
        }

        // The IP of the verifying request overwrites the one stored at send time. That IP is what
        // the signature sheet shows.
        signing.Status = "signed";
        signing.SignedAt = DateTime.UtcNow;
        signing.IpAddress = ip;

        // Акт подписан — он закрывается (ЭД, 63-ФЗ ст. 6)
        if (act.Status != ActStatus.Closed) act.Status = ActStatus.Closed;
        // Keeps an existing closing date and sets one only when it is missing.
        act.ClosingDate ??= DateTime.UtcNow;

        await LogAsync(JournalFor(signing, act, "otp_verified", userId, actorName, ip, userAgent, true, null));
        await LogAsync(JournalFor(signing, act, "pep_signed", userId, actorName, ip, userAgent, true,
            "Акт подписан простой электронной подписью (SMS-код)"));
        // The signature and the act closure are committed before the PDF is built, so a PDF
        // failure below cannot undo the signing.
        await _db.SaveChangesAsync();

        // Holds a non-fatal message. The call still returns Ok = true and puts this text in the
        // Error slot.
        string? signedDocError = null;
        try
        {
            // Includes the employee's KEP, if one exists, so the PDF shows both stamps. If KEP is
            // signed later, SaveKepSignatureAsync rebuilds the PDF.
            var kep = await _db.ActSignings
                .Where(s => s.ActId == actId && s.SignatureType == "KEP" && s.Status == "employee_signed")
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefaultAsync();
            await BuildSignedPdfAsync(act, kep, signing, userId);
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            signedDocError = "Документ подписан, но не удалось сформировать PDF с отметкой об ЭП: " + ex.Message;
        }

        // signedDocError is null when the PDF was built and saved.
        return (true, signedDocError, new { signedAt = signing.SignedAt });
    }

    // =========================================================================
    // KEP (employee / руководитель-сотрудник): внешняя ЭП
    // =========================================================================

    /// <summary>Данные для подписи документа КЭП — клиент подписывает внешне.
    /// Возвращает файл акта (DOCX) и его SHA-256.</summary>
    public async Task<(bool Ok, string? Error, object? Result)> GetKepDataAsync(Guid actId)
    {
        // Unlike the PEP path, this only needs the act. EnsureActDocAsync still fails if the
        // contract or client is missing.
        var act = await LoadActAsync(actId);
        if (act == null) return (false, "Акт не найден", null);

        var (actDoc, docError) = await EnsureActDocAsync(act);
        if (actDoc == null) return (false, docError ?? "Не удалось сформировать документ акта", null);

        // EnsureActDocAsync can return a stored document without regenerating it. This check
        // covers a file that is missing when it is read here.
        if (!File.Exists(actDoc.FilePath))
            return (false, "Файл акта не найден на диске", null);

        var bytes = await File.ReadAllBytesAsync(actDoc.FilePath);
        // Lowercase hex SHA-256, 64 characters. It is computed the same way as
        // ComputeFileHashAsync and the KEP DocumentHash, so the values can be compared as strings.
        var hex = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        return (true, null, new
        {
            base64 = Convert.ToBase64String(bytes),
            hash = hex,
            fileName = actDoc.FileName
        });
    }

    /// <summary>
    /// Stores an employee's detached signature over the act DOCX. The certificate fields come from
    /// the signature as checked by KepSigner, not from the certificate arguments passed in.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SaveKepSignatureAsync(Guid actId, string signatureBase64,
        string? documentHash, string? certificateSubject, string? certificateThumbprint, string? certificateIssuer,
        int userId, string? actorName, string? ip, string? userAgent)
    {
        var act = await LoadActAsync(actId);
        if (act?.Contract == null) return (false, "Акт не найден");

        // Подпись относится к фиксированному файлу акта — тому самому,
        // что отдавался клиенту для подписания.
        var (actDoc, docError) = await EnsureActDocAsync(act);
        if (actDoc == null) return (false, docError ?? "Не удалось сформировать документ акта");

        // Only one completed KEP per act. A second attempt is refused before any decoding or file
        // writes.
        if (await _db.ActSignings.AnyAsync(s => s.ActId == actId
            && s.SignatureType == "KEP" && s.Status == "employee_signed"))
            return (false, "Акт уже подписан КЭП сотрудника");

        // Malformed base64 becomes a user error instead of an exception.
        byte[] sigBytes;
        try { sigBytes = Convert.FromBase64String(signatureBase64); }
        catch { return (false, "Некорректная подпись (base64)"); }

        // An empty but valid base64 string decodes to zero bytes, which is rejected here.
        if (sigBytes.Length == 0) return (false, "Пустая подпись");

        // Подпись проверяется по самому файлу акта; сертификат и хэш берутся из подписи и файла
        var docBytes = await File.ReadAllBytesAsync(actDoc.FilePath);
        // A null result means the signature did not check out against these exact document bytes.
        // The returned certificate supplies the subject, thumbprint and issuer stored below.
        var cert = SigningService.KepSigner(docBytes, sigBytes);
        if (cert == null) return (false, "Подпись не соответствует файлу акта");

        // The signature file sits next to the act file with a ".sig" suffix. It is written before
        // the row is saved, so a failed save can leave the file behind.
        var sigPath = actDoc.FilePath + ".sig";
        await File.WriteAllBytesAsync(sigPath, sigBytes);

        // SignedAt is set at once, because a KEP has no pending stage. Its status is
        // "employee_signed" rather than "signed".
        var signing = new ActSigning
        {
            ActId = actId,
            SignatureType = "KEP",
            Status = "employee_signed",
            CertificateSubject = cert.Subject,
            CertificateThumbprint = cert.Thumbprint,
            CertificateIssuer = cert.Issuer,
            SignatureFilePath = sigPath,
            DocumentHash = Convert.ToHexString(SHA256.HashData(docBytes)).ToLowerInvariant(),
            SignerName = actorName,
            SignedAt = DateTime.UtcNow,
            IpAddress = ip,
            CreatedByUserId = userId
        };
        _db.ActSignings.Add(signing);

        var entry = JournalFor(signing, act, "kep_signed", userId, actorName, ip, userAgent, true,
            "Акт подписан усиленной квалифицированной электронной подписью сотрудника (CAdES-BES, отсоединённая)");
        entry.SignatureType = "KEP";
        entry.SignerRole = "employee";
        entry.FileName = actDoc.FileName;
        entry.Algorithm = "ГОСТ Р 34.10-2012";
        await LogAsync(entry);
        await _db.SaveChangesAsync();

        // Если акт уже подписан ПЭП — пересобираем PDF со штампом КЭП.
        var pepSigned = await _db.ActSignings
            .Where(s => s.ActId == actId && s.SignatureType == "PEP" && s.Status == "signed")
            .OrderByDescending(s => s.SignedAt)
            .FirstOrDefaultAsync();
        if (pepSigned != null)
        {
            // The PDF is rebuilt only when the patient has already signed. Any failure here is
            // ignored, so the KEP save still reports success.
            try { await BuildSignedPdfAsync(act, signing, pepSigned, userId); await _db.SaveChangesAsync(); } catch { }
        }

        return (true, null);
    }

    // =========================================================================
    // Status
    // =========================================================================

    /// <summary>Статус подписания акта — для обеих категорий.</summary>
    public async Task<object?> GetStatusAsync(Guid actId)
    {
        // Read-only query without includes. Only ContractId and ActNumber are needed.
        var act = await _db.WorkCompletionActs.AsNoTracking().FirstOrDefaultAsync(a => a.Id == actId);
        if (act == null) return null;

        // Ordered newest first, so each FirstOrDefault below picks the latest matching row.
        var signings = await _db.ActSignings
            .Where(s => s.ActId == actId)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync();

        // The same status values as in the write paths: KEP rows are "employee_signed" and PEP
        // rows are "signed".
        var kep = signings.FirstOrDefault(s => s.SignatureType == "KEP" && s.Status == "employee_signed");
        var pepSigned = signings.FirstOrDefault(s => s.SignatureType == "PEP" && s.Status == "signed");
        // A pending row past its ExpiresAt does not count even if its status was never changed,
        // because expiry is only written back when someone tries to verify.
        var pepPending = signings.FirstOrDefault(s => s.SignatureType == "PEP"
            && s.Status == "pending" && (!s.ExpiresAt.HasValue || s.ExpiresAt.Value > DateTime.UtcNow));

        // Актуальный итоговый подписанный документ
        var actDoc = await _db.Documents
            .Where(d => d.ContractId == act.ContractId && d.Category == "act-signed-electronic")
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync();

        // fullySigned needs both signatures. The phone shown is the signed one, else the pending
        // one, else an empty string.
        return new
        {
            actId = actId,
            actNumber = act.ActNumber,
            hasKep = kep != null,
            kepSignedAt = kep?.SignedAt,
            kepSubject = kep?.CertificateSubject,
            kepThumbprint = kep?.CertificateThumbprint,
            hasPep = pepSigned != null,
            pepSignedAt = pepSigned?.SignedAt,
            pepPhone = SigningService.MaskPhone(pepSigned?.PatientPhone ?? pepPending?.PatientPhone ?? ""),
            hasPending = pepPending != null,
            pepExpiresAt = pepPending?.ExpiresAt,
            fullySigned = kep != null && pepSigned != null,
            signedDocumentId = actDoc?.Id,
            signedDocumentName = actDoc?.FileName
        };
    }

    // =========================================================================
    // Итоговый документ: акт + лист электронных подписей (PDF)
    // =========================================================================

    private async Task BuildSignedPdfAsync(WorkCompletionAct act, ActSigning? kep, ActSigning pep, int userId)
    {
        // Reuses the same fixed act document whose hash went into both signings, so the stamps
        // describe the file that was signed.
        var (actDoc, docError) = await EnsureActDocAsync(act);
        if (actDoc == null || !File.Exists(actDoc.FilePath))
            throw new InvalidOperationException("Сгенерированный акт не найден");

        // Штампы ЭП — внутри DOCX акта (после основного содержимого, до подписей)
        byte[] actBytes = await File.ReadAllBytesAsync(actDoc.FilePath);
        // If stamp insertion fails, the original DOCX bytes are kept. The PDF is then built
        // without inline stamps and only the signature sheet carries the details.
        try
        {
            actBytes = SignatureStamps.InsertStamps(actBytes,
                kep == null ? null : SignatureStamps.ToStamp(kep),
                pep == null ? null : SignatureStamps.ToStamp(pep));
        }
        catch (Exception stampEx)
        {
            Console.WriteLine("[ActSigning] Не удалось вставить штампы ЭП в документ: " + stampEx.Message);
        }
        // Conversion errors are not caught here. They reach the callers, which handle them
        // differently: the PEP path reports a message and the KEP path stays silent.
        var actPdf = await _conv.ConvertAsync(actBytes, "docx", "pdf");

        var html = BuildSignatureSheetHtml(act, actDoc.FileName, kep, pep);
        // The sheet is built as HTML and converted through the same service as the act.
        var sheetPdf = await _conv.ConvertAsync(Encoding.UTF8.GetBytes(html), "html", "pdf");

        // Act pages come first and the signature sheet follows.
        var merged = PdfMerger.Merge(new[] { actPdf, sheetPdf });

        var dir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", act.ClientId.ToString());
        Directory.CreateDirectory(dir);
        // The local timestamp in the name, down to seconds, keeps separate builds from overwriting
        // each other's file.
        var fileName = $"act_signed_{act.ActNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        var path = Path.Combine(dir, fileName);
        await File.WriteAllBytesAsync(path, merged);

        // Заменяем предыдущий итоговый документ
        var oldDocs = await _db.Documents
            .Where(d => d.ContractId == act.ContractId && d.Category == "act-signed-electronic")
            .ToListAsync();
        foreach (var od in oldDocs)
        {
            // Old files are deleted from disk unless the path matches the new file. Delete errors
            // are ignored, so an undeletable file stays but its row is still removed.
            if (!string.IsNullOrEmpty(od.FilePath) && File.Exists(od.FilePath) && od.FilePath != path)
            {
                try { File.Delete(od.FilePath); } catch { }
            }
        }
        // Only one "act-signed-electronic" document per contract is kept, and GetStatusAsync reads
        // that one. The removal and the add below are saved by the caller.
        _db.Documents.RemoveRange(oldDocs);

        // Size is stored in KB as a decimal. For example, 153600 bytes gives 150.
        _db.Documents.Add(new Document
        {
            ClientId = act.ClientId,
            ContractId = act.ContractId,
            Category = "act-signed-electronic",
            FileName = fileName,
            OriginalFileName = "Акт_" + act.ActNumber + "_подписан_ЭП.pdf",
            FilePath = path,
            FileSizeKB = merged.Length / 1024m,
            MimeType = "application/pdf",
            CreatedByUserId = userId
        });
    }

    /// <summary>HTML-лист подписей: реквизиты КЭП (GOST), реквизиты PEP (OTP).</summary>
    private static string BuildSignatureSheetHtml(WorkCompletionAct act, string fileName, ActSigning? kep, ActSigning pep)
    {
        // Times are stored in UTC and shown with a fixed +3 hours. For example, 09:15:00 UTC
        // prints as 12:15:00 (МСК). A missing time prints as a dash.
        string Msk(DateTime? utc) => utc == null ? "—" : utc.Value.AddHours(3).ToString("dd.MM.yyyy HH:mm:ss") + " (МСК)";

        // Every value from the database goes through HtmlEncode before it enters the markup. An
        // absent signing gives an empty block.
        var kepBlock = kep == null ? "" : $@"  <div class=""stamp kep"">
    <div class=""stamp-title"">ДОКУМЕНТ ПОДПИСАН УСИЛЕННОЙ КВАЛИФИЦИРОВАННОЙ<br/>ЭЛЕКТРОННОЙ ПОДПИСЬЮ</div>
    <table class=""stamp-t"">
      <tr><td>Подписант:</td><td>{HtmlEncode(kep.SignerName)} (сотрудник исполнителя)</td></tr>
      <tr><td>Сертификат:</td><td>{HtmlEncode(kep.CertificateThumbprint)}</td></tr>
      <tr><td>Владелец сертификата:</td><td>{HtmlEncode(kep.CertificateSubject)}</td></tr>
      <tr><td>Удостоверяющий центр:</td><td>{HtmlEncode(kep.CertificateIssuer)}</td></tr>
      <tr><td>Алгоритм подписи:</td><td>ГОСТ Р 34.10-2012 (CAdES-BES, отсоединённая)</td></tr>
      <tr><td>Дата и время подписания:</td><td>{Msk(kep.SignedAt)}</td></tr>
      <tr><td>Хэш документа (SHA-256):</td><td class=""hash"">{HtmlEncode(kep.DocumentHash)}</td></tr>
    </table>
  </div>
  <p class=""law"">Подпись создана с использованием квалифицированного сертификата ключа проверки электронной подписи.
  В соответствии со ст. 6 Федерального закона от 06.04.2011 № 63-ФЗ «Об электронной подписи» документ,
  подписанный усиленной квалифицированной электронной подписью, признаётся равнозначным документу на бумажном
  носителе, подписанному собственноручной подписью.</p>";

        var pepBlock = pep == null ? "" : $@"  <div class=""stamp pep"">
    <div class=""stamp-title"">ДОКУМЕНТ ПОДПИСАН ПРОСТОЙ ЭЛЕКТРОННОЙ ПОДПИСЬЮ</div>
    <table class=""stamp-t"">
      <tr><td>Подписант:</td><td>{HtmlEncode(pep.SignerName)} (заказчик/пациент)</td></tr>
      <tr><td>Способ аутентификации:</td><td>ввод одноразового кода, направленного SMS-сообщением</td></tr>
      <tr><td>Идентификатор подписанта:</td><td>телефон {HtmlEncode(SigningService.MaskPhone(pep.PatientPhone ?? ""))}</td></tr>
      <tr><td>IP-адрес:</td><td>{HtmlEncode(pep.IpAddress ?? "—")}</td></tr>
      <tr><td>Дата и время подписания:</td><td>{Msk(pep.SignedAt)}</td></tr>
      <tr><td>Хэш документа (SHA-256):</td><td class=""hash"">{HtmlEncode(pep.DocumentHash)}</td></tr>
    </table>
  </div>
  <p class=""law"">В соответствии со ст. 9 Федерального закона от 06.04.2011 № 63-ФЗ «Об электронной подписи»
  и соглашением сторон электронный документ, подписанный простой электронной подписью, признаётся
  равнозначным документу на бумажном носителе, подписанному собственноручной подписью. Факт подписания
  зафиксирован в журнале электронного подписания информационной системы исполнителя.</p>";

        // CSS braces are doubled because this is an interpolated verbatim string. Single braces
        // would be read as interpolation holes.
        return $@"<!DOCTYPE html>
<html>
<head>
  <meta charset=""utf-8"" />
  <style>
    @page {{ size: A4; margin: 15mm 18mm 12mm 18mm; }}
    body {{ font-family: ""Times New Roman"", serif; font-size: 11pt; line-height: 1.3; color: #000; }}
    h1 {{ font-size: 13pt; text-align: center; margin: 0 0 12px; text-transform: uppercase; }}
    .meta {{ margin: 0 0 4px; }}
    .stamp {{ border: 2px solid #1d4ed8; border-radius: 6px; padding: 10px 14px; margin: 14px 0 6px; }}
    .stamp.pep {{ border-color: #047857; }}
    .stamp-title {{ text-align: center; font-weight: bold; font-size: 11pt; margin-bottom: 8px; }}
    .stamp.kep .stamp-title {{ color: #1d4ed8; }}
    .stamp.pep .stamp-title {{ color: #047857; }}
    .stamp-t {{ width: 100%; border-collapse: collapse; }}
    .stamp-t td {{ padding: 1px 4px; font-size: 10pt; vertical-align: top; }}
    .stamp-t td:first-child {{ width: 35%; color: #333; }}
    .hash {{ font-family: ""Courier New"", monospace; font-size: 8.5pt; word-break: break-all; }}
    .law {{ font-size: 9pt; color: #333; text-align: justify; margin: 4px 0 10px; }}
    .footer {{ margin-top: 16px; font-size: 9pt; color: #555; }}
  </style>
</head>
<body>
  <h1>Лист электронных подписей</h1>
  <p class=""meta"">Документ: Акт об оказании услуг № {HtmlEncode(act.ActNumber)} от {act.ActDate:dd.MM.yyyy}</p>
  <p class=""meta"">Файл: {HtmlEncode(fileName)}</p>
  {kepBlock}
  {pepBlock}
  <p class=""footer"">Отметка об электронной подписи сформирована в соответствии с ГОСТ Р 7.0.97-2016 (п. 5.23).
  Сведения о подписании внесены в журнал электронного подписания (63-ФЗ, 149-ФЗ, 152-ФЗ).</p>
</body>
</html>";
    }

    /// <summary>
    /// Only adds the entry to the context. It is written by the caller's next SaveChangesAsync, and
    /// any code path that returns before one drops the entry.
    /// </summary>
    private Task LogAsync(SignatureJournalEntry entry)
    {
        _db.SignatureJournal.Add(entry);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a journal entry from a signing row. The signer role comes from the signature type,
    /// the phone is masked, ErrorMessage is filled only on failure, and the user agent is cut to
    /// its first 500 characters.
    /// </summary>
    private static SignatureJournalEntry JournalFor(ActSigning s, WorkCompletionAct act, string ev, int userId, string? actorName, string? ip, string? userAgent, bool success, string? details)
    {
        return new SignatureJournalEntry
        {
            SignatureType = s.SignatureType,
            Event = ev,
            EntityType = "act",
            EntityId = act.Id,
            DocumentNumber = act.ActNumber,
            DocumentHash = s.DocumentHash,
            SignerRole = s.SignatureType == "KEP" ? "employee" : "patient",
            SignerName = s.SignerName,
            ActorUserId = userId,
            ActorName = actorName,
            PatientPhoneMasked = string.IsNullOrEmpty(s.PatientPhone) ? null : SigningService.MaskPhone(s.PatientPhone),
            SigningId = s.Id,
            CertificateSubject = s.CertificateSubject,
            CertificateThumbprint = s.CertificateThumbprint,
            CertificateIssuer = s.CertificateIssuer,
            IpAddress = ip,
            UserAgent = userAgent?.Length > 500 ? userAgent[..500] : userAgent,
            Success = success,
            ErrorMessage = success ? null : details,
            Details = details
        };
    }

    // ---- helpers ----

    private async Task<WorkCompletionAct?> LoadActAsync(Guid actId)
    {
        // Each ThenInclude branch restarts from Contract, because EF Core needs a separate Include
        // chain for every navigation under it.
        return await _db.WorkCompletionActs
            .Include(a => a.Contract!).ThenInclude(c => c.Client)
            .Include(a => a.Contract!).ThenInclude(c => c.ContractTypeNav)
            .Include(a => a.Contract!).ThenInclude(c => c.Signer)
            .Include(a => a.Contract!).ThenInclude(c => c.Department)
            .Include(a => a.Items)
            .FirstOrDefaultAsync(a => a.Id == actId);
    }

    /// <summary>Возвращает документ акта; при отсутствии — генерирует (docx).</summary>
    private async Task<(Document? doc, string? error)> EnsureActDocAsync(WorkCompletionAct act)
    {
        // Generation needs the client, and the caller returns this message as its error.
        if (act.Contract?.Client == null) return (null, "Договор клиента не найден");

        // Takes the newest "act-generated" document for the contract. While its file exists, every
        // signing step reuses it and never regenerates, which keeps the signed bytes stable.
        var existing = await _db.Documents
            .Where(d => d.ContractId == act.ContractId && d.Category == "act-generated")
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync();

        // A row whose file is gone counts as missing. The act is regenerated and that same row is
        // updated below.
        if (existing != null && File.Exists(existing.FilePath))
            return (existing, null);

        // Генерация акта
        try
        {
            var contract = act.Contract;
            // A missing contract type is treated as non-social.
            var isSocialCategory = contract.ContractTypeNav?.IsSocial ?? false;
            var bytes = await _docGen.GenerateAct(contract, act, contract.Client, contract.Signer, contract.Department,
                act.Items.ToList(), isSocialCategory);

            var dir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", act.ClientId.ToString());
            Directory.CreateDirectory(dir);
            // Splits the contract number on characters not allowed in file names and joins with
            // "_". For example, "12/34" becomes "12_34". A null number gives
            // "act__<timestamp>.docx".
            var fileName = $"act_{string.Join("_", (contract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
            var path = Path.Combine(dir, fileName);
            await File.WriteAllBytesAsync(path, bytes);

            // Updates the old row instead of adding a second one, so the query above still finds a
            // single current document.
            if (existing != null)
            {
                existing.FileName = fileName;
                existing.OriginalFileName = fileName;
                existing.FilePath = path;
                existing.FileSizeKB = new FileInfo(path).Length / 1024m;
                existing.MimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                // CreatedAt is refreshed so that this row stays first in the newest-first
                // ordering.
                existing.CreatedAt = DateTime.UtcNow;
                await _db.SaveChangesAsync();
                return (existing, null);
            }

            var doc = new Document
            {
                ClientId = act.ClientId,
                ContractId = contract.Id,
                Category = "act-generated",
                FileName = fileName,
                OriginalFileName = fileName,
                FilePath = path,
                FileSizeKB = new FileInfo(path).Length / 1024m,
                MimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
            };
            // Saved at once, so a later call in the same request finds this document through the
            // query above.
            _db.Documents.Add(doc);
            await _db.SaveChangesAsync();
            return (doc, null);
        }
        catch (Exception ex)
        {
            // The full exception goes to the console, and the caller gets only its message.
            Console.WriteLine($"[ActSigning] Не удалось сгенерировать документ акта: {ex}");
            return (null, "Ошибка формирования акта: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null for a missing file. Otherwise it returns lowercase hex SHA-256, like the other
    /// hashes in this class.
    /// </summary>
    private static async Task<string?> ComputeFileHashAsync(string path)
    {
        if (!File.Exists(path)) return null;
        var bytes = await File.ReadAllBytesAsync(path);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// A guardian's name, when present, takes the place of the client's own name as signer.
    /// </summary>
    private static string SignerDisplayName(Client client)
        => string.IsNullOrWhiteSpace(client.GuardianFullName) ? client.FullName : client.GuardianFullName;

    /// <summary>
    /// An empty hash is rejected without calling bcrypt. A malformed hash that makes bcrypt throw
    /// also counts as a wrong code instead of failing the request.
    /// </summary>
    private static bool VerifyOtpHash(string otpCode, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash)) return false;
        try { return BCrypt.Net.BCrypt.Verify(otpCode, storedHash); }
        catch (Exception) { return false; }
    }
}
