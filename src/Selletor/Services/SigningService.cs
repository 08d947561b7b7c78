/*
 * Runs contract signing for two kinds of signature: an employee's detached CMS signature over the
 * generated contract file (KEP) and a client's six-digit SMS code (PEP). Each is tracked as a
 * ContractSigning row whose Status moves between pending, employee_signed, signed, expired and
 * cancelled. A "generated" document must exist first. GetKepDataAsync hands its bytes out for
 * signing and SaveKepSignatureAsync stores the result, while SendOtpAsync opens a PEP session that
 * VerifyOtpAsync closes. Once a PEP is signed, or a KEP arrives after one, BuildSignedPdfAsync
 * stamps the docx, adds a signature sheet, merges both as PDF and replaces the "signed-electronic"
 * document, and CancelElectronicAsync undoes this and records manual signing. Journal entries go
 * through LogAsync, which only stages them, so the same SaveChangesAsync that persists the state
 * change also persists them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>
/// Сервис подписания договоров в соответствии с 63-ФЗ «Об электронной подписи»:
/// — усиленная квалифицированная эл. подпись (КЭП) сотрудника;
/// — простая эл. подпись (ПЭП) заказчика — одноразовый код из SMS.
/// Каждое действие пишется в журнал SignatureJournal.
/// </summary>
public class SigningService
{
    private readonly SelletorDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IxdezoConversionService _conv;

    /// <summary>
    /// Together with MaxFailedAttempts: the fifth wrong code sets LockedUntil to the current UTC
    /// time plus 15 minutes in VerifyOtpAsync.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private const int MaxFailedAttempts = 5;

    public SigningService(
        SelletorDbContext db,
        Microsoft.Extensions.Configuration.IConfiguration config,
        IHttpClientFactory httpClientFactory,
        IxdezoConversionService conv)
    {
        _db = db;
        _config = config;
        _httpClientFactory = httpClientFactory;
        _conv = conv;
    }

    /// <summary>Отправка одноразового кода (ПЭП) заказчику по SMS.</summary>
    public async Task<(bool ok, string? error, object? data)> SendOtpAsync(Guid contractId, string phone, int userId, string actorName, string? ip)
    {
        // Soft-deleted contracts count as not found, and so does a contract without a Client,
        // because the signer name is taken from the client.
        var contract = await _db.Contracts.Include(c => c.Client).FirstOrDefaultAsync(c => c.Id == contractId && !c.IsDeleted);
        if (contract?.Client == null) return (false, "Договор не найден", null);
        if (string.IsNullOrWhiteSpace(phone)) return (false, "Не указан номер телефона", null);

        // PEP needs the latest "generated" document, whose hash is stored in the session and the
        // journal; ComputeFileHashAsync gives null if the file is gone from disk, so DocumentHash
        // can be null.
        var genDoc = await GetGeneratedDocAsync(contractId);
        if (genDoc == null) return (false, "Сначала сгенерируйте пакет документов", null);

        var docHash = await ComputeFileHashAsync(genDoc.FilePath);

        // Сбросить предыдущие незавершённые попытки ПЭП по этому договору
        var prev = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && s.SignatureType == "PEP" && s.Status == "pending")
            .ToListAsync();
        // Any earlier pending PEP session makes this a resend. Those sessions are marked expired
        // so that only the new one stays pending, which VerifyOtpAsync relies on when it takes the
        // newest pending row.
        var isResend = prev.Count > 0;
        foreach (var p in prev) p.Status = "expired";

        // The upper bound is exclusive, so the code always has six digits, from 100000 to 999999;
        // only its BCrypt hash is stored, and the plain code appears only in the SMS text.
        var otp = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        // A missing or non-numeric SIGNING_TTL_HOURS falls back to 24; a value of "2" makes the
        // code expire two hours from now in UTC.
        var ttlHours = int.TryParse(_config["SIGNING_TTL_HOURS"], out var h) ? h : 24;

        var signing = new ContractSigning
        {
            ContractId = contractId,
            SignatureType = "PEP",
            Status = "pending",
            PatientPhone = phone,
            OtpCodeHash = BCrypt.Net.BCrypt.HashPassword(otp),
            ExpiresAt = DateTime.UtcNow.AddHours(ttlHours),
            DocumentHash = docHash,
            SignerName = SignerDisplayName(contract.Client),
            IpAddress = ip,
            CreatedByUserId = userId
        };
        _db.ContractSignings.Add(signing);

        var text = $"АИС «Орбита». Договор {contract.ContractNumber}. Код для электронного подписания - {otp}";
        // SendSmsAsync catches and logs its own errors and returns quietly when unconfigured, so
        // the session below is saved whether or not an SMS went out.
        await SendSmsAsync(phone, text);

        await LogAsync(new SignatureJournalEntry
        {
            SignatureType = "PEP",
            Event = "otp_sent",
            EntityId = contractId,
            DocumentNumber = contract.ContractNumber,
            FileName = genDoc.FileName,
            DocumentHash = docHash,
            SignerRole = "patient",
            SignerName = signing.SignerName,
            ActorUserId = userId,
            ActorName = actorName,
            PatientPhoneMasked = MaskPhone(phone),
            SigningId = signing.Id,
            SmsProvider = _config["SMS_PROVIDER"] ?? "smsru",
            IpAddress = ip,
            Details = isResend ? "Повторная отправка SMS-кода" : "Отправка SMS-кода для подписания ПЭП"
        });

        // One save persists the expired old sessions, the new session and the journal entry
        // together; the response only carries the masked phone.
        await _db.SaveChangesAsync();
        return (true, null, new { expiresAt = signing.ExpiresAt, phone = MaskPhone(phone) });
    }

    /// <summary>Проверка одноразового кода. При успехе договор переводится в статус «signed».</summary>
    public async Task<(bool ok, string? error, object? data)> VerifyOtpAsync(Guid contractId, string otpCode, int userId, string actorName, string? ip, string? userAgent)
    {
        // Workflow is included so the signing time can be set on success; if the navigation is
        // null it is queried again further down.
        var contract = await _db.Contracts.Include(c => c.Client).Include(c => c.Workflow).FirstOrDefaultAsync(c => c.Id == contractId && !c.IsDeleted);
        if (contract?.Client == null) return (false, "Договор не найден", null);

        // The newest pending PEP session is taken; SendOtpAsync keeps at most one pending at a
        // time.
        var signing = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && s.SignatureType == "PEP" && s.Status == "pending")
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        if (signing == null)
            return (false, "Нет активного сеанса подписания. Отправьте SMS-код заново.", null);

        // Expiry is checked before lockout, so an expired session is closed and logged even while
        // it is locked, and the caller must request a new code.
        if (signing.ExpiresAt.HasValue && signing.ExpiresAt.Value < DateTime.UtcNow)
        {
            signing.Status = "expired";
            await LogAsync(JournalFor(signing, contract, "expired", userId, actorName, ip, userAgent, false, "Срок действия кода истёк"));
            await _db.SaveChangesAsync();
            return (false, "Срок действия кода истёк. Отправьте SMS повторно.", null);
        }

        if (signing.LockedUntil.HasValue && signing.LockedUntil.Value > DateTime.UtcNow)
        {
            // The remaining lock time is rounded up to whole minutes: 4.2 minutes left is reported
            // as 5.
            var wait = Math.Ceiling((signing.LockedUntil.Value - DateTime.UtcNow).TotalMinutes);
            return (false, $"Превышено число попыток. Повторите через {wait} мин.", null);
        }

        // A missing hash becomes an empty string, which VerifyOtpHash rejects, so it counts as a
        // wrong code.
        var matched = VerifyOtpHash(otpCode, signing.OtpCodeHash ?? "");
        if (!matched)
        {
            // The counter is not reset when a lock ends, so once it reaches five every later wrong
            // code locks the session again.
            signing.FailedAttempts++;
            var locked = signing.FailedAttempts >= MaxFailedAttempts;
            if (locked) signing.LockedUntil = DateTime.UtcNow.Add(LockoutDuration);

            var failedEntry = JournalFor(signing, contract, "otp_failed", userId, actorName, ip, userAgent, false, "Неверный SMS-код");
            failedEntry.FailedAttempts = signing.FailedAttempts;
            failedEntry.IsLocked = locked;
            await LogAsync(failedEntry);
            await _db.SaveChangesAsync();

            // With five attempts allowed, the second failure reports 3 left, and the fifth returns
            // the lock message.
            return (false, locked
                ? "Неверный код. Превышено число попыток — подписание заблокировано на 15 минут."
                : $"Неверный код. Осталось попыток: {MaxFailedAttempts - signing.FailedAttempts}", null);
        }

        // Успех: PEP
        signing.Status = "signed";
        signing.SignedAt = DateTime.UtcNow;
        // The IP of the verifying request replaces the one saved when the code was sent, and it is
        // the one printed on the signature sheet.
        signing.IpAddress = ip;

        // КЭП сотрудника (если есть) — для листа электронных подписей
        var kep = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && s.SignatureType == "KEP" && s.Status == "employee_signed")
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        var workflow = contract.Workflow ?? await _db.ContractWorkflows.FirstOrDefaultAsync(w => w.ContractId == contractId);
        // SignedAt is set only once, so an earlier signing time, including a manual one, is kept.
        if (workflow != null && workflow.SignedAt == null)
        {
            workflow.SignedAt = DateTime.UtcNow;
            workflow.SignedByUserId = userId;
        }
        // Only a Concluded contract moves to Active; other statuses are left as they are.
        if (contract.Status == ContractStatus.Concluded)
            contract.Status = ContractStatus.Active;

        await LogAsync(JournalFor(signing, contract, "otp_verified", userId, actorName, ip, userAgent, true, null));
        await LogAsync(JournalFor(signing, contract, "pep_signed", userId, actorName, ip, userAgent, true,
            "Договор подписан простой электронной подписью (SMS-код)"));

        // Saved before the PDF is built, so the signing stands even if building fails; the second
        // save inside the try persists the document rows changed by BuildSignedPdfAsync.
        await _db.SaveChangesAsync();

        // Формируем подписанный пакет (контракт + лист ЭП)
        string? signedDocError = null;
        try
        {
            await BuildSignedPdfAsync(contract, kep, signing, userId);
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // A build failure still returns ok = true; the error slot then carries this warning
            // rather than a failure reason.
            signedDocError = "Документ подписан, но не удалось сформировать PDF с отметкой об ЭП: " + ex.Message;
        }

        return (true, signedDocError, new { signedAt = signing.SignedAt });
    }

    /// <summary>
    /// Отмена электронного подписания заказчика.
    /// Если SMS не доставлено или заказчик отказался — операция помечается как собственноручное подписание.
    /// Связанная КЭП сотрудника аннулируется, удаляются файлы и отметки с прежнего пакета.
    /// </summary>
    public async Task<(bool ok, string? error)> CancelElectronicAsync(Guid contractId, int userId, string actorName, string? ip)
    {
        // Only the contract has to exist here; unlike the other flows, a contract without a client
        // can still be cancelled.
        var contract = await _db.Contracts.Include(c => c.Client).Include(c => c.Workflow).FirstOrDefaultAsync(c => c.Id == contractId && !c.IsDeleted);
        if (contract == null) return (false, "Договор не найден");

        // 1) Помечаем все активные сессии подписания как отменённые (КЭП и ПЭП)
        var sigs = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && (s.Status == "pending" || s.Status == "employee_signed" || s.Status == "signed"))
            .ToListAsync();
        // Every active session of either type, including an already signed PEP, becomes cancelled;
        // only KEP sessions also lose their .sig file and get a journal entry.
        foreach (var s in sigs)
        {
            var isKep = s.SignatureType == "KEP";
            s.Status = "cancelled";
            if (isKep)
            {
                // Deletion errors are ignored, so a locked or already missing file cannot stop the
                // cancellation.
                if (!string.IsNullOrEmpty(s.SignatureFilePath) && File.Exists(s.SignatureFilePath))
                { try { File.Delete(s.SignatureFilePath); } catch { /* ignore */ } }
                var kepEntry = JournalFor(s, contract, "kep_deleted", userId, actorName, ip, null, true,
                    $"КЭП сотрудника аннулирована: переход на собственноручное подписание");
                kepEntry.SignatureType = "KEP"; kepEntry.SignerRole = "employee";
                await LogAsync(kepEntry);
            }
        }

        // 2) Удаляем сгенерированный пакет с прежней электронной подписью (файлы + записи)
        var electronicDocs = await _db.Documents.Where(d => d.ContractId == contractId && d.Category == "signed-electronic").ToListAsync();
        foreach (var d in electronicDocs)
        {
            if (!string.IsNullOrEmpty(d.FilePath) && File.Exists(d.FilePath))
            { try { File.Delete(d.FilePath); } catch { /* ignore */ } }
        }
        // Records are removed even when their files could not be deleted, after which
        // GetStatusAsync reports no signed package.
        _db.Documents.RemoveRange(electronicDocs);

        // 3) Жизненный цикл: отмечаем собственноручное подписание
        var workflow = contract.Workflow ?? await _db.ContractWorkflows.FirstOrDefaultAsync(w => w.ContractId == contractId);
        // Manual signing follows the same rule as a PEP success: SignedAt is filled only when
        // empty, and Concluded becomes Active.
        if (workflow != null && workflow.SignedAt == null)
        {
            workflow.SignedAt = DateTime.UtcNow;
            workflow.SignedByUserId = userId;
        }
        if (contract.Status == ContractStatus.Concluded)
            contract.Status = ContractStatus.Active;

        // Two PEP entries follow, the cancellation and the manual signing, both with the operator
        // as signer; they and all the changes above are written by the single save below.
        await LogAsync(new SignatureJournalEntry
        {
            SignatureType = "PEP",
            Event = "cancelled",
            EntityId = contractId,
            DocumentNumber = contract.ContractNumber,
            SignerRole = "operator",
            SignerName = actorName,
            ActorUserId = userId,
            ActorName = actorName,
            IpAddress = ip,
            Details = "Электронное подписание отменено (SMS не доставлено/отказ). Отмечено собственноручное подписание."
        });
        await LogAsync(new SignatureJournalEntry
        {
            SignatureType = "PEP",
            Event = "manual_signed",
            EntityId = contractId,
            DocumentNumber = contract.ContractNumber,
            SignerRole = "operator",
            SignerName = actorName,
            ActorUserId = userId,
            ActorName = actorName,
            IpAddress = ip,
            Details = "Договор отмечен как подписанный собственноручно"
        });

        await _db.SaveChangesAsync();
        return (true, null);
    }

    /// <summary>Данные для КЭП сотрудника: сгенерированный docx (Base64) и его SHA-256.</summary>
    public async Task<(bool ok, string? error, object? data)> GetKepDataAsync(Guid contractId)
    {
        // Returns the file bytes as Base64 for the caller to sign, plus the lowercase hex SHA-256,
        // which is always 64 characters long.
        var genDoc = await GetGeneratedDocAsync(contractId);
        if (genDoc == null) return (false, "Сначала сгенерируйте пакет документов", null);
        if (!File.Exists(genDoc.FilePath)) return (false, "Файл договора не найден на диске", null);

        var bytes = await File.ReadAllBytesAsync(genDoc.FilePath);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return (true, null, new { documentBase64 = Convert.ToBase64String(bytes), documentHash = hash, fileName = genDoc.FileName });
    }

    /// <summary>Сохраняет отсоединённую CAdES-BES подпись сотрудника (КЭП) и логирует действие.</summary>
    public async Task<(bool ok, string? error)> SaveKepSignatureAsync(
        Guid contractId,
        string signatureBase64,
        string? documentHash,
        string certificateSubject,
        string certificateThumbprint,
        string certificateIssuer,
        int userId,
        string? actorName,
        string? ip,
        string? userAgent)
    {
        var contract = await _db.Contracts.Include(c => c.Client).FirstOrDefaultAsync(c => c.Id == contractId && !c.IsDeleted);
        if (contract == null) return (false, "Договор не найден");

        var genDoc = await GetGeneratedDocAsync(contractId);
        if (genDoc == null) return (false, "Сначала сгенерируйте пакет документов");

        // Only one employee_signed KEP is allowed per contract; another is refused until
        // CancelElectronicAsync has marked the first one cancelled.
        var kepExisting = await _db.ContractSignings.AnyAsync(s =>
            s.ContractId == contractId && s.SignatureType == "KEP" && s.Status == "employee_signed");
        if (kepExisting) return (false, "Договор уже подписан КЭП сотрудника");

        byte[] sigBytes;
        // Invalid Base64 throws FormatException, which becomes an error result; an empty string
        // decodes to zero bytes and is refused on the next line.
        try { sigBytes = Convert.FromBase64String(signatureBase64); }
        catch { return (false, "Некорректная подпись (base64)"); }
        if (sigBytes.Length == 0) return (false, "Пустая подпись");

        // Подпись проверяется по самому файлу договора; сертификат и хэш берутся из подписи и файла
        if (!File.Exists(genDoc.FilePath)) return (false, "Файл договора не найден на диске");
        var docBytes = await File.ReadAllBytesAsync(genDoc.FilePath);
        // KepSigner returns null when the signature cannot be decoded or is rejected; the
        // certificate fields and document hash stored below come from its result and from these
        // file bytes.
        var cert = KepSigner(docBytes, sigBytes);
        if (cert == null) return (false, "Подпись не соответствует файлу договора");

        // The detached signature is written next to the contract file with a .sig suffix,
        // replacing any file of that name; CancelElectronicAsync deletes it again.
        var sigPath = genDoc.FilePath + ".sig";
        await File.WriteAllBytesAsync(sigPath, sigBytes);

        var signing = new ContractSigning
        {
            ContractId = contractId,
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
        _db.ContractSignings.Add(signing);

        var journal = JournalFor(signing, contract, "kep_signed", userId, actorName, ip, userAgent, true,
            "Договор подписан усиленной квалифицированной электронной подписью сотрудника (CAdES-BES, отсоединённая)");
        journal.SignatureType = "KEP"; journal.SignerRole = "employee";
        journal.FileName = genDoc.FileName; journal.Algorithm = "ГОСТ Р 34.10-2012";
        await LogAsync(journal);

        // Saved first so the KEP stands even if the rebuild below fails; rebuild errors are
        // swallowed and the method still reports success.
        await _db.SaveChangesAsync();

        // Если ПЭП уже состоялась — пересобираем пакет со штампами и КЭП, и ПЭП
        var pepExisting = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && s.SignatureType == "PEP" && s.Status == "signed")
            .OrderByDescending(s => s.SignedAt)
            .FirstOrDefaultAsync();
        // Without a signed PEP no PDF is built yet; VerifyOtpAsync picks this KEP up later, when
        // the client signs.
        if (pepExisting != null)
        {
            try { await BuildSignedPdfAsync(contract, signing, pepExisting, userId); await _db.SaveChangesAsync(); }
            catch { }
        }

        return (true, null);
    }

    /// <summary>Список подписей и актуальный статус жизненного цикла договора.</summary>
    public async Task<object?> GetStatusAsync(Guid contractId)
    {
        var contract = await _db.Contracts.Include(c => c.Workflow).FirstOrDefaultAsync(c => c.Id == contractId && !c.IsDeleted);
        if (contract == null) return null;

        // Загружаем подписания в память и разбираем в коде
        var allSignings = await _db.ContractSignings
            .Where(s => s.ContractId == contractId)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync();

        // Signings are ordered newest first, so each FirstOrDefault here finds the most recent
        // match.
        var kep = allSignings.FirstOrDefault(s => s.SignatureType == "KEP" && s.Status == "employee_signed");
        var pepSigned = allSignings.FirstOrDefault(s => s.SignatureType == "PEP" && s.Status == "signed");
        // A pending row past ExpiresAt is not reported as pending, although its Status stays
        // pending until VerifyOtpAsync or SendOtpAsync changes it.
        var pepPending = allSignings
            .Where(s => s.SignatureType == "PEP" && s.Status == "pending"
                     && (!s.ExpiresAt.HasValue || s.ExpiresAt.Value > DateTime.UtcNow))
            .FirstOrDefault();
        bool hasCancelled = allSignings.Any(s => s.Status == "cancelled");

        // The latest signed package, if any, supplies the document id and file name for download.
        var generated = await _db.Documents.Where(d => d.ContractId == contractId && d.Category == "signed-electronic").OrderByDescending(d => d.CreatedAt).FirstOrDefaultAsync();

        // pepCancelled is true only when some session was cancelled and there is neither an active
        // KEP nor a signed PEP. isSigned is true when the workflow has a signing time but no PEP
        // is signed, which is the manual path taken by CancelElectronicAsync. With no phone at
        // all, the masked phone is a dash.
        return new
        {
            hasKep = kep != null,
            kepAt = kep?.SignedAt,
            kepSubject = kep?.CertificateSubject,
            kepThumbprint = kep?.CertificateThumbprint,
            hasPep = pepSigned != null,
            pepAt = pepSigned?.SignedAt,
            pepPhoneMasked = MaskPhone(pepSigned?.PatientPhone ?? pepPending?.PatientPhone ?? ""),
            pepPending = pepPending != null,
            pepExpiresAt = pepPending?.ExpiresAt,
            pepCancelled = hasCancelled && kep == null && pepSigned == null,
            isSigned = contract.Workflow?.SignedAt != null && pepSigned == null,
            generatedDocId = generated?.Id,
            generatedFileName = generated?.FileName
        };
    }

    // ---------------- Helpers ----------------

    /// <summary>
    /// Формирует подписанный PDF: контракт + страницу «Лист электронных подписей».
    /// </summary>
    private async Task BuildSignedPdfAsync(Contract contract, ContractSigning? kep, ContractSigning? pep, int userId)
    {
        // Throws when the generated file is missing. VerifyOtpAsync reports this as a warning, and
        // SaveKepSignatureAsync ignores it.
        var genDoc = await GetGeneratedDocAsync(contract.Id);
        if (genDoc == null || !File.Exists(genDoc.FilePath)) throw new InvalidOperationException("Сгенерированный договор не найден");

        // 1) Встраиваем в DOCX параграфы-штампы
        byte[] contractDocx;
        {
            var original = await File.ReadAllBytesAsync(genDoc.FilePath);
            contractDocx = original;
            // If stamping throws, the unstamped original is converted instead and the reason is
            // written to the console.
            try
            {
                contractDocx = SignatureStamps.InsertStamps(original, kep, pep);
            }
            catch (Exception stampEx)
            {
                // если не получилось вставить штампы — отдаём исходный файл без них
                Console.WriteLine("[Signing] Не удалось вставить штампы ЭП в документ: " + stampEx.Message);
            }
        }

        // 2) Конвертируем в PDF
        var contractPdf = await _conv.ConvertAsync(contractDocx, "docx", "pdf");

        // 3) Отдельная страница с «Листом электронных подписей» (как отдельный документ)
        var sheetHtml = BuildSignatureSheetHtml(contract, genDoc.FileName, kep, pep);
        // The sheet is built as HTML, converted on its own, and then appended after the contract
        // pages by the merge below.
        var sheetPdf = await _conv.ConvertAsync(Encoding.UTF8.GetBytes(sheetHtml), "html", "pdf");

        // 4) Склеиваем
        var merged = PdfMerger.Merge(new[] { contractPdf, sheetPdf });

        var dir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", contract.ClientId.ToString());
        Directory.CreateDirectory(dir);
        // Characters invalid in file names are cut out by splitting on them and joining with
        // underscores, so number "12/3" becomes "12_3"; the timestamp uses local server time,
        // unlike the UTC fields.
        var fileName = $"contract_signed_{string.Join("_", (contract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        var path = Path.Combine(dir, fileName);
        await File.WriteAllBytesAsync(path, merged);

        // Удаляем предыдущий подписанный пакет (файлы + записи), чтобы история не копилась
        var electronicDocs = await _db.Documents.Where(d => d.ContractId == contract.Id && d.Category == "signed-electronic").ToListAsync();
        // All older signed-electronic records are dropped; the path check keeps the file just
        // written if an older record points to the same path.
        foreach (var d in electronicDocs)
        {
            if (!string.IsNullOrEmpty(d.FilePath) && File.Exists(d.FilePath) && d.FilePath != path)
            { try { File.Delete(d.FilePath); } catch { } }
        }
        // The new Document is added after the query, so RemoveRange cannot drop it; nothing is
        // saved here, and the caller's SaveChangesAsync commits the swap.
        _db.Documents.RemoveRange(electronicDocs);

        // FileSizeKB keeps the fraction: 153600 bytes gives 150, and 1000 bytes gives 0.9765625.
        _db.Documents.Add(new Document
        {
            ClientId = contract.ClientId,
            ContractId = contract.Id,
            Category = "signed-electronic",
            FileName = fileName,
            OriginalFileName = $"Договор_{contract.ContractNumber}_подписан_ЭП.pdf",
            FilePath = path,
            FileSizeKB = merged.Length / 1024m,
            MimeType = "application/pdf",
            CreatedByUserId = userId
        });
    }

    /// <summary>
    /// Null becomes an empty string, so missing signer data shows as blank cells and does not
    /// throw.
    /// </summary>
    internal static string HtmlEscape(string? v) => WebUtility.HtmlEncode(v ?? "");

    /// <summary>Лист электронных подписей: сведения о КЭП и ПЭП для приложения к договору.</summary>
    private static string BuildSignatureSheetHtml(Contract contract, string fileName, ContractSigning? kep, ContractSigning? pep)
    {
        // Shifts UTC by a fixed three hours for the printed time, so 10:15:00 UTC prints as
        // 13:15:00 (МСК); a null time prints as a dash.
        string Msk(DateTime? utc) => utc.HasValue ? utc.Value.AddHours(3).ToString("dd.MM.yyyy HH:mm:ss") + " (МСК)" : "—";

        // The block is empty when no KEP is given, leaving only the PEP block, and the same holds
        // the other way round; each value taken from a record passes through HtmlEscape.
        var kepBlock = kep != null ? $@"  <div class=""stamp kep"">
    <div class=""stamp-title"">ДОКУМЕНТ ПОДПИСАН УСИЛЕННОЙ КВАЛИФИЦИРОВАННОЙ<br/>ЭЛЕКТРОННОЙ ПОДПИСЬЮ</div>
    <table class=""stamp-t"">
      <tr><td>Подписант:</td><td>{HtmlEscape(kep.SignerName)} (сотрудник исполнителя)</td></tr>
      <tr><td>Сертификат:</td><td>{HtmlEscape(kep.CertificateThumbprint)}</td></tr>
      <tr><td>Владелец сертификата:</td><td>{HtmlEscape(kep.CertificateSubject)}</td></tr>
      <tr><td>Удостоверяющий центр:</td><td>{HtmlEscape(kep.CertificateIssuer)}</td></tr>
      <tr><td>Алгоритм подписи:</td><td>ГОСТ Р 34.10-2012 (CAdES-BES, отсоединённая)</td></tr>
      <tr><td>Дата и время подписания:</td><td>{Msk(kep.SignedAt)}</td></tr>
      <tr><td>Хэш документа (SHA-256):</td><td class=""hash"">{HtmlEscape(kep.DocumentHash)}</td></tr>
    </table>
  </div>
  <p class=""law"">Подпись создана с использованием квалифицированного сертификата ключа проверки электронной подписи.
  В соответствии со ст. 6 Федерального закона от 06.04.2011 № 63-ФЗ «Об электронной подписи» документ,
  подписанный усиленной квалифицированной электронной подписью, признаётся равнозначным документу на бумажном
  носителе, подписанному собственноручной подписью.</p>" : "";

        // The phone goes through MaskPhone before escaping, so this block shows only the masked
        // number.
        var pepBlock = pep != null ? $@"  <div class=""stamp pep"">
    <div class=""stamp-title"">ДОКУМЕНТ ПОДПИСАН ПРОСТОЙ ЭЛЕКТРОННОЙ ПОДПИСЬЮ</div>
    <table class=""stamp-t"">
      <tr><td>Подписант:</td><td>{HtmlEscape(pep.SignerName)} (заказчик/пациент)</td></tr>
      <tr><td>Способ аутентификации:</td><td>ввод одноразового кода, направленного SMS-сообщением</td></tr>
      <tr><td>Идентификатор подписанта:</td><td>телефон {HtmlEscape(MaskPhone(pep.PatientPhone ?? ""))}</td></tr>
      <tr><td>IP-адрес:</td><td>{HtmlEscape(pep.IpAddress ?? "—")}</td></tr>
      <tr><td>Дата и время подписания:</td><td>{Msk(pep.SignedAt)}</td></tr>
      <tr><td>Хэш документа (SHA-256):</td><td class=""hash"">{HtmlEscape(pep.DocumentHash)}</td></tr>
    </table>
  </div>
  <p class=""law"">В соответствии со ст. 9 Федерального закона от 06.04.2011 № 63-ФЗ «Об электронной подписи»
  и соглашением сторон электронный документ, подписанный простой электронной подписью, признаётся
  равнозначным документу на бумажном носителе, подписанному собственноручной подписью. Факт подписания
  зафиксирован в журнале электронного подписания информационной системы исполнителя.</p>" : "";

        // CSS braces are doubled because this is an interpolated string; the KEP block comes
        // before the PEP block.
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
  <p class=""meta"">Документ: Договор № {HtmlEscape(contract.ContractNumber)} от {contract.ContractDate:dd.MM.yyyy}</p>
  <p class=""meta"">Файл: {HtmlEscape(fileName)}</p>
  {kepBlock}
  {pepBlock}
  <p class=""footer"">Отметка об электронной подписи сформирована в соответствии с ГОСТ Р 7.0.97-2016 (п. 5.23).
  Сведения о подписании внесены в журнал электронного подписания (63-ФЗ, 149-ФЗ, 152-ФЗ).</p>
</body>
</html>";
    }

    /// <summary>
    /// Only stages the entry in the context and returns a completed task; nothing reaches the
    /// database until the caller saves, so a flow that returns before saving drops its entries.
    /// </summary>
    private Task LogAsync(SignatureJournalEntry entry)
    {
        _db.SignatureJournal.Add(entry);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies identity, hash and certificate fields from the signing row, and callers override
    /// SignatureType or SignerRole afterwards where needed. Details also fills ErrorMessage when
    /// success is false, and the user agent is cut to 500 characters.
    /// </summary>
    private static SignatureJournalEntry JournalFor(ContractSigning s, Contract contract, string ev, int userId, string actorName, string? ip, string? userAgent, bool success, string? details)
    {
        return new SignatureJournalEntry
        {
            SignatureType = s.SignatureType,
            Event = ev,
            EntityId = contract.Id,
            DocumentNumber = contract.ContractNumber,
            DocumentHash = s.DocumentHash,
            SignerRole = s.SignatureType == "KEP" ? "employee" : "patient",
            SignerName = s.SignerName,
            ActorUserId = userId,
            ActorName = actorName,
            PatientPhoneMasked = string.IsNullOrEmpty(s.PatientPhone) ? null : MaskPhone(s.PatientPhone),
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

    /// <summary>Отправка SMS через настроенного провайдера (SMS.ru, Exolve, Prostor, Android-шлюз); без ключа — только запись в лог.</summary>
    public async Task SendSmsAsync(string phone, string text)
    {
        // The provider defaults to "smsru"; an empty key or one containing CHANGE_ME counts as
        // unconfigured, and nothing is sent.
        var provider = _config["SMS_PROVIDER"] ?? "smsru";
        var apiKey = _config["SMS_API_KEY"] ?? "";
        if (string.IsNullOrEmpty(apiKey) || apiKey.Contains("CHANGE_ME", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[SMS] Not configured. Would send to {phone}");
            return;
        }

        // Each branch only logs the provider's reply, and exceptions are caught below, so callers
        // get no delivery result.
        try
        {
            var client = _httpClientFactory.CreateClient();
            if (provider.Equals("smsru", StringComparison.OrdinalIgnoreCase))
            {
                var url = $"https://sms.ru/sms/send?api_id={apiKey}&to={Uri.EscapeDataString(phone)}&msg={Uri.EscapeDataString(text)}&json=1";
                var r = await client.GetAsync(url);
                var body = await r.Content.ReadAsStringAsync();
                Console.WriteLine("[SMS] SMS.ru response: " + body);
            }
            else if (provider.Equals("exolva", StringComparison.OrdinalIgnoreCase) || provider.Equals("mts", StringComparison.OrdinalIgnoreCase))
            {
                // MTS Communication Exolve — отправка SMS
                // SMS_SENDER: имя или номер отправителя SMS
                var sender = _config["SMS_SENDER"] ?? "";
                // This branch needs SMS_SENDER and returns without sending when it is empty.
                if (string.IsNullOrEmpty(sender))
                {
                    Console.WriteLine("[SMS] Exolve: SMS_SENDER не настроен. Would send to " + phone);
                    return;
                }

                // Номер получателя — только цифры
                var toNumber = new string(phone.Where(char.IsDigit).ToArray());

                // The recipient is sent as digits only: "+7 (912) 345-67-89" becomes
                // "79123456789".
                var payload = JsonSerializer.Serialize(new
                {
                    number = sender,           // имя или номер отправителя
                    destination = toNumber,    // номер получателя (только цифры)
                    text = text
                });

                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    "https://api.exolve.ru/messaging/v1/SendSMS")
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                // This provider takes the API key as a bearer token.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

                var response = await client.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Exolve response ({(int)response.StatusCode}): {body}");
            }
            else if (provider.Equals("prostor", StringComparison.OrdinalIgnoreCase))
            {
                // Prostor SMS (prostor-sms.ru)
                var parts = apiKey.Split(':', 2);
                // Here the key holds login and password split at the first colon; a key without a
                // colon stops the send.
                if (parts.Length != 2)
                {
                    Console.WriteLine("[SMS] Prostor: неверный формат SMS_API_KEY (ожидается login:password)");
                    return;
                }
                var login = parts[0];
                var password = parts[1];
                var sender = _config["SMS_SENDER"] ?? "";
                var toPhone = new string(phone.Where(char.IsDigit).ToArray());
                // A leading 7 or 8 is rewritten to +7, so "8 912 345 67 89" gives "+79123456789";
                // any other number only gets a plus in front.
                if (toPhone.StartsWith("7") || toPhone.StartsWith("8"))
                    toPhone = "+7" + toPhone[1..];
                else
                    toPhone = "+" + toPhone;

                var url = $"http://api.prostor-sms.ru/messages/v2/send/?login={Uri.EscapeDataString(login)}&password={Uri.EscapeDataString(password)}&phone={Uri.EscapeDataString(toPhone)}&text={Uri.EscapeDataString(text)}";
                // The sender parameter is added only when SMS_SENDER is set.
                if (!string.IsNullOrEmpty(sender))
                    url += "&sender=" + Uri.EscapeDataString(sender);

                var r = await client.GetAsync(url);
                var body = await r.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Prostor response ({(int)r.StatusCode}): {body}");
            }
            else if (provider.Equals("android", StringComparison.OrdinalIgnoreCase))
            {
                // Android SMS Gateway — локальный шлюз с Android-телефона
                // SMS_GATEWAY_URL — адрес шлюза, SMS_API_KEY — username:password
                var parts = apiKey.Split(':', 2);
                // This branch needs both a username:password key and SMS_GATEWAY_URL; if either is
                // missing it logs and returns.
                if (parts.Length != 2)
                {
                    Console.WriteLine("[SMS] Android Gateway: неверный формат SMS_API_KEY (ожидается username:password)");
                    return;
                }
                var gatewayUrl = _config["SMS_GATEWAY_URL"];
                if (string.IsNullOrWhiteSpace(gatewayUrl))
                {
                    Console.WriteLine("[SMS] Android Gateway: SMS_GATEWAY_URL не задан — отправка пропущена (укажите адрес локального шлюза)");
                    return;
                }

                // Номер в международном формате с «+»
                var toNumber = new string(phone.Where(char.IsDigit).ToArray());
                // Same normalization as above: a leading 7 or 8 becomes +7, anything else is
                // prefixed with a plus.
                if (toNumber.StartsWith("7") || toNumber.StartsWith("8"))
                    toNumber = "+7" + toNumber[1..];
                else
                    toNumber = "+" + toNumber;

                var payload = JsonSerializer.Serialize(new
                {
                    message = text,
                    phoneNumbers = new[] { toNumber }
                });

                using var request = new HttpRequestMessage(HttpMethod.Post, gatewayUrl)
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                // The Basic credentials are rebuilt from the two split parts, which gives the same
                // text as the configured key.
                var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(parts[0] + ":" + parts[1]));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);

                var response = await client.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Android Gateway response ({(int)response.StatusCode}): {body}");
            }
            else
            {
                Console.WriteLine($"[SMS] Провайдер '{provider}' не поддерживается. Would send to {phone}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SMS] Error sending to {phone}: {ex.Message}");
        }
    }

    /// <summary>
    /// Newest "generated" document by CreatedAt; the OTP hash, the KEP data and signature check,
    /// and the signed PDF all use this one.
    /// </summary>
    private async Task<Document?> GetGeneratedDocAsync(Guid contractId)
    {
        return await _db.Documents.Where(d => d.ContractId == contractId && d.Category == "generated").OrderByDescending(d => d.CreatedAt).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Null for an empty or missing path; otherwise the lowercase hex SHA-256 of the whole file,
    /// the same format GetKepDataAsync returns.
    /// </summary>
    private static async Task<string?> ComputeFileHashAsync(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var bytes = await File.ReadAllBytesAsync(path);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>Имя подписанта: законный представитель, если указан, иначе сам заказчик.</summary>
    private static string SignerDisplayName(Client client)
    {
        // A blank guardian name falls back to the client's FullName.
        if (!string.IsNullOrWhiteSpace(client.GuardianFullName))
            return client.GuardianFullName!;
        return client.FullName;
    }

    /// <summary>Проверка одноразового кода по BCrypt-хэшу.</summary>
    private static bool VerifyOtpHash(string otpCode, string storedHash)
    {
        // An empty hash, and a malformed one that makes BCrypt throw, both count as a mismatch.
        if (string.IsNullOrEmpty(storedHash))
            return false;
        try
        {
            return BCrypt.Net.BCrypt.Verify(otpCode, storedHash);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Сертификат подписанта откреплённой КЭП над файлом; null, если подпись не разбирается или не сходится с файлом.
    /// Подпись по ГОСТ (OID 1.2.643…) .NET проверить не может: её сертификат читается, а сама она не проверяется.</summary>
    public static System.Security.Cryptography.X509Certificates.X509Certificate2? KepSigner(byte[] docBytes, byte[] sigBytes)
    {
        // The document bytes are the detached content. Decode throws on malformed data and
        // CheckSignature on a rejected signature, and both end in null. Only the first SignerInfo
        // is examined, and its certificate is returned only if the message carries one; otherwise
        // the result is null.
        var cms = new SignedCms(new ContentInfo(docBytes), detached: true);
        try { cms.Decode(sigBytes); if (!cms.SignerInfos[0].DigestAlgorithm.Value!.StartsWith("1.2.643.")) cms.CheckSignature(verifySignatureOnly: true); }
        catch { return null; }
        return cms.SignerInfos[0].Certificate;
    }

    /// <summary>
    /// Keeps the first four digits when there are 11 or more and the first three otherwise, plus
    /// the last four: "+7 (912) 345-67-89" gives "+7912***6789", and "9123456789" gives
    /// "+912***6789". Fewer than seven digits yields stars as long as the input, so "12-34" gives
    /// "*****".
    /// </summary>
    public static string MaskPhone(string? phone)
    {
        if (string.IsNullOrEmpty(phone)) return "—";
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length < 7) return new string('*', phone.Length);
        var prefix = digits.Length >= 11 ? digits[..4] : digits[..3];
        var suffix = digits[^4..];
        return "+" + prefix + "***" + suffix;
    }
}
