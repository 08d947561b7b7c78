/*
 * Returns a filtered, paged, newest-first read of the audit log to callers who hold the AuditView
 * permission. Each query parameter that is supplied adds one Where clause to a single lazily built
 * IQueryable. The number of matching rows is counted before paging and sent in the X-Total-Count
 * header. The page itself is then fetched with a left join to Users, so an entry whose ActorUserId
 * matches no user still appears, with null name and role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

/// <summary>Журнал действий (AuditLogs): чтение с фильтрами, новые записи первыми.</summary>
[ApiController]
[Route("api/audit-log")]
[Authorize]
public class AuditLogController : ControllerBase
{
    /// <summary>
    /// Database context; both the AuditLogs and the Users tables are read through it.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Permission checker, called first in the request before any data is touched.
    /// </summary>
    private readonly PermissionService _perm;

    public AuditLogController(AppDbContext context, PermissionService perm)
    {
        _context = context;
        _perm = perm;
    }

    // ── GET api/audit-log ─────────────────────────────────────────────────────
    [HttpGet]
    public async Task<ActionResult<IEnumerable<AuditLogDto>>> GetEntries(
        [FromQuery] string?   action,
        [FromQuery] string?   entity,
        [FromQuery] int?      entityId,
        [FromQuery] int?      actorUserId,
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo,
        [FromQuery] int       page  = 1,
        [FromQuery] int       limit = 50)
    {
        // The check runs before any query, so a caller without AuditView gets a Forbid result and
        // no count header.
        if (!await _perm.Can(p => p.AuditView))
            return Forbid();

        // Nothing runs against the database here; the Where clauses below only extend the
        // expression until CountAsync.
        var query = _context.AuditLogs.AsQueryable();

        // An empty string counts as absent, so "?action=" does not filter to entries with an empty
        // Action.
        if (!string.IsNullOrEmpty(action))
            query = query.Where(l => l.Action == action);

        if (!string.IsNullOrEmpty(entity))
            query = query.Where(l => l.Entity == entity);

        // Checked with HasValue rather than for zero, so entityId=0 is still applied as a filter.
        if (entityId.HasValue)
            query = query.Where(l => l.EntityId == entityId.Value);

        if (actorUserId.HasValue)
            query = query.Where(l => l.ActorUserId == actorUserId.Value);

        // dateFrom is inclusive and compared against the full timestamp, including its time of
        // day.
        if (dateFrom.HasValue)
            query = query.Where(l => l.CreatedAt >= dateFrom.Value);

        if (dateTo.HasValue)
        {
            // Any time on dateTo is dropped and the next midnight becomes an exclusive bound, so
            // the whole of that day is included; a value of day D at 15:00 gives CreatedAt < D+1
            // 00:00.
            var dateToEnd = dateTo.Value.Date.AddDays(1);
            query = query.Where(l => l.CreatedAt < dateToEnd);
        }

        // Counted after filtering but before paging, so the header shows every matching row
        // whatever page and limit are.
        var total = await query.CountAsync();
        Response.Headers["X-Total-Count"] = total.ToString();

        // The clamp runs after the count, so the header is unaffected; page=3 with limit=500
        // becomes limit 200 and skips 400 rows.
        if (page  < 1)   page  = 1;
        if (limit < 1)   limit = 1;
        if (limit > 200) limit = 200;

        // Автор записи — из таблицы пользователей (у AuditLog только ActorUserId)
        var entries = await (
            from l in query
            join u in _context.Users on l.ActorUserId equals (int?)u.Id into actors
            from u in actors.DefaultIfEmpty()
            orderby l.CreatedAt descending, l.Id descending
            select new AuditLogDto(
                l.Id, l.CreatedAt, l.Action, l.Entity, l.EntityId,
                l.ActorUserId,
                u != null ? u.Username : null,
                u != null ? u.FullName : null,
                u != null ? u.Role : null,
                l.IpAddress, l.UserAgent, l.DiffJson))
            .Skip((page - 1) * limit)
            .Take(limit)
            .ToListAsync();

        // A page past the end gives an empty list with status 200, not an error.
        return Ok(entries);
    }
}
