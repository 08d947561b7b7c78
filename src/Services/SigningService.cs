/*
 * Runs the contract signing workflow on top of the EF Core context. A patient signs with a
 * one-time SMS code, either through a tokenized link (GetByTokenAsync, VerifyOtpAsync, SignAsync)
 * or inline by contract id. An employee signs with a qualified certificate, either server-side
 * through `_cryptoPro` or by recording a signature already made in the browser. Each request lives
 * in a ContractSigning row whose Status moves from pending to viewed to signed, or to expired;
 * employee rows are created directly as employee_signed. Every successful signature hashes the
 * contract HTML, adds a signature block through DocumentTemplateRenderer.ApplySignature, stores
 * the result on the contract, saves, and then re-renders the contract DOCX on disk. SMS delivery
 * and DOCX export both swallow their own errors, so they never undo a signature already committed
 * to the database.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Http;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Services;

public class SigningService
{
    /// <summary>
    /// A single context is shared by every method. Each SaveChangesAsync commits all tracked
    /// changes at once, which is how, for example, the expired older requests and the new request
    /// in SendForSigningAsync are stored together.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly CryptoProService _cryptoPro;

    /// <summary>
    /// Resolved once from the process working directory when the type is initialised. Generated
    /// DOCX files, and the PDFs deleted next to them, live here.
    /// </summary>
    private static readonly string ContractsDir =
        Path.Combine(Directory.GetCurrentDirectory(), "contracts");

    /// <summary>
    /// Also resolved from the working directory; Template.DocxFilePath values are combined with
    /// this folder to find the source template.
    /// </summary>
    private static readonly string TemplatesDir =
        Path.Combine(Directory.GetCurrentDirectory(), "templates");

    public SigningService(AppDbContext db, IConfiguration config, IHttpClientFactory httpClientFactory, CryptoProService cryptoPro)
    {
        _db = db;
        _config = config;
        _httpClientFactory = httpClientFactory;
        _cryptoPro = cryptoPro;
    }

    /// <summary>
    /// Creates a signing request for a contract and sends SMS to the patient.
    /// </summary>
    public async Task<ContractSigning?> SendForSigningAsync(int contractId, string patientPhone, bool includeLink = true)
    {
        // An unknown contract returns null before any signing row is touched, so nothing is
        // expired and no SMS goes out.
        var contract = await _db.Contracts.FindAsync(contractId);
        if (contract == null) return null;

        // Expire any existing pending or viewed signings for this contract
        var existing = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && (s.Status == "pending" || s.Status == "viewed"))
            .ToListAsync();
        // Only one open request per contract is meant to accept a code: earlier pending or viewed
        // rows become expired here, and that change is saved together with the new row below.
        foreach (var old in existing)
            old.Status = "expired";

        var token = Guid.NewGuid().ToString("N");
        // The upper bound is exclusive, so the code always has six digits, 100000 through 999999.
        // The plain value exists only in this method and in the SMS text; the row keeps a BCrypt
        // hash.
        var otpCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        // A missing or non-numeric setting falls back to 72 hours. Any integer is accepted, so
        // zero or a negative value creates a request that is already expired when first checked.
        var ttlHours = int.TryParse(_config["SIGNING_TTL_HOURS"], out var h) ? h : 72;

        var signing = new ContractSigning
        {
            ContractId = contractId,
            Token = token,
            OtpCode = BCrypt.Net.BCrypt.HashPassword(otpCode),
            Status = "pending",
            PatientPhone = patientPhone,
            SentAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(ttlHours)
        };

        // The contract moves to pending_signature, which the employee signing methods refuse until
        // the patient signs or CancelSigningAsync returns it to draft.
        _db.ContractSignings.Add(signing);
        contract.Status = "pending_signature";
        // Saved before the SMS is sent so the token and hash exist when the patient acts. Because
        // SendSmsAsync catches its own errors, the signing is returned even if delivery failed.
        await _db.SaveChangesAsync();

        // Send SMS with signing URL
        string smsText;
        // With includeLink the message carries a link ending in the token, for the token-based
        // page. Without it the patient only gets the code, which suits
        // VerifyOtpAndSignInlineAsync.
        if (includeLink)
        {
            // The setting gives the page base; the token is appended as the last path segment.
            var baseUrl = _config["SIGNING_PAGE_URL"] ?? "http://localhost:8082/sign";
            var signingUrl = $"{baseUrl}/{token}";
            smsText = $"АИС «Орбита». Договор {contract.ContractNumber} готов к подписанию. Код для электронного подписания  - {otpCode}. Ссылка: {signingUrl}";
        }
        else
        {
            smsText = $"АИС «Орбита». Договор {contract.ContractNumber}. Код для электронного подписания  - {otpCode}";
        }

        await SendSmsAsync(patientPhone, smsText);

        return signing;
    }

    /// <summary>
    /// Verifies OTP for the specific contract without token, and signs in one step.
    /// </summary>
    public async Task<(bool Success, string? Error)> VerifyOtpAndSignInlineAsync(int contractId, string otpCode, string? ipAddress, string? userAgent)
    {
        // Finds the open request by contract id instead of by token; if several were open, the
        // most recently sent wins. Client is loaded for the name in the signature block.
        var signing = await _db.ContractSignings
            .Include(s => s.Contract)
                .ThenInclude(c => c!.Client)
            .Where(s => s.ContractId == contractId && (s.Status == "pending" || s.Status == "viewed"))
            .OrderByDescending(s => s.SentAt)
            .FirstOrDefaultAsync();

        if (signing == null)
            return (false, "Нет ожидающего подписания для этого договора. Отправьте СМС заново.");

        // An out-of-date request is marked expired on first use, so later calls stop finding it as
        // open.
        if (signing.ExpiresAt < DateTime.UtcNow)
        {
            signing.Status = "expired";
            await _db.SaveChangesAsync();
            return (false, "Срок действия кода истёк. Отправьте СМС заново.");
        }

        // While a lock is active the code is not checked at all and the counter does not grow.
        if (signing.LockedUntil.HasValue && signing.LockedUntil.Value > DateTime.UtcNow)
            return (false, "Превышено количество попыток. Попробуйте через 15 минут.");

        // Nothing here resets FailedAttempts. Wrong attempts 1 to 4 only count; the fifth sets a
        // lock until now plus 15 minutes, and every later wrong code sets a fresh 15-minute lock.
        if (!VerifyOtpHash(otpCode, signing.OtpCode))
        {
            signing.FailedAttempts++;
            if (signing.FailedAttempts >= 5)
                signing.LockedUntil = DateTime.UtcNow.AddMinutes(15);
            await _db.SaveChangesAsync();
            return (false, "Неверный код подтверждения");
        }

        // The hash covers the HTML as it was before the patient's block is added, so DocumentHash
        // identifies the content the patient agreed to, not the stored signed HTML.
        var contractHtml = signing.Contract?.HtmlContent ?? "";
        var hash = ComputeSha256(contractHtml);

        // Name parts are joined with spaces and only the outer spaces are trimmed; an empty inner
        // part leaves a double space, and no loaded client gives an empty name.
        var patientName = "";
        if (signing.Contract?.Client != null)
            patientName = $"{signing.Contract.Client.LastName} {signing.Contract.Client.FirstName} {signing.Contract.Client.MiddleName}".Trim();

        var signedHtml = DocumentTemplateRenderer.ApplySignature(
            contractHtml, "patient", DateTime.UtcNow,
            patientName, hash, null);

        // Request and contract are updated in one save. The contract's HtmlContent becomes the
        // signed HTML, so any later signature, including the employee's, hashes and extends this
        // version.
        signing.Status = "signed";
        signing.SignedAt = DateTime.UtcNow;
        signing.IpAddress = ipAddress;
        signing.UserAgent = userAgent;
        signing.DocumentHash = hash;
        signing.SignedHtml = signedHtml;

        if (signing.Contract != null)
        {
            signing.Contract.HtmlContent = signedHtml;
            signing.Contract.Status = "signed";
        }

        // The DOCX export below runs only after this save, so it sees the signed row; its failures
        // are only logged and do not change the successful result.
        await _db.SaveChangesAsync();

        // Export signed DOCX to disk
        await RegenerateSignedDocxAsync(signing.ContractId);

        return (true, null);
    }

    /// <summary>
    /// Gets the signing request by token (public endpoint for patient page).
    /// </summary>
    public async Task<ContractSigning?> GetByTokenAsync(string token)
    {
        // Token lookup ignores status and expiry, leaving callers to decide what a found row may
        // do. Contract and Client are loaded because SignAsync needs the HTML and the patient
        // name.
        return await _db.ContractSignings
            .Include(s => s.Contract)
                .ThenInclude(c => c!.Client)
            .FirstOrDefaultAsync(s => s.Token == token);
    }

    /// <summary>
    /// Verifies OTP and marks as viewed.
    /// </summary>
    public async Task<bool> VerifyOtpAsync(string token, string otpCode)
    {
        var signing = await GetByTokenAsync(token);
        if (signing == null) return false;
        // Only open requests are checked; signed, expired, rejected or employee rows return false
        // without touching the attempt counter.
        if (signing.Status != "pending" && signing.Status != "viewed") return false;
        if (signing.ExpiresAt < DateTime.UtcNow) return false;
        if (signing.LockedUntil.HasValue && signing.LockedUntil.Value > DateTime.UtcNow) return false;

        // Wrong codes use the same counter and lock as SignAsync, so checking a code here and
        // signing later draw on one budget of five attempts.
        if (!VerifyOtpHash(otpCode, signing.OtpCode))
        {
            signing.FailedAttempts++;
            if (signing.FailedAttempts >= 5)
            {
                signing.LockedUntil = DateTime.UtcNow.AddMinutes(15);
            }
            await _db.SaveChangesAsync();
            return false;
        }

        // Mark as viewed
        if (signing.Status == "pending")
        {
            // A correct code moves pending to viewed once and stamps ViewedAt; a second correct
            // check on a viewed row changes nothing and still returns true.
            signing.Status = "viewed";
            signing.ViewedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }

        return true;
    }

    /// <summary>
    /// Processes the signature with OTP + snapshot of the document.
    /// </summary>
    public async Task<(bool Success, string? Error)> SignAsync(string token, string otpCode, string? ipAddress, string? userAgent)
    {
        // Status checks come first and give distinct messages. A row in any other state, such as
        // pending, viewed, or an employee row found through its token, goes on to the expiry, lock
        // and code checks.
        var signing = await GetByTokenAsync(token);
        if (signing == null) return (false, "Ссылка недействительна");
        if (signing.Status == "signed") return (false, "Документ уже подписан");
        if (signing.Status == "expired" || signing.Status == "rejected")
            return (false, "Ссылка истекла");

        // Expiry is checked after status, so an already signed row reports that it is signed
        // rather than expired.
        if (signing.ExpiresAt < DateTime.UtcNow)
        {
            signing.Status = "expired";
            await _db.SaveChangesAsync();
            return (false, "Ссылка истекла");
        }

        if (signing.LockedUntil.HasValue && signing.LockedUntil.Value > DateTime.UtcNow)
            return (false, "Превышено количество попыток. Попробуйте через 15 минут.");

        // Employee rows store the literal KEP instead of a hash, so VerifyOtpHash returns false
        // for them and their token cannot complete a patient signature.
        if (!VerifyOtpHash(otpCode, signing.OtpCode))
        {
            signing.FailedAttempts++;
            if (signing.FailedAttempts >= 5)
                signing.LockedUntil = DateTime.UtcNow.AddMinutes(15);
            await _db.SaveChangesAsync();
            return (false, "Неверный код подтверждения");
        }

        // From here the steps match VerifyOtpAndSignInlineAsync: hash the unsigned HTML, add the
        // patient block, and store both on the request and the contract.
        var contractHtml = signing.Contract?.HtmlContent ?? "";
        var hash = ComputeSha256(contractHtml);

        // Build signed HTML with signature block
        var patientName = "";
        if (signing.Contract?.Client != null)
        {
            var c = signing.Contract.Client;
            patientName = $"{c.LastName} {c.FirstName} {c.MiddleName}".Trim();
        }

        var signedHtml = DocumentTemplateRenderer.ApplySignature(
            contractHtml, "patient", DateTime.UtcNow,
            patientName, hash, null
        );

        signing.Status = "signed";
        signing.SignedAt = DateTime.UtcNow;
        signing.IpAddress = ipAddress;
        signing.UserAgent = userAgent;
        signing.DocumentHash = hash;
        signing.SignedHtml = signedHtml;

        // Update the contract itself
        if (signing.Contract != null)
        {
            signing.Contract.HtmlContent = signedHtml;
            signing.Contract.Status = "signed";
        }

        await _db.SaveChangesAsync();

        // Export signed DOCX to disk
        await RegenerateSignedDocxAsync(signing.ContractId);

        return (true, null);
    }

    /// <summary>
    /// Cancels pending signing for a contract.
    /// </summary>
    public async Task<bool> CancelSigningAsync(int contractId)
    {
        // An unknown contract returns false. Otherwise every open request is expired and the
        // contract goes back to draft whatever its current status, so the patient's old code and
        // link stop working.
        var contract = await _db.Contracts.FindAsync(contractId);
        if (contract == null) return false;

        var pending = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && (s.Status == "pending" || s.Status == "viewed"))
            .ToListAsync();
        foreach (var s in pending)
            s.Status = "expired";

        contract.Status = "draft";
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Gets signing status for a contract.
    /// </summary>
    public async Task<SigningStatusDto?> GetSigningStatusAsync(int contractId)
    {
        // Takes the newest row by SentAt regardless of status, so an employee_signed row created
        // after the patient's request is what this reports. The Token is returned to the caller as
        // well.
        var s = await _db.ContractSignings
            .Include(s => s.Contract)
            .Where(s => s.ContractId == contractId)
            .OrderByDescending(s => s.SentAt)
            .FirstOrDefaultAsync();

        // Returns null both when no request exists and when the contract navigation is not loaded.
        if (s == null || s.Contract == null) return null;

        return new SigningStatusDto(
            s.Id, s.ContractId, s.Contract.ContractNumber,
            s.Status, s.PatientPhone, s.SentAt, s.ViewedAt,
            s.SignedAt, s.ExpiresAt, s.FailedAttempts, s.Token
        );
    }

    // ────────────────────────── SMS ──────────────────────────

    private async Task SendSmsAsync(string phone, string text)
    {
        // The provider defaults to smsru. Every branch needs the key, and an empty key or one
        // containing CHANGE_ME switches to logging the recipient and text only.
        var provider = _config["SMS_PROVIDER"] ?? "smsru";
        var apiKey = _config["SMS_API_KEY"] ?? "";

        if (string.IsNullOrEmpty(apiKey) || apiKey.Contains("CHANGE_ME", StringComparison.OrdinalIgnoreCase))
        {
            // Stub mode: log only
            Console.WriteLine($"[SMS] Not configured. Would send to {phone}: {text}");
            return;
        }

        try
        {
            // A client is taken from the factory on each call. The whole send sits inside the try,
            // so network or serialization errors are logged and never reach the signing methods.
            var client = _httpClientFactory.CreateClient();

            // Provider names match case-insensitively; a value matching no branch sends nothing
            // and logs nothing. In every branch the HTTP status is only logged, so the caller gets
            // the same return either way.
            if (provider.Equals("smsru", StringComparison.OrdinalIgnoreCase))
            {
                // SMS.ru GET: api_id как параметр
                var url = $"https://sms.ru/sms/send?api_id={apiKey}&to={System.Uri.EscapeDataString(phone)}&msg={System.Uri.EscapeDataString(text)}&json=1";
                var response = await client.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] SMS.ru response: {content}");
            }
            else if (provider.Equals("exolva", StringComparison.OrdinalIgnoreCase) ||
                     provider.Equals("mts", StringComparison.OrdinalIgnoreCase))
            {
                // Exolve (МТС Exolve): API-ключ из SMS_API_KEY, отправитель из SMS_SENDER
                var exolveSender = _config["SMS_SENDER"] ?? "";
                // Without a configured sender this branch logs a line and skips sending.
                if (string.IsNullOrEmpty(exolveSender))
                {
                    Console.WriteLine($"[SMS] Exolve: SMS_SENDER не настроен. Would send to {phone}: {text}");
                    return;
                }
                // Exolve ожидает номер только из цифр
                var numberClean = new string(phone.Where(char.IsDigit).ToArray());
                // The anonymous object gives JSON properties named exactly sender, destination and
                // text.
                var body = JsonSerializer.Serialize(new
                {
                    sender = exolveSender,
                    destination = numberClean,
                    text = text
                });
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.exolve.ru/messaging/v1/SendSMS")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                // The key goes as a bearer token on this request only, not on the client.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                var response = await client.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Exolve response ({(int)response.StatusCode}): {content}");
            }
            else if (provider.Equals("prostor", StringComparison.OrdinalIgnoreCase))
            {
                // Простор: API-ключ в формате login:password
                var parts = apiKey.Split(':', 2);
                // The split is limited to two parts, so only the first colon separates:
                // 'user:pa:ss' gives login 'user' and password 'pa:ss'. A key without a colon
                // yields one part and ends the send.
                if (parts.Length != 2)
                {
                    Console.WriteLine($"[SMS] Prostor: неверный формат SMS_API_KEY (ожидается login:password)");
                    return;
                }
                var login = parts[0];
                var password = parts[1];
                
                var sender = _config["SMS_SENDER"] ?? "";
                // A leading 7 or 8 is replaced by +7, and anything else just gets a plus. For
                // example, 89001234567 becomes +79001234567, and 375291234567 becomes
                // +375291234567.
                var numberClean = new string(phone.Where(char.IsDigit).ToArray());
                // Простор требует формат +7XXXXXXXXXX
                var formattedPhone = numberClean.StartsWith("7") || numberClean.StartsWith("8") 
                    ? "+7" + numberClean.Substring(1)
                    : "+" + numberClean;
                
                // Each value is URL-escaped separately, and the sender is appended only when
                // configured.
                var url = $"http://api.prostor-sms.ru/messages/v2/send/?login={System.Uri.EscapeDataString(login)}&password={System.Uri.EscapeDataString(password)}&phone={System.Uri.EscapeDataString(formattedPhone)}&text={System.Uri.EscapeDataString(text)}";
                
                if (!string.IsNullOrEmpty(sender))
                    url += $"&sender={System.Uri.EscapeDataString(sender)}";
                
                var response = await client.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Prostor response ({(int)response.StatusCode}): {content}");
            }
            else if (provider.Equals("android", StringComparison.OrdinalIgnoreCase))
            {
                // Android SMS Gateway: API-ключ в формате username:password
                var parts = apiKey.Split(':', 2);
                if (parts.Length != 2)
                {
                    Console.WriteLine($"[SMS] Android Gateway: неверный формат SMS_API_KEY (ожидается username:password)");
                    return;
                }
                var username = parts[0];
                var password = parts[1];
                
                var gatewayUrl = _config["SMS_GATEWAY_URL"];
                // The gateway address has no default, so a blank SMS_GATEWAY_URL skips sending
                // with a log line.
                if (string.IsNullOrWhiteSpace(gatewayUrl))
                {
                    Console.WriteLine($"[SMS] Android Gateway: SMS_GATEWAY_URL не задан — отправка пропущена (укажите адрес локального шлюза)");
                    return;
                }
                
                // Форматирование номера в E.164
                var numberClean = new string(phone.Where(char.IsDigit).ToArray());
                // Same normalisation as in the prostor branch, giving a plus-prefixed number.
                var formattedPhone = numberClean.StartsWith("7") || numberClean.StartsWith("8")
                    ? "+7" + numberClean.Substring(1)
                    : "+" + numberClean;
                
                var body = JsonSerializer.Serialize(new
                {
                    message = text,
                    phoneNumbers = new[] { formattedPhone }
                });
                
                using var request = new HttpRequestMessage(HttpMethod.Post, gatewayUrl)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                
                // Standard HTTP Basic credentials: the UTF-8 bytes of 'username:password' encoded
                // as base64.
                var authBytes = Encoding.UTF8.GetBytes($"{username}:{password}");
                var authHeader = Convert.ToBase64String(authBytes);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authHeader);
                
                var response = await client.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Android Gateway response ({(int)response.StatusCode}): {content}");
            }
        }
        catch (Exception ex)
        {
            // Any exception ends here with only its message logged, so the caller's flow
            // continues.
            Console.WriteLine($"[SMS] Error sending to {phone}: {ex.Message}");
        }
    }

    // ────────────────────────── Hashing ──────────────────────────

    /// <summary>Проверка OTP по BCrypt-хешу; хеш другого формата не принимается.</summary>
    private static bool VerifyOtpHash(string otpCode, string storedHash)
    {
        // An empty stored value is rejected before BCrypt is called. The catch turns a parse
        // failure on a non-BCrypt value, such as the KEP marker on employee rows, into a plain
        // mismatch.
        if (string.IsNullOrEmpty(storedHash)) return false;
        try
        {
            return BCrypt.Net.BCrypt.Verify(otpCode, storedHash, false, BCrypt.Net.HashType.SHA384);
        }
        catch
        {
            return false; // формат не BCrypt
        }
    }

    /// <summary>
    /// Returns the lower-cased hex of the SHA-256 digest of the UTF-8 bytes, always 64 characters
    /// from 0-9 and a-f; the same HTML always gives the same string.
    /// </summary>
    private static string ComputeSha256(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    // ────────────────────────── Employee KEP Signing ──────────────────────────

    /// <summary>
    /// Signs contract on employee (accountant) side using КриптоПро CSP.
    /// Signs the SHA-256 hash of the HTML contract, applies employee signature block,
    /// saves DocumentSignature + ContractSigning, returns the signed HTML.
    /// </summary>
    public async Task<(bool Success, string? Error, SignResult? SignResult)> SignAsEmployeeAsync(
        int contractId,
        int userId,
        string? certificateThumbprint = null)
    {
        var contract = await _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.Signer)
            .FirstOrDefaultAsync(c => c.Id == contractId);

        if (contract == null)
            return (false, "Договор не найден", null);

        // Only draft or patient-signed contracts qualify. pending_signature, set while a patient
        // request is open, is refused, so the employee cannot sign in the middle of a patient
        // round.
        if (contract.Status != "draft" && contract.Status != "signed")
            return (false, "Договор должен быть в статусе черновик или подписан пациентом", null);

        // One employee signature per contract: any existing employee_signed row blocks both this
        // method and MarkEmployeeSignedAsync.
        var existingEmployee = await _db.ContractSignings
            .FirstOrDefaultAsync(s => s.ContractId == contractId && s.Status == "employee_signed");
        if (existingEmployee != null)
            return (false, "Договор уже подписан сотрудником", null);

        var employee = await _db.Users.FindAsync(userId);
        // A missing user does not fail the call; a generic label is used as the name instead.
        var employeeName = employee?.FullName ?? "Сотрудник";

        var htmlContent = contract.HtmlContent ?? "";
        // The hash covers the current HTML, which already contains the patient's block if the
        // patient signed first.
        var hash = ComputeSha256(htmlContent);

        // Sign hash via КриптоПро CSP
        var signResult = await _cryptoPro.SignHashAsync(hash, certificateThumbprint);

        // A failed CSP call returns its own error text when present, and the result is passed back
        // so the caller can show details.
        if (!signResult.Success)
            return (false, signResult.ErrorMessage ?? "Ошибка подписания КЭП", signResult);

        // Никто не должен рисовать тестовые подписи в документах — они ненадёжны.
        // Флаг ALLOW_TEST_SIGNATURES=true используется только для отладки.
        var allowTest = string.Equals(_config["ALLOW_TEST_SIGNATURES"], "true", StringComparison.OrdinalIgnoreCase);
        // Test signatures are refused unless ALLOW_TEST_SIGNATURES equals true in any letter case.
        // Only then does a test result continue, and it is then stored as unverified below.
        if (signResult.IsTestSignature && !allowTest)
            return (false, "КриптоПро CSP не настроен: тестовая подпись не имеет юридической силы и запрещена. Установите сертификат КЭП.", signResult);

        // Build certificate details text for the signature block
        var certificateInfo = $"Отпечаток сертификата: {signResult.CertificateThumbprint}; Владелец сертификата: {signResult.CertificateSubject}";

        // The certificate thumbprint and subject go into the visible block, so the document names
        // the key used.
        var signedHtml = DocumentTemplateRenderer.ApplySignature(
            htmlContent, "employee", DateTime.UtcNow,
            employeeName, hash, certificateInfo);

        // Create ContractSigning record (employee role, immediately signed)
        var employeeSigning = new ContractSigning
        {
            ContractId = contractId,
            Token = Guid.NewGuid().ToString("N"),
            OtpCode = "KEP", // not OTP, but DB requires non-null
            Status = "employee_signed",
            PatientPhone = "",
            SentAt = DateTime.UtcNow,
            SignedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddYears(10),
            DocumentHash = hash,
            SignedHtml = signedHtml,
            IpAddress = signResult.CertificateThumbprint,
            UserAgent = $"КЭП: {signResult.CertificateSubject}"
        };
        // The employee row reuses the patient schema: a fresh token that is never sent, the KEP
        // marker instead of a hash, an empty phone, a ten-year expiry, and IpAddress and UserAgent
        // holding thumbprint and subject. Status employee_signed keeps it out of every patient
        // query here.
        _db.ContractSignings.Add(employeeSigning);

        // Create DocumentSignature record
        var docSig = new DocumentSignature
        {
            EntityType = "contract",
            EntityId = contractId,
            SignatureBase64 = signResult.SignatureBase64,
            DocumentHash = hash,
            CertificateSubject = signResult.CertificateSubject,
            CertificateThumbprint = signResult.CertificateThumbprint,
            CertificateIssuer = signResult.CertificateIssuer,
            SignerName = employeeName,
            SignerUserId = userId,
            Algorithm = signResult.Algorithm,
            // Test signatures must never be marked as verified — they have no legal force.
            Verified = !signResult.IsTestSignature,
            CreatedAt = DateTime.UtcNow
        };
        // DocumentSignature keeps the signature data and certificate details.
        // BuildDocxSignatureContextAsync later reads the newest one per contract to print the
        // certificate serial and validity.
        _db.DocumentSignatures.Add(docSig);

        // Update contract HTML with employee signature
        contract.HtmlContent = signedHtml;
        // A draft becomes signed, and a contract already signed by the patient keeps that status,
        // so status alone does not show which parties have signed.
        if (contract.Status == "draft")
            contract.Status = "signed";

        // The audit entry records name, thumbprint, algorithm and test flag, and joins the same
        // save as the rows above.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "sign_employee_kep",
            Entity = "contract",
            EntityId = contractId,
            DiffJson = JsonSerializer.Serialize(new
            {
                employee = employeeName,
                thumbprint = signResult.CertificateThumbprint,
                algorithm = signResult.Algorithm,
                isTest = signResult.IsTestSignature
            }),
            ActorUserId = userId,
            CreatedAt = DateTime.UtcNow
        });

        // One save commits the signing row, signature, contract and audit entry; the DOCX export
        // runs only after it succeeds.
        await _db.SaveChangesAsync();

        // Export signed DOCX to disk
        await RegenerateSignedDocxAsync(contractId);

        return (true, null, signResult);
    }

    /// <summary>
    /// Marks contract as signed by employee using a signature made in the browser.
    /// Call this after the browser signing succeeded — only the result is saved here.
    /// </summary>
    public async Task<(bool Success, string? Error)> MarkEmployeeSignedAsync(int contractId, int userId)
    {
        var contract = await _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.Signer)
            .FirstOrDefaultAsync(c => c.Id == contractId);

        if (contract == null)
            return (false, "Договор не найден");

        // Uses the same status and duplicate checks as SignAsEmployeeAsync, so at most one of the
        // two employee paths can complete for a contract.
        if (contract.Status != "draft" && contract.Status != "signed")
            return (false, "Договор должен быть в статусе черновик или подписан пациентом");

        var existingEmployee = await _db.ContractSignings
            .FirstOrDefaultAsync(s => s.ContractId == contractId && s.Status == "employee_signed");
        if (existingEmployee != null)
            return (false, "Договор уже подписан сотрудником");

        var employee = await _db.Users.FindAsync(userId);
        var employeeName = employee?.FullName ?? "Сотрудник";

        var htmlContent = contract.HtmlContent ?? "";
        // Stores the hash of the current HTML; this method takes no signature data as input.
        var hash = ComputeSha256(htmlContent);

        // Check if DocumentSignature already exists (signature saved from browser)
        var docSig = await _db.DocumentSignatures
            .Where(s => s.EntityType == "contract" && s.EntityId == contractId)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        // Certificate details come from the newest DocumentSignature for the contract if one
        // exists; otherwise the block is rendered with no certificate text.
        var certificateInfo = docSig != null
            ? $"Отпечаток сертификата: {docSig.CertificateThumbprint}; Владелец сертификата: {docSig.CertificateSubject}"
            : null;

        var signedHtml = DocumentTemplateRenderer.ApplySignature(
            htmlContent, "employee", DateTime.UtcNow,
            employeeName, hash, certificateInfo);

        // Create ContractSigning record
        var employeeSigning = new ContractSigning
        {
            ContractId = contractId,
            Token = Guid.NewGuid().ToString("N"),
            OtpCode = "KEP",
            Status = "employee_signed",
            PatientPhone = "",
            SentAt = DateTime.UtcNow,
            SignedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddYears(10),
            DocumentHash = hash,
            SignedHtml = signedHtml,
            IpAddress = "client-side",
            UserAgent = "КЭП (CryptoPro Browser plug-in)"
        };
        // Holds fixed client-side markers instead of thumbprint and subject, since no certificate
        // data is passed in; no DocumentSignature is created on this path.
        _db.ContractSignings.Add(employeeSigning);

        // Update contract HTML
        contract.HtmlContent = signedHtml;
        if (contract.Status == "draft")
            contract.Status = "signed";

        // Uses the same audit action as server signing; the method value client_side_kep in the
        // JSON tells the two apart.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "sign_employee_kep",
            Entity = "contract",
            EntityId = contractId,
            DiffJson = JsonSerializer.Serialize(new
            {
                employee = employeeName,
                method = "client_side_kep"
            }),
            ActorUserId = userId,
            CreatedAt = DateTime.UtcNow
        });

        await _db.SaveChangesAsync();

        // Export signed DOCX to disk
        await RegenerateSignedDocxAsync(contractId);

        return (true, null);
    }

    /// <summary>
    /// Gets the employee signing status for a contract.
    /// </summary>
    public async Task<SigningStatusDto?> GetEmployeeSigningStatusAsync(int contractId)
    {
        // Takes the newest employee_signed row by SignedAt. The phone slot of the DTO is sent
        // empty because these rows store none.
        var s = await _db.ContractSignings
            .Include(s => s.Contract)
            .Where(s => s.ContractId == contractId && s.Status == "employee_signed")
            .OrderByDescending(s => s.SignedAt)
            .FirstOrDefaultAsync();

        if (s == null || s.Contract == null) return null;

        return new SigningStatusDto(
            s.Id, s.ContractId, s.Contract.ContractNumber,
            s.Status, "", s.SentAt, s.ViewedAt,
            s.SignedAt, s.ExpiresAt, s.FailedAttempts, s.Token
        );
    }

    // ────────────────────────── DOCX regeneration on sign ──────────────────────────

    /// <summary>
    /// Пересохраняет DOCX договора (с отметками о подписании) и удаляет устаревший PDF.
    /// </summary>
    private async Task RegenerateSignedDocxAsync(int contractId)
    {
        // The export is best-effort: missing related data, template path or template file ends it
        // silently, and any exception is only logged.
        try
        {
            var contract = await _db.Contracts
                .Include(c => c.Client)
                .Include(c => c.Department)
                .Include(c => c.Signer)
                .Include(c => c.Template)
                .FirstOrDefaultAsync(c => c.Id == contractId);
            if (contract?.Client == null || contract.Department == null || contract.Signer == null || contract.Template == null)
                return;
            if (string.IsNullOrWhiteSpace(contract.Template.DocxFilePath))
                return;

            // DocxFilePath on the template is relative to TemplatesDir.
            var templateDocxPath = Path.Combine(TemplatesDir, contract.Template.DocxFilePath);
            if (!File.Exists(templateDocxPath))
                return;

            // Signature marks are read from rows already saved, so this must run after the signing
            // method's SaveChangesAsync.
            var signature = await BuildDocxSignatureContextAsync(contractId, contract.Client, contract.Signer);
            // The document is rendered from the DOCX template with current data and the current
            // time, not from the signed HTML.
            var docxBytes = DocxTemplateRenderer.Render(
                templateDocxPath, contract.Client, contract.Department, contract.Signer,
                contract.ContractNumber, DateTime.UtcNow, contract.CreatedAt, signature);

            if (!Directory.Exists(ContractsDir))
                Directory.CreateDirectory(ContractsDir);

            // Keep the existing file name if one was generated before, so printed copies don't break.
            var fileName = contract.DocxFilePath;
            // A name is generated only when none is stored, and it is saved at once. Invalid
            // file-name characters become underscores and a UTC timestamp follows; for example,
            // number 12/5 gives contract_12_5_ followed by the timestamp in yyyyMMddHHmmss form
            // and .docx.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                var safeNumber = string.Join("_", contract.ContractNumber.Split(Path.GetInvalidFileNameChars()));
                fileName = $"contract_{safeNumber}_{DateTime.UtcNow:yyyyMMddHHmmss}.docx";
                contract.DocxFilePath = fileName;
                await _db.SaveChangesAsync();
            }

            var fullPath = Path.Combine(ContractsDir, fileName);
            // Overwrites any earlier DOCX of the same name.
            await File.WriteAllBytesAsync(fullPath, docxBytes);

            // Remove stale PDF so the next download exports a fresh one.
            var pdfPath = Path.ChangeExtension(fullPath, ".pdf");
            // The PDF shares the DOCX name with a .pdf extension; a failed delete is ignored.
            if (File.Exists(pdfPath))
            {
                try { File.Delete(pdfPath); } catch { /* non-critical */ }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DOCX] Не удалось перегенерировать DOCX для договора {contractId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Собирает реквизиты подписей для отображения на титульном листе DOCX:
    /// пациент/представитель — из последней подписи пациента (OTP), сотрудник — сертификат.
    /// Если подписей нет — соответствующий контекст остаётся пустым.
    /// </summary>
    private async Task<DocxSignatureContext> BuildDocxSignatureContextAsync(int contractId, Client client, Signer signer)
    {
        // Starts empty; each mark is filled only when its matching signing row exists.
        var ctx = new DocxSignatureContext();

        // Последняя подпись пациента (через SMS/OTP)
        var patientSigning = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && s.Status == "signed")
            .OrderByDescending(s => s.SignedAt)
            .FirstOrDefaultAsync();
        // A non-blank part of any legal representative name makes the patient signature count as
        // the representative's. The mark then goes to Representative with the representative's
        // name; otherwise it goes to Patient.
        if (patientSigning != null)
        {
            var isLegalRep = !string.IsNullOrWhiteSpace(client.LegalRepLastName)
                          || !string.IsNullOrWhiteSpace(client.LegalRepFirstName)
                          || !string.IsNullOrWhiteSpace(client.LegalRepMiddleName);
            var patientName = $"{client.LastName} {client.FirstName} {client.MiddleName}".Trim();
            var repName = $"{client.LegalRepLastName} {client.LegalRepFirstName} {client.LegalRepMiddleName}".Trim();

            // KeyInfo shows the masked phone the code was sent to, since a patient signature has
            // no certificate.
            var mark = new DocxSignatureMark
            {
                OwnerName = isLegalRep ? repName : patientName,
                SignedAt = patientSigning.SignedAt,
                KeyInfo = MaskPhone(patientSigning.PatientPhone)
            };
            if (isLegalRep)
                ctx.Representative = mark;
            else
                ctx.Patient = mark;
        }

        // Последняя подпись сотрудника (КЭП)
        var empSigning = await _db.ContractSignings
            .Where(s => s.ContractId == contractId && s.Status == "employee_signed")
            .OrderByDescending(s => s.SignedAt)
            .FirstOrDefaultAsync();
        // The employee mark needs an employee_signed row. Certificate details come from the newest
        // DocumentSignature, which may be absent after browser signing.
        if (empSigning != null)
        {
            var sig = await _db.DocumentSignatures
                .Where(s => s.EntityType == "contract" && s.EntityId == contractId)
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefaultAsync();

            // Without a stored signature, cert is null and every certificate field of the mark
            // stays null.
            var cert = sig != null ? _cryptoPro.ExtractSignerCertificate(sig.SignatureBase64) : null;
            // Name preference: the stored SignerName first, then the certificate's common name,
            // then the contract signer's full name.
            var name = !string.IsNullOrWhiteSpace(sig?.SignerName)
                ? sig.SignerName!
                : (!string.IsNullOrWhiteSpace(cert?.CommonName) ? cert.CommonName! : signer.FullName);

            // Position always comes from the contract's signer, even when the name came from the
            // signature record.
            ctx.Employee = new DocxSignatureMark
            {
                OwnerName = name,
                Position = signer.Position,
                CertSerialNumber = cert?.SerialNumber,
                CertValidFrom = cert?.NotBefore,
                CertValidTo = cert?.NotAfter,
                SignedAt = empSigning.SignedAt
            };
        }

        return ctx;
    }

    private static string MaskPhone(string? phone)
    {
        // Keeps only digits and shows the last four, so '+7 900 123-45-67' ends the label in
        // ***4567. Fewer than four digits, including null or empty input, give the generic code
        // label.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length < 4) return "СМС-код";
        return $"СМС на номер ***{digits.Substring(digits.Length - 4)}";
    }
}
