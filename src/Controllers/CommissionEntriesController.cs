/*
 * Exposes the commission-booking API: department listings, create and edit, confirm and refuse,
 * reschedule, promotion between the two stages, and moving entries to the waiting list or
 * blacklist. Each write action loads or builds a CommissionEntry, rejects target slots that appear
 * in CommissionBlockedSlots, changes the entity, queues a CommissionEntryHistory row through
 * AddHistory, and saves. History rows need the entry's Id, so new entries are saved once before
 * their history is added and saved a second time. Stage is stored as "medical" (shown as ВК) or
 * "selection" (shown as ОК), and promotion links entries through PromotedFromId and PromotedToId.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/commission-entries")]
public class CommissionEntriesController : ControllerBase
{
    private readonly AppDbContext _context;

    public CommissionEntriesController(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Arguments are positional, so their order has to follow the DTO's constructor exactly;
    /// swapping two fields of the same type would still compile.
    /// </summary>
    private static CommissionEntryDto ToDto(CommissionEntry e) =>
        new(e.Id, e.DepartmentId, e.SlotId, e.Stage, e.ClientId, e.Date, e.Time, e.FullName,
            e.BirthDate, e.DisabilityGroup, e.Phone, e.RegistrationAddress, e.PrimaryOrRepeat,
            e.Diagnosis, e.EmployeeFullName, e.CrmBitrixStatus, e.GbuApprovalStatus, e.IpraStatus,
            e.CommissionStatus, e.Comment, e.Confirmed, e.Status, e.StatusComment, e.StatusChangedAt,
            e.PromotedFromId, e.PromotedToId, e.CreatedAt, e.UpdatedAt);

    /// <summary>
    /// Positional like ToDto: the order must match the history DTO's constructor.
    /// </summary>
    private static CommissionEntryHistoryDto ToHistoryDto(CommissionEntryHistory h) =>
        new(h.Id, h.EntryId, h.Action, h.OldStage, h.NewStage, h.OldDate, h.NewDate,
            h.OldTime, h.NewTime, h.OldSlotId, h.NewSlotId, h.Description, h.Comment,
            h.ActorName, h.CreatedAt);

    /// <summary>
    /// Copies only the editable booking fields. Id, DepartmentId, Stage, status fields, promotion
    /// links and timestamps are left alone, so Update cannot change stage or department; stage
    /// moves go through Reschedule, Promote and Demote.
    /// </summary>
    private static void Apply(CommissionEntry e, CreateCommissionEntryDto dto)
    {
        e.SlotId = dto.SlotId;
        e.ClientId = dto.ClientId;
        e.Date = dto.Date;
        e.Time = dto.Time;
        // A null name becomes an empty string, and surrounding whitespace is trimmed; the other
        // fields are stored as sent.
        e.FullName = (dto.FullName ?? "").Trim();
        e.BirthDate = dto.BirthDate;
        e.DisabilityGroup = dto.DisabilityGroup;
        e.Phone = dto.Phone;
        e.RegistrationAddress = dto.RegistrationAddress;
        e.PrimaryOrRepeat = dto.PrimaryOrRepeat;
        e.Diagnosis = dto.Diagnosis;
        e.EmployeeFullName = dto.EmployeeFullName;
        e.CrmBitrixStatus = dto.CrmBitrixStatus;
        e.GbuApprovalStatus = dto.GbuApprovalStatus;
        e.IpraStatus = dto.IpraStatus;
        e.CommissionStatus = dto.CommissionStatus;
        e.Comment = dto.Comment;
    }

    /// <summary>"yyyy-MM-dd" → "dd.MM.yyyy"</summary>
    private static string FormatRuDate(string iso)
    {
        // Only a 10-character value is treated as yyyy-MM-dd; any other length is returned
        // unchanged rather than sliced, which avoids out-of-range Substring calls.
        if (iso.Length != 10) return iso;
        // Takes characters 8–9 as day, 5–6 as month and 0–3 as year, joined with dots.
        return $"{iso.Substring(8, 2)}.{iso.Substring(5, 2)}.{iso.Substring(0, 4)}";
    }

    /// <summary>
    /// Any reason that is not one of the three known codes, including null, is shown with the
    /// generic closed label.
    /// </summary>
    private static string ReasonRu(string? reason) => reason switch
    {
        "lunch" => "обед",
        "sick_leave" => "больничный",
        "vacation" => "отпуск",
        _ => "закрыто"
    };

    /// <summary>ФИО текущего пользователя из JWT.</summary>
    private string ActorName =>
        User.FindFirst(ClaimTypes.Name)?.Value ?? User.Identity?.Name ?? "";

    /// <summary>
    /// Anything other than "medical", including null, is labelled as the ОК stage.
    /// </summary>
    private static string StageRu(string? stage) => stage == "medical" ? "ВК" : "ОК";

    /// <summary>
    /// A blank date becomes the no-date label and a blank time is omitted, so the result is "date",
    /// "date time" or the placeholder.
    /// </summary>
    private static string When(string? date, string? time)
    {
        var d = string.IsNullOrWhiteSpace(date) ? "без даты" : FormatRuDate(date);
        return string.IsNullOrWhiteSpace(time) ? d : $"{d} {time}";
    }

    /// <summary>Описание переноса: "ОК · 14.05.2026 09:00 → ВК · 16.05.2026 11:00".</summary>
    private static string MoveDescription(string? oldStage, string? newStage,
        string? oldDate, string? newDate, string? oldTime, string? newTime)
    {
        return $"{StageRu(oldStage)} · {When(oldDate, oldTime)} → {StageRu(newStage)} · {When(newDate, newTime)}";
    }

    /// <summary>Добавляет запись в историю (не сохраняет — сохраняет вызывающий).</summary>
    private void AddHistory(CommissionEntry e, string action, string? oldStage, string? newStage,
        string? oldDate, string? newDate, string? oldTime, string? newTime,
        int? oldSlotId, int? newSlotId, string? description, string? comment)
    {
        // Only queues the row in the context; nothing is written until the caller's next
        // SaveChangesAsync. EntryId is read now, so the entry must already have its database Id.
        _context.CommissionEntryHistory.Add(new CommissionEntryHistory
        {
            EntryId = e.Id,
            Action = action,
            OldStage = oldStage,
            NewStage = newStage,
            OldDate = oldDate,
            NewDate = newDate,
            OldTime = oldTime,
            NewTime = newTime,
            OldSlotId = oldSlotId,
            NewSlotId = newSlotId,
            Description = description,
            Comment = comment,
            ActorName = ActorName,
            CreatedAt = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Возвращает текст ошибки, если слот закрыт (обед/больничный/отпуск).
    /// Если слот не закрыт или указаны без времени/слота — null.
    /// </summary>
    private async Task<string?> CheckBlockedSlotAsync(int? slotId, string date, string time)
    {
        // Without a slot, date and time the block cannot be matched, so the check passes.
        if (!slotId.HasValue || string.IsNullOrWhiteSpace(date) || string.IsNullOrWhiteSpace(time))
            return null;

        // Blocks match by exact string equality on slot, date and time, so the stored formats must
        // agree with what the client sends.
        var blocked = await _context.CommissionBlockedSlots
            .FirstOrDefaultAsync(b => b.SlotId == slotId && b.Date == date && b.Time == time);

        if (blocked == null) return null;

        return $"Слот {time} на {FormatRuDate(date)} закрыт ({ReasonRu(blocked.Reason)}). Запись невозможна — выберите другое время или откройте слот.";
    }

    /// <summary>Записи на ОК или ВК для отделения</summary>
    [HttpGet("department/{departmentId}")]
    public async Task<IActionResult> GetByDepartment(int departmentId, [FromQuery] string? stage)
    {
        // The stage filter is optional; when it is blank, entries of both stages are returned
        // together.
        var query = _context.CommissionEntries.Where(e => e.DepartmentId == departmentId);
        if (!string.IsNullOrWhiteSpace(stage))
            query = query.Where(e => e.Stage == stage);

        // Date and time are compared as strings, which sorts chronologically for zero-padded
        // yyyy-MM-dd and HH:mm values; Id breaks ties so the order is stable.
        var entries = await query.OrderBy(e => e.Date).ThenBy(e => e.Time).ThenBy(e => e.Id).ToListAsync();
        return Ok(entries.Select(ToDto));
    }

    [HttpPost]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Create([FromBody] CreateCommissionEntryDto dto)
    {
        // Stage is normalised: any value other than "medical", null included, is stored as
        // "selection".
        var entry = new CommissionEntry
        {
            DepartmentId = dto.DepartmentId,
            Stage = dto.Stage == "medical" ? "medical" : "selection",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        Apply(entry, dto);

        // The block check runs before the entity is added, so a rejected request leaves nothing
        // tracked for saving.
        var blockMsg = await CheckBlockedSlotAsync(entry.SlotId, entry.Date, entry.Time);
        if (blockMsg != null) return BadRequest(new { message = blockMsg });

        _context.CommissionEntries.Add(entry);
        await _context.SaveChangesAsync(); // нужен Id → запись в историю после
        // The first save has assigned entry.Id, which AddHistory copies into EntryId.
        AddHistory(entry, "created", null, entry.Stage, null, entry.Date,
            null, entry.Time, null, entry.SlotId, $"Записан на {StageRu(entry.Stage)} · {When(entry.Date, entry.Time)}", null);
        await _context.SaveChangesAsync();
        return Ok(ToDto(entry));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateCommissionEntryDto dto)
    {
        // FindAsync looks up by primary key and returns null for an unknown id.
        var entry = await _context.CommissionEntries.FindAsync(id);
        if (entry == null) return NotFound();

        var oldSlotId = entry.SlotId;
        var oldDate = entry.Date;
        var oldTime = entry.Time;

        // Old slot, date and time are captured first because Apply overwrites them and the history
        // row needs both values.
        Apply(entry, dto);

        var blockMsg = await CheckBlockedSlotAsync(entry.SlotId, entry.Date, entry.Time);
        // This returns before SaveChangesAsync, so the values Apply set on the tracked entity are
        // not saved by this call.
        if (blockMsg != null) return BadRequest(new { message = blockMsg });

        entry.UpdatedAt = DateTime.UtcNow;

        // Перенос времени/дней — отдельное событие в истории
        if (oldSlotId != entry.SlotId || oldDate != entry.Date || oldTime != entry.Time)
        {
            // Both stage arguments are the current stage because Apply never changes it; edits to
            // other fields add no history row.
            AddHistory(entry, "rescheduled", entry.Stage, entry.Stage,
                oldDate, entry.Date, oldTime, entry.Time, oldSlotId, entry.SlotId,
                MoveDescription(entry.Stage, entry.Stage, oldDate, entry.Date, oldTime, entry.Time), null);
        }

        await _context.SaveChangesAsync();
        return Ok(ToDto(entry));
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Delete(int id)
    {
        var entry = await _context.CommissionEntries.FindAsync(id);
        if (entry == null) return NotFound();

        _context.CommissionEntries.Remove(entry);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>Подтвердить запись (клиент подтвердил участие)</summary>
    [HttpPost("{id}/confirm")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Confirm(int id)
    {
        var entry = await _context.CommissionEntries.FindAsync(id);
        if (entry == null) return NotFound();

        // Remembered so that confirming an already confirmed entry refreshes the timestamps but
        // adds no duplicate history row.
        var wasConfirmed = entry.Status == "confirmed";

        // Status and the Confirmed flag are both kept in step.
        entry.Confirmed = true; // обратная совместимость
        entry.Status = "confirmed";
        entry.StatusComment = null;
        entry.StatusChangedAt = DateTime.UtcNow;
        entry.UpdatedAt = DateTime.UtcNow;

        if (!wasConfirmed)
            AddHistory(entry, "confirmed", entry.Stage, entry.Stage, entry.Date, entry.Date,
                entry.Time, entry.Time, entry.SlotId, entry.SlotId, "Запись подтверждена", null);

        await _context.SaveChangesAsync();
        return Ok(ToDto(entry));
    }

    /// <summary>Отказ от записи с комментарием (доаттестация и т.д.)</summary>
    [HttpPost("{id}/refuse")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Refuse(int id, [FromBody] RefuseCommissionEntryDto? dto = null)
    {
        var entry = await _context.CommissionEntries.FindAsync(id);
        if (entry == null) return NotFound();

        entry.Status = "refused";
        entry.Confirmed = false;
        // The body is optional; a missing body or a blank comment stores null, otherwise the
        // trimmed text.
        entry.StatusComment = string.IsNullOrWhiteSpace(dto?.Comment) ? null : dto!.Comment!.Trim();
        entry.StatusChangedAt = DateTime.UtcNow;
        entry.UpdatedAt = DateTime.UtcNow;

        // Unlike Confirm, a history row is added on every call, even when the entry was already
        // refused.
        AddHistory(entry, "refused", entry.Stage, entry.Stage, entry.Date, entry.Date,
            entry.Time, entry.Time, entry.SlotId, entry.SlotId, "Отказ от записи", entry.StatusComment);
        await _context.SaveChangesAsync();
        return Ok(ToDto(entry));
    }

    /// <summary>Перенести запись на другой день/время/этап (в том числе ОК↔ВК)</summary>
    [HttpPost("{id}/reschedule")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Reschedule(int id, [FromBody] RescheduleCommissionEntryDto dto)
    {
        var entry = await _context.CommissionEntries.FindAsync(id);
        if (entry == null) return NotFound();

        // Each blank or null field keeps its current value, so a partial body moves only what it
        // names; a null SlotId cannot clear the slot here.
        var newSlotId = dto.SlotId ?? entry.SlotId;
        var newDate = string.IsNullOrWhiteSpace(dto.Date) ? entry.Date : dto.Date;
        var newTime = string.IsNullOrWhiteSpace(dto.Time) ? entry.Time : dto.Time;
        // A given stage is normalised like Create; a blank one keeps the entry's stage.
        var newStage = string.IsNullOrWhiteSpace(dto.Stage) ? entry.Stage : (dto.Stage == "medical" ? "medical" : "selection");

        // Only the target slot is checked, before the entity is changed, so a rejected move leaves
        // it untouched.
        var blockMsg = await CheckBlockedSlotAsync(newSlotId, newDate, newTime);
        if (blockMsg != null) return BadRequest(new { message = blockMsg });

        var oldStage = entry.Stage;
        var oldDate = entry.Date;
        var oldTime = entry.Time;
        var oldSlotId = entry.SlotId;

        entry.SlotId = newSlotId;
        entry.Date = newDate;
        entry.Time = newTime;
        entry.Stage = newStage;

        // Перенос также «возобновляет» отказавшую запись
        if (entry.Status == "refused")
        {
            entry.Status = "pending";
            entry.Confirmed = false;
            entry.StatusComment = null;
            entry.StatusChangedAt = DateTime.UtcNow;
        }

        entry.UpdatedAt = DateTime.UtcNow;

        // A history row is written even when the body changed nothing, with identical old and new
        // values.
        AddHistory(entry, "rescheduled", oldStage, newStage, oldDate, newDate,
            oldTime, newTime, oldSlotId, newSlotId,
            MoveDescription(oldStage, newStage, oldDate, newDate, oldTime, newTime), null);
        await _context.SaveChangesAsync();
        return Ok(ToDto(entry));
    }

    /// <summary>История записи (ОК↔ВК, перенос, подтверждение, отказ)</summary>
    [HttpGet("{id}/history")]
    public async Task<IActionResult> GetHistory(int id)
    {
        // There is no check that the entry exists, so an unknown id returns an empty list. Newest
        // rows come first, with Id ordering rows that share a timestamp.
        var history = await _context.CommissionEntryHistory
            .Where(h => h.EntryId == id)
            .OrderByDescending(h => h.CreatedAt)
            .ThenByDescending(h => h.Id)
            .ToListAsync();
        return Ok(history.Select(ToHistoryDto));
    }

    /// <summary>Перенести запись из ОК в ВК. Создаётся вторая запись ВК; у ОК остаётся метка.</summary>
    [HttpPost("{id}/promote")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Promote(int id, [FromBody] PromoteCommissionEntryDto? dto = null)
    {
        var src = await _context.CommissionEntries.FindAsync(id);
        if (src == null) return NotFound();

        // Only an ОК entry that has not been promoted yet can be copied, so each ОК entry has at
        // most one ВК copy from this action.
        if (src.Stage != "selection")
            return BadRequest(new { message = "В ВК можно перенести только запись ОК" });

        if (src.PromotedToId != null)
            return BadRequest(new { message = "Запись уже перенесена в ВК" });

        // The copy takes the client data but not the source's slot, date, time, commission status
        // or status fields; its schedule comes only from the request body.
        var copy = new CommissionEntry
        {
            DepartmentId = src.DepartmentId,
            Stage = "medical",
            ClientId = src.ClientId,
            FullName = src.FullName,
            BirthDate = src.BirthDate,
            DisabilityGroup = src.DisabilityGroup,
            Phone = src.Phone,
            RegistrationAddress = src.RegistrationAddress,
            PrimaryOrRepeat = src.PrimaryOrRepeat,
            Diagnosis = src.Diagnosis,
            EmployeeFullName = src.EmployeeFullName,
            CrmBitrixStatus = src.CrmBitrixStatus,
            GbuApprovalStatus = src.GbuApprovalStatus,
            IpraStatus = src.IpraStatus,
            Comment = src.Comment,
            PromotedFromId = src.Id,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Новый слот/день/время переносимой (ВК)
        if (dto != null)
        {
            copy.SlotId = dto.SlotId;
            copy.Date = dto.Date;
            copy.Time = dto.Time;
        }

        var blockMsg = await CheckBlockedSlotAsync(copy.SlotId, copy.Date, copy.Time);
        if (blockMsg != null) return BadRequest(new { message = blockMsg });

        _context.CommissionEntries.Add(copy);
        // Saving assigns copy.Id, which is needed both for the back-link on the source and for the
        // copy's history row.
        await _context.SaveChangesAsync(); // нужен Id копии
        src.PromotedToId = copy.Id;
        src.UpdatedAt = DateTime.UtcNow;
        // Both entries get a history row: a promoted event on the source and a created event on
        // the copy.
        AddHistory(src, "promoted", "selection", "medical", src.Date, copy.Date,
            src.Time, copy.Time, src.SlotId, copy.SlotId, $"Перенос из ОК в ВК · {When(copy.Date, copy.Time)}", null);
        AddHistory(copy, "created", null, "medical", null, copy.Date,
            null, copy.Time, null, copy.SlotId, $"Создана в ВК (из ОК #{src.Id}) · {When(copy.Date, copy.Time)}", null);
        await _context.SaveChangesAsync();
        // The response carries both entries, the original under "ok" and the new copy under "vk".
        return Ok(new { ok = ToDto(src), vk = ToDto(copy) });
    }

    /// <summary>Обратный перенос: вернуть запись из ВК в ОК (удаляет копию ВК)</summary>
    [HttpPost("{id}/demote")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Demote(int id)
    {
        var vk = await _context.CommissionEntries.FindAsync(id);
        if (vk == null) return NotFound();

        if (vk.Stage != "medical")
            return BadRequest(new { message = "Вернуть в ОК можно только запись ВК" });

        // A ВК entry made by Promote is deleted and its source unlinked, while one created
        // directly as ВК is converted in place.
        if (vk.PromotedFromId != null)
        {
            // Копия из ОК — удаляем её, у оригинала снимаем метку
            var ok = await _context.CommissionEntries.FindAsync(vk.PromotedFromId);
            var removedId = vk.Id;
            // The copy is removed even when the source entry cannot be found.
            _context.CommissionEntries.Remove(vk);
            // When the source exists its link is cleared so it can be promoted again, and the
            // history row is attached to the source, not to the removed copy.
            if (ok != null)
            {
                ok.PromotedToId = null;
                ok.UpdatedAt = DateTime.UtcNow;
                AddHistory(ok, "demoted", "medical", "selection", ok.Date, ok.Date,
                    ok.Time, ok.Time, ok.SlotId, ok.SlotId, $"Возврат из ВК в ОК · {When(ok.Date, ok.Time)}", null);
            }
            await _context.SaveChangesAsync();
            if (ok == null) return NotFound();
            return Ok(new { removedId = (int?)removedId, ok = ToDto(ok) });
        }

        // Запись ВК, созданная напрямую — просто переключаем этап на ОК
        var oldSlotId = vk.SlotId;
        // Date and time stay, but the slot and commission status are cleared because they belong
        // to the ВК stage.
        vk.Stage = "selection";
        vk.SlotId = null;
        vk.CommissionStatus = null;
        vk.UpdatedAt = DateTime.UtcNow;
        AddHistory(vk, "demoted", "medical", "selection", vk.Date, vk.Date,
            vk.Time, vk.Time, oldSlotId, null, "Возврат из ВК в ОК (слот очищен)", null);
        await _context.SaveChangesAsync();
        // removedId is null in this path, so the client can tell the two demote outcomes apart.
        return Ok(new { removedId = (int?)null, ok = ToDto(vk) });
    }

    /// <summary>Перенести запись в лист ожидания</summary>
    [HttpPost("{id}/to-waiting")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> ToWaiting(int id)
    {
        var entry = await _context.CommissionEntries.FindAsync(id);
        if (entry == null) return NotFound();

        // Only part of the entry's fields are carried into the waiting list; stage, slot, schedule
        // and status are dropped.
        var wl = new WaitingListEntry
        {
            DepartmentId = entry.DepartmentId,
            ClientId = entry.ClientId,
            FullName = entry.FullName,
            BirthDate = entry.BirthDate,
            Phone = entry.Phone,
            DisabilityGroup = entry.DisabilityGroup,
            Diagnosis = entry.Diagnosis,
            Comment = entry.Comment,
            CreatedAt = DateTime.UtcNow
        };
        _context.WaitingListEntries.Add(wl);
        // The add and the removal go through one SaveChangesAsync, so both are saved together.
        _context.CommissionEntries.Remove(entry);
        await _context.SaveChangesAsync();
        return Ok(new { message = "Перенесено в лист ожидания" });
    }

    /// <summary>Перенести запись в чёрный список</summary>
    [HttpPost("{id}/to-blacklist")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> ToBlacklist(int id)
    {
        var entry = await _context.CommissionEntries.FindAsync(id);
        if (entry == null) return NotFound();

        // The entry's Comment becomes the blacklist Reason; stage, schedule, diagnosis and status
        // are not copied.
        var bl = new BlacklistEntry
        {
            DepartmentId = entry.DepartmentId,
            ClientId = entry.ClientId,
            FullName = entry.FullName,
            BirthDate = entry.BirthDate,
            Phone = entry.Phone,
            DisabilityGroup = entry.DisabilityGroup,
            Reason = entry.Comment,
            CreatedAt = DateTime.UtcNow
        };
        _context.BlacklistEntries.Add(bl);
        // As in ToWaiting, the insert and the removal are saved in a single call.
        _context.CommissionEntries.Remove(entry);
        await _context.SaveChangesAsync();
        return Ok(new { message = "Перенесено в чёрный список" });
    }
}
