/*
 * Exposes HTTP endpoints to list, create, update and delete dashboard adjustments. An adjustment
 * is a per-department set of manual deltas to revenue, contracts, acts and procedures, with an
 * older type-and-amount pair kept alongside. Each action first checks a permission for the
 * caller's id: reading needs view_reports and every write needs upload_accounting_reports. Writes
 * go through SelletorDbContext and are written to the audit log only after SaveChangesAsync
 * succeeds. The list adds author full names, read from a second context in a single extra query.
 */
using Ixdezo.Api.Data;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor/dashboard-adjustments")]
[Authorize]
public class DashboardAdjustmentsController : ControllerBase
{
    private readonly SelletorDbContext _db;
    /// <summary>
    /// The second context is read only in List, to turn CreatedByUserId values into full names.
    /// </summary>
    private readonly AppDbContext _gz;
    private readonly PermissionService _permissionService;
    private readonly AuditService _audit;

    /// <summary>
    /// Falls back to 0 when the NameIdentifier claim is missing or not an integer, and that 0 then
    /// reaches the permission checks and CreatedByUserId.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;
    /// <summary>
    /// Used only in audit entries.
    /// </summary>
    private string UserName => User.FindFirstValue(ClaimTypes.Name) ?? "Unknown";

    public DashboardAdjustmentsController(SelletorDbContext db, AppDbContext gz, PermissionService permissionService, AuditService audit)
    {
        _db = db;
        _gz = gz;
        _permissionService = permissionService;
        _audit = audit;
    }

