/*
 * Exposes an authorized read-only HTTP API over the signature journal table in AppDbContext, with
 * three GET actions: a filtered, paged list of entries; counts grouped by signature type, event
 * and outcome; and a semicolon-separated CSV download. Each action first checks the AuditView
 * permission through PermissionService, then narrows the same SignatureJournal query with optional
 * filters before running it. The list and CSV actions share the filter and date-range logic, and
 * the CSV action passes text fields through Esc so that the values cannot break the file layout.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// Class-level [Authorize] only demands an authenticated caller, so each action also checks
/// AuditView itself.
/// </summary>
[ApiController]
[Route("api/signature-journal")]
[Authorize]
public class SignatureJournalController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly PermissionService _perm;

    /// <summary>
    /// Both dependencies come from dependency injection for each controller instance; neither is
    /// ever reassigned.
    /// </summary>
    public SignatureJournalController(AppDbContext context, PermissionService perm)
    {
        _context = context;
        _perm = perm;
    }

    // ── GET api/signature-journal ──────────────────────────────────────────────
    [HttpGet]
    public async Task<ActionResult<IEnumerable<SignatureJournalEntryDto>>> GetEntries(
        [FromQuery] string?   signatureType,
        [FromQuery] string?   eventType,
        [FromQuery] string?   entityType,
        [FromQuery] int?      entityId,
        [FromQuery] int?      actorUserId,
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo,
        [FromQuery] bool?     successOnly,
        [FromQuery] int       page  = 1,
        [FromQuery] int       limit = 50)
    {
        // When the permission check returns false, the action returns a Forbid result before any
        // database query runs.
        if (!await _perm.Can(p => p.AuditView))
            return Forbid();

        var query = _context.SignatureJournal
            .Include(j => j.Actor)
            .AsQueryable();

        // Each filter is applied only when its parameter is present, so omitting every parameter
        // returns the whole journal; an empty string counts as absent for the text filters.
        if (!string.IsNullOrEmpty(signatureType))
            query = query.Where(j => j.SignatureType == signatureType);

        if (!string.IsNullOrEmpty(eventType))
            query = query.Where(j => j.Event == eventType);

        if (!string.IsNullOrEmpty(entityType))
            query = query.Where(j => j.EntityType == entityType);

        if (entityId.HasValue)
            query = query.Where(j => j.EntityId == entityId.Value);

        if (actorUserId.HasValue)
            query = query.Where(j => j.ActorUserId == actorUserId.Value);

        if (dateFrom.HasValue)
            query = query.Where(j => j.EventAt >= dateFrom.Value);

        if (dateTo.HasValue)
        {
            // The end date is truncated to midnight and moved forward one day, and the bound is
            // exclusive. A dateTo of 15:30 on some day therefore includes every event up to the
            // end of that day, not just those before 15:30.
            var dateToEnd = dateTo.Value.Date.AddDays(1);
            query = query.Where(j => j.EventAt < dateToEnd);
        }

        if (successOnly.HasValue)
            query = query.Where(j => j.Success == successOnly.Value);

        // The count runs on the filtered query before paging. X-Total-Count therefore reports
        // every matching row, so a client can work out how many pages there are.
        var total = await query.CountAsync();
        Response.Headers["X-Total-Count"] = total.ToString();

        // Out-of-range paging values are clamped rather than rejected, with limit kept between 1
        // and 200. For example, page=0 and limit=500 become page 1 with 200 rows.
        if (page  < 1)   page  = 1;
        if (limit < 1)   limit = 1;
        if (limit > 200) limit = 200;

        // Newest events come first. With page=3 and limit=50 the query skips 100 rows and takes
        // 50. The projection into the DTO runs inside the query, and a missing Actor yields null
        // username and full name.
        var entries = await query
            .OrderByDescending(j => j.EventAt)
            .Skip((page - 1) * limit)
            .Take(limit)
            .Select(j => new SignatureJournalEntryDto(
                j.Id, j.SignatureType, j.Event,
                j.EntityType, j.EntityId, j.DocumentNumber,
                j.DocumentFileName, j.DocumentHash,
                j.SignerRole, j.SignerName, j.SignerPosition,
                j.ActorUserId, j.Actor != null ? j.Actor.Username : null, j.Actor != null ? j.Actor.FullName : null,
                j.PatientPhoneMasked, j.SigningId,
                j.FailedAttempts, j.IsLocked,
                j.SmsProvider,
                j.CertificateSubject, j.CertificateThumbprint,
                j.CertificateIssuer, j.CertificateSerialNumber,
                j.CertificateValidFrom, j.CertificateValidTo,
                j.Algorithm, j.CryptoVerified,
                j.DocumentSignatureId,
                j.IpAddress, j.UserAgent,
                j.Success, j.ErrorMessage,
                j.EventAt, j.CreatedAt))
            .ToListAsync();

        return Ok(entries);
    }

    // ── GET api/signature-journal/stats ───────────────────────────────────────
    [HttpGet("stats")]
    public async Task<ActionResult> GetStats(
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo)
    {
        if (!await _perm.Can(p => p.AuditView))
            return Forbid();

        // Actor is not included here because the grouped result uses only journal columns.
        var query = _context.SignatureJournal.AsQueryable();

        if (dateFrom.HasValue)
            query = query.Where(j => j.EventAt >= dateFrom.Value);
        if (dateTo.HasValue)
        {
            var dateToEnd = dateTo.Value.Date.AddDays(1);
            query = query.Where(j => j.EventAt < dateToEnd);
        }

        // Статистика по типам подписей и событиям
        var stats = await query
            .GroupBy(j => new { j.SignatureType, j.Event, j.Success })
            .Select(g => new {
                g.Key.SignatureType,
                g.Key.Event,
                g.Key.Success,
                Count = g.Count()
            })
            .ToListAsync();

        return Ok(stats);
    }

    // ── GET api/signature-journal/export ──────────────────────────────────────
    [HttpGet("export")]
    public async Task<IActionResult> ExportCsv(
        [FromQuery] string?   signatureType,
        [FromQuery] string?   eventType,
        [FromQuery] string?   entityType,
        [FromQuery] int?      entityId,
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo)
    {
        if (!await _perm.Can(p => p.AuditView))
            return Forbid();

        // Unlike GetEntries, this action has no actor or success filter and no paging, so every
        // matching row is loaded into memory at once.
        var query = _context.SignatureJournal.Include(j => j.Actor).AsQueryable();

        if (!string.IsNullOrEmpty(signatureType))
            query = query.Where(j => j.SignatureType == signatureType);
        if (!string.IsNullOrEmpty(eventType))
            query = query.Where(j => j.Event == eventType);
        if (!string.IsNullOrEmpty(entityType))
            query = query.Where(j => j.EntityType == entityType);
        if (entityId.HasValue)
            query = query.Where(j => j.EntityId == entityId.Value);
        if (dateFrom.HasValue)
            query = query.Where(j => j.EventAt >= dateFrom.Value);
        if (dateTo.HasValue)
        {
            var dateToEnd = dateTo.Value.Date.AddDays(1);
            query = query.Where(j => j.EventAt < dateToEnd);
        }

        var entries = await query.OrderByDescending(j => j.EventAt).ToListAsync();

        // Формируем CSV с BOM для корректного открытия в Excel
        var sb = new System.Text.StringBuilder();
        // The 31 header names must stay in the same order as the 31 values joined per row below;
        // adding a column means changing both.
        sb.AppendLine("ID;Тип подписи;Событие;Тип документа;ID документа;Номер документа;" +
                      "Хэш документа;Роль подписанта;ФИО подписанта;Должность;" +
                      "Пользователь-инициатор;ФИО инициатора;Телефон пациента (маскированный);" +
                      "ID подписания;Неудачных попыток;Заблокирован;SMS-провайдер;" +
                      "Subject сертификата;Отпечаток сертификата;Издатель сертификата;" +
                      "Серийный номер;Действителен с;Действителен по;Алгоритм;Крипто-проверка;" +
                      "IP-адрес;User-Agent;Результат;Ошибка;Время события;Время записи");

        foreach (var e in entries)
        {
            // string.Join writes null values as empty fields and booleans as True or False. In the
            // date format, Z is not a format specifier and is written as a literal character.
            sb.AppendLine(string.Join(';',
                e.Id, e.SignatureType,
                Esc(e.Event), Esc(e.EntityType), e.EntityId,
                Esc(e.DocumentNumber), Esc(e.DocumentHash),
                Esc(e.SignerRole), Esc(e.SignerName), Esc(e.SignerPosition),
                e.ActorUserId, Esc(e.Actor?.FullName), Esc(e.PatientPhoneMasked),
                e.SigningId, e.FailedAttempts, e.IsLocked, Esc(e.SmsProvider),
                Esc(e.CertificateSubject), Esc(e.CertificateThumbprint),
                Esc(e.CertificateIssuer), Esc(e.CertificateSerialNumber),
                e.CertificateValidFrom?.ToString("yyyy-MM-dd HH:mm:ssZ"),
                e.CertificateValidTo?.ToString("yyyy-MM-dd HH:mm:ssZ"),
                Esc(e.Algorithm), e.CryptoVerified,
                Esc(e.IpAddress), Esc(e.UserAgent),
                e.Success ? "Успех" : "Ошибка",
                Esc(e.ErrorMessage),
                e.EventAt.ToString("yyyy-MM-dd HH:mm:ssZ"),
                e.CreatedAt.ToString("yyyy-MM-dd HH:mm:ssZ")));
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes("\uFEFF" + sb.ToString());
        // The file name carries the server's UTC date at the time of export.
        return File(bytes, "text/csv; charset=utf-8", $"signature_journal_{DateTime.UtcNow:yyyy-MM-dd}.csv");
    }

    /// <summary>
    /// Semicolons become commas so that a value cannot create an extra column, and CR and LF become
    /// spaces so that each entry stays on one line. A null value becomes an empty field.
    /// </summary>
    internal static string Esc(string? v) =>
        v?.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ') ?? "";
}