    // CreatedAt/Date из DTO могут приходить с Kind=Local (UI отправляет дату в местном поясе)
    // или без TZ. Фронт интерпретирует ответ как UTC (fmtDate = new Date(utc+'Z')).
    // Если не нормализовать — запись "20.04 03:00 МСК" попадает в БД как 20.04 03:00 UTC,
    // а фронт показывает её как 06:00 — 🔄 возле времени и разный порядок дат.
    private static DateTime NormalizeToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    [HttpGet]
    public async Task<IActionResult> List()
    {
        // The permission check runs before any query, so a forbidden caller gets no data and
        // triggers no database read.
        if (!await _permissionService.HasPermissionAsync(UserId, "view_reports"))
            return Forbid();

        // Newest first by Date, with ties broken by CreatedAt, and the projection runs in the
        // database so only these columns are fetched; rows without a department get an empty name.
        var raw = await _db.DashboardAdjustments
            .Include(a => a.Department)
            .OrderByDescending(a => a.Date)
            .ThenByDescending(a => a.CreatedAt)
            .Select(a => new
            {
                a.Id,
                a.DepartmentId,
                DepartmentName = a.Department != null ? a.Department.Name : "",
                a.AdjustmentType,
                a.Amount,
                a.RevenueDelta,
                a.ContractsDelta,
                a.ActsDelta,
                a.ProceduresDelta,
                a.Reason,
                a.Date,
                a.CreatedAt,
                a.CreatedByUserId,
            })
            .ToListAsync();

        // Подгружаем ФИО авторов одним запросом в AppDbContext
        var authorIds = raw
            .Where(a => a.CreatedByUserId.HasValue)
            .Select(a => a.CreatedByUserId!.Value)
            .Distinct()
            .ToList();
        // Skips the second query when no row has an author, for example when every CreatedByUserId
        // is null, and uses an empty dictionary instead.
        var names = authorIds.Count > 0
            ? await _gz.Users
                .Where(u => authorIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName)
            : new Dictionary<int, string>();

        // Merges names in memory; an author id with no matching user, such as 0 from a missing
        // claim, yields an empty CreatedByUserName.
        var result = raw.Select(a => new
        {
            a.Id,
            a.DepartmentId,
            a.DepartmentName,
            a.AdjustmentType,
            a.Amount,
            a.RevenueDelta,
            a.ContractsDelta,
            a.ActsDelta,
            a.ProceduresDelta,
            a.Reason,
            a.Date,
            a.CreatedAt,
            a.CreatedByUserId,
            CreatedByUserName = a.CreatedByUserId.HasValue && names.TryGetValue(a.CreatedByUserId.Value, out var nm) ? nm : ""
        });

        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] DashboardAdjustmentRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "upload_accounting_reports"))
            return Forbid();

        // A missing department is reported as 400 rather than 404, because the id comes from the
        // request body.
        var department = await _db.Departments.FindAsync(req.DepartmentId);
        if (department == null)
            return BadRequest(new { error = "Отделение не найдено" });

        // Хотя бы одно значение должно быть ненулевым
        if (req.RevenueDelta == 0 && req.ContractsDelta == 0 && req.ActsDelta == 0 && req.ProceduresDelta == 0)
        {
            // Поддержка legacy-формата: AdjustmentType + Amount
            if (string.IsNullOrEmpty(req.AdjustmentType) || req.Amount == 0)
                return BadRequest(new { error = "Хотя бы одно значение корректировки должно быть ненулевым" });
        }

        // Validation above accepts the request when any of the four deltas is nonzero, or when all
        // are zero but AdjustmentType is non-empty and Amount is nonzero: deltas 0 with type "x"
        // and Amount 500 pass, while Amount 0 is rejected. Null text fields are stored as "", and
        // CreatedAt is not set here.
        var adjustment = new DashboardAdjustment
        {
            DepartmentId = req.DepartmentId,
            AdjustmentType = req.AdjustmentType ?? "",
            Amount = req.Amount,
            RevenueDelta = req.RevenueDelta,
            ContractsDelta = req.ContractsDelta,
            ActsDelta = req.ActsDelta,
            ProceduresDelta = req.ProceduresDelta,
            Reason = req.Reason ?? "",
            Date = NormalizeToUtc(req.Date),
            CreatedByUserId = UserId,
        };

        _db.DashboardAdjustments.Add(adjustment);
        // Saving first means a failed save leaves no audit entry, and the logged Id is the stored
        // one.
        await _db.SaveChangesAsync();

        await _audit.LogAsync(UserId, UserName, "Create", "DashboardAdjustment", adjustment.Id.ToString(),
            $"Корректировка для {department.Name}: выручка={req.RevenueDelta}, договоры={req.ContractsDelta}, акты={req.ActsDelta}, процедуры={req.ProceduresDelta}");

        // Unlike List, the response carries no department name or author name.
        return Ok(FormatResponse(adjustment));
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] DashboardAdjustmentRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "upload_accounting_reports"))
            return Forbid();

        // Every editable field is overwritten from the request, so fields left out of the JSON
        // become their defaults.
        var adjustment = await _db.DashboardAdjustments.FindAsync(id);
        if (adjustment == null)
            return NotFound();

        // The department is checked against the request, which lets an update move the adjustment
        // to another department.
        var department = await _db.Departments.FindAsync(req.DepartmentId);
        if (department == null)
            return BadRequest(new { error = "Отделение не найдено" });

        adjustment.DepartmentId = req.DepartmentId;
        adjustment.AdjustmentType = req.AdjustmentType ?? "";
        adjustment.Amount = req.Amount;
        adjustment.RevenueDelta = req.RevenueDelta;
        adjustment.ContractsDelta = req.ContractsDelta;
        adjustment.ActsDelta = req.ActsDelta;
        adjustment.ProceduresDelta = req.ProceduresDelta;
        adjustment.Reason = req.Reason ?? "";
        // Normalized the same way as in Create, so edited and new rows sort consistently.
        adjustment.Date = NormalizeToUtc(req.Date);
        // CreatedByUserId и CreatedAt не обновляем — кто создал, тот и автор истории

        await _db.SaveChangesAsync();

        // Logs the new values taken from the request, not the previous ones.
        await _audit.LogAsync(UserId, UserName, "Update", "DashboardAdjustment", adjustment.Id.ToString(),
            $"Обновлена корректировка для {department.Name}: выручка={req.RevenueDelta}, договоры={req.ContractsDelta}, акты={req.ActsDelta}, процедуры={req.ProceduresDelta}");

        return Ok(FormatResponse(adjustment));
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "upload_accounting_reports"))
            return Forbid();

        // Department is included so its name is still available for the audit message after the
        // row is removed.
        var adjustment = await _db.DashboardAdjustments
            .Include(a => a.Department)
            .FirstOrDefaultAsync(a => a.Id == id);

        if (adjustment == null)
            return NotFound();

        _db.DashboardAdjustments.Remove(adjustment);
        await _db.SaveChangesAsync();

        // Revenue here comes from AdjustmentService.EffectiveRevenueDelta rather than the raw
        // field, and only revenue and contracts are logged.
        await _audit.LogAsync(UserId, UserName, "Delete", "DashboardAdjustment", adjustment.Id.ToString(),
            $"Удалена корректировка для {adjustment.Department?.Name}: выручка={AdjustmentService.EffectiveRevenueDelta(adjustment)}, договоры={adjustment.ContractsDelta}");

        // Returns 204 with no body.
        return NoContent();
    }

    /// <summary>
    /// Shared by Create and Update; CreatedByUserId is left out of this shape.
    /// </summary>
    private static object FormatResponse(DashboardAdjustment a) => new
    {
        a.Id,
        a.DepartmentId,
        a.AdjustmentType,
        a.Amount,
        a.RevenueDelta,
        a.ContractsDelta,
        a.ActsDelta,
        a.ProceduresDelta,
        a.Reason,
        a.Date,
        a.CreatedAt,
    };
}
