/*
 * Serves the authenticated api/slot endpoints that keep per-department scheduling data:
 * specialists, rooms, procedures, patients, schedule entries, blocked slots and a waitlist, plus
 * seeding, copying a day with undo, clearing days, and print-ready views. Every action works
 * through the one injected AppDbContext, and some writes call SaveChangesAsync and then Audit,
 * which saves a second time to store the log row. Times are "HH:mm" strings turned into minutes by
 * TimeToMinutes, and dates are compared as strings, so date ranges only work when the stored
 * format sorts as text. Creating or updating a schedule entry runs IsSlotBlocked first and
 * FindConflict second, and CopyDay repeats those same rules in memory against the target day.
 * Responses are anonymous objects built by the ToJson overloads, so their property names are the
 * entity property names.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers
{
    /// <summary>
    /// [Authorize] covers every action here, including seed, the bulk deletes and copy-undo; no
    /// role or department is checked beyond the signed-in user.
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/slot")]
    public class SlotScheduleController : ControllerBase
    {
        /// <summary>
        /// Change tracking on this context means any entity loaded or changed earlier in an action
        /// is written by the next SaveChangesAsync, including the one inside Audit.
        /// </summary>
        private readonly AppDbContext _context;

        public SlotScheduleController(AppDbContext context)
        {
            _context = context;
        }

        // ─── AUTH HELPERS ────────────────────────────────────────────────
        private int? CurrentUserId()
        {
            // Reads the NameIdentifier claim; a missing claim or a non-numeric value such as a
            // GUID gives null instead of throwing.
            var raw = User.FindFirstValue(ClaimTypes.NameIdentifier);
            return int.TryParse(raw, out var id) ? id : null;
        }

        /// <summary>
        /// Appends one AuditLog row and saves it at once, so callers run it after their own save;
        /// otherwise the data change and the log would go out in the same save.
        /// </summary>
        private async Task Audit(string action, string entity, int entityId, string? details = null)
        {
            var userId = CurrentUserId();
            // An id from the token that has no matching Users row is logged as null, so the log
            // row never points at a user that doesn't exist.
            if (userId != null && !await _context.Users.AnyAsync(u => u.Id == userId))
                userId = null;
            // Free-text details are wrapped as {"note": "..."} JSON; with no details DiffJson
            // stays null. The IP is whatever the connection reports and may be null.
            _context.AuditLogs.Add(new AuditLog
            {
                ActorUserId = userId,
                Action = action,
                Entity = entity,
                EntityId = entityId,
                DiffJson = details == null ? null : JsonSerializer.Serialize(new { note = details }),
                IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                CreatedAt = DateTime.UtcNow
            });
            // This save also flushes any other pending changes on the shared context, not only the
            // audit row.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Converts "HH:mm" to minutes since midnight, e.g. "09:30" gives 9*60+30 = 570. Anything
        /// that doesn't split into exactly two integer parts, such as "09:30:00" or an empty
        /// string, gives 0. There is no range check, so "25:99" gives 1599.
        /// </summary>
        private static int TimeToMinutes(string t)
        {
            var p = t.Split(':');
            if (p.Length != 2 || !int.TryParse(p[0], out var h) || !int.TryParse(p[1], out var m)) return 0;
            return h * 60 + m;
        }

        // ─── СПЕЦИАЛИСТЫ ─────────────────────────────────────────────────
        private static object ToJson(SlotSpecialist s) => new
        {
            s.Id, s.DepartmentId, s.FullName, s.ShortName, s.Position, s.Specialization,
            s.Phone, s.GroupName, s.Color, s.Status, s.MaxDailyLoad, s.SortOrder
        };

        /// <summary>
        /// A missing department_id binds to 0 and returns that department's rows, usually none.
        /// Ordering is SortOrder first, then FullName for ties.
        /// </summary>
        [HttpGet("specialists")]
        public async Task<IActionResult> GetSpecialists([FromQuery] int department_id)
        {
            var list = await _context.SlotSpecialists
                .Where(s => s.DepartmentId == department_id)
                .OrderBy(s => s.SortOrder)
                .ThenBy(s => s.FullName)
                .ToListAsync();
            return Ok(list.Select(ToJson));
        }

        /// <summary>
        /// Property names are snake_case so they match the incoming JSON keys; the same DTO serves
        /// both create and update.
        /// </summary>
        public class SpecialistDto
        {
            public int department_id { get; set; }
            public string full_name { get; set; } = string.Empty;
            public string? short_name { get; set; }
            public string? position { get; set; }
            public string? specialization { get; set; }
            public string? phone { get; set; }
            public string? group_name { get; set; }
            public string? color { get; set; }
            public string? status { get; set; }
            public int? max_daily_load { get; set; }
            public int? sort_order { get; set; }
        }

        /// <summary>
        /// Creates a specialist and picks SortOrder so that a new member lands at the end of its
        /// group, or in a new band after everything else.
        /// </summary>
        [HttpPost("specialists")]
        public async Task<IActionResult> CreateSpecialist([FromBody] SpecialistDto dto)
        {
            // Only the full name is required; every other field is optional and gets a default or
            // stays null.
            if (string.IsNullOrWhiteSpace(dto.full_name))
                return BadRequest(new { detail = "Укажите ФИО специалиста" });
            int nextOrder;
            // A positive sort_order from the client is used as is, even if another specialist
            // already has it; zero, negative or null fall through to the computed order.
            if (dto.sort_order is > 0)
                nextOrder = dto.sort_order.Value;
            else
            {
                // Loads every specialist of the department into memory, because both the
                // department maximum and the group maximum are needed.
                var existing = await _context.SlotSpecialists
                    .Where(x => x.DepartmentId == dto.department_id).ToListAsync();
                // Casting to int? makes Max return null on an empty department instead of
                // throwing, so an empty department starts at 0 + 10 = 10.
                var maxOrder = existing.Max(x => (int?)x.SortOrder) ?? 0;
                if (!string.IsNullOrWhiteSpace(dto.group_name))
                {
                    // The group name is trimmed before matching because stored names are trimmed
                    // too (see GroupName below), so " Massage " matches "Massage".
                    var groupName = dto.group_name.Trim();
                    var groupMax = existing.Where(x => x.GroupName == groupName).Max(x => (int?)x.SortOrder);
                    // Example: the department max is 40 and the group's max is 33, so the new
                    // entry gets 34. For a group with no members yet, or whose max is 0, it gets
                    // 40 + 10 = 50.
                    nextOrder = groupMax is > 0 ? groupMax.Value + 1 : maxOrder + 10;
                }
                else
                    nextOrder = maxOrder + 10;
            }
            // Text fields are trimmed, and color and status fall back to "#0d9488" and "active"
            // when blank.
            var s = new SlotSpecialist
            {
                DepartmentId = dto.department_id, FullName = dto.full_name.Trim(),
                ShortName = dto.short_name?.Trim(), Position = dto.position?.Trim(),
                Specialization = dto.specialization?.Trim(), Phone = dto.phone?.Trim(),
                GroupName = dto.group_name?.Trim(),
                Color = string.IsNullOrWhiteSpace(dto.color) ? "#0d9488" : dto.color,
                Status = string.IsNullOrWhiteSpace(dto.status) ? "active" : dto.status,
                MaxDailyLoad = dto.max_daily_load, SortOrder = nextOrder,
                CreatedAt = DateTime.UtcNow
            };
            _context.SlotSpecialists.Add(s);
            // The save comes before Audit so that s.Id holds the database-generated key when it is
            // logged and returned.
            await _context.SaveChangesAsync();
            await Audit("create", "SlotSpecialist", s.Id, s.FullName);
            return Ok(ToJson(s));
        }

        /// <summary>
        /// Replaces fields in place. department_id in the body is ignored, so a specialist can't
        /// move department here. Omitted nullable text fields are cleared to null, not kept. No
        /// audit row is written.
        /// </summary>
        [HttpPut("specialists/{id}")]
        public async Task<IActionResult> UpdateSpecialist(int id, [FromBody] SpecialistDto dto)
        {
            var s = await _context.SlotSpecialists.FindAsync(id);
            if (s == null) return NotFound(new { detail = "Специалист не найден" });
            if (string.IsNullOrWhiteSpace(dto.full_name))
                return BadRequest(new { detail = "Укажите ФИО специалиста" });
            s.FullName = dto.full_name.Trim();
            s.ShortName = dto.short_name?.Trim();
            s.Position = dto.position?.Trim();
            s.Specialization = dto.specialization?.Trim();
            s.Phone = dto.phone?.Trim();
            s.GroupName = dto.group_name?.Trim();
            // Blank color or status keeps the stored value, unlike the text fields above, which a
            // missing value clears.
            if (!string.IsNullOrWhiteSpace(dto.color)) s.Color = dto.color;
            if (!string.IsNullOrWhiteSpace(dto.status)) s.Status = dto.status;
            // max_daily_load is always overwritten, so an omitted value clears the limit.
            s.MaxDailyLoad = dto.max_daily_load;
            // A null sort_order keeps the current position; any number, including 0 or negative,
            // is applied.
            if (dto.sort_order != null) s.SortOrder = dto.sort_order.Value;
            await _context.SaveChangesAsync();
            return Ok(ToJson(s));
        }

        /// <summary>
        /// Removes the specialist's schedule entries and procedure links before the specialist
        /// itself, all in one save, so those dependent rows go away in the same commit.
        /// </summary>
        [HttpDelete("specialists/{id}")]
        public async Task<IActionResult> DeleteSpecialist(int id)
        {
            var s = await _context.SlotSpecialists.FindAsync(id);
            if (s == null) return NotFound(new { detail = "Специалист не найден" });
            // All of the specialist's schedule entries are deleted, whatever their date or status.
            var entries = await _context.SlotScheduleEntries.Where(e => e.SpecialistId == id).ToListAsync();
            _context.SlotScheduleEntries.RemoveRange(entries);
            var linked = await _context.SlotSpecialistProcedures.Where(sp => sp.SpecialistId == id).ToListAsync();
            _context.SlotSpecialistProcedures.RemoveRange(linked);
            _context.SlotSpecialists.Remove(s);
            await _context.SaveChangesAsync();
            // Audit runs after the delete; the name is read from the entity object already in
            // memory.
            await Audit("delete", "SlotSpecialist", id, s.FullName);
            return NoContent();
        }

        /// <summary>
        /// One row of a reorder request: the specialist id and its new sort order.
        /// </summary>
        public class ReorderItem { public int id { get; set; } public int sort_order { get; set; } }

        /// <summary>
        /// The literal "reorder" segment wins over the {id} template in routing, so this path never
        /// reaches UpdateSpecialist.
        /// </summary>
        [HttpPut("specialists/reorder")]
        public async Task<IActionResult> ReorderSpecialists([FromBody] List<ReorderItem> items)
        {
            // A null or empty body is rejected with 400 before any query.
            if (items == null || items.Count == 0) return BadRequest(new { detail = "Пустой список сортировки" });
            var ids = items.Select(i => i.id).ToList();
            // One query loads all the listed specialists, and ids with no match are skipped
            // without error; specialists are not filtered by department.
            var specs = await _context.SlotSpecialists.Where(x => ids.Contains(x.Id)).ToListAsync();
            foreach (var item in items)
            {
                // If an id appears twice in the list, the last item's sort_order wins because the
                // loop applies them in order.
                var s = specs.FirstOrDefault(x => x.Id == item.id);
                if (s != null) s.SortOrder = item.sort_order;
            }
            await _context.SaveChangesAsync();
            // The audit row uses entity id 0 because it covers many rows; the count is of
            // specialists found, not items sent.
            await Audit("reorder", "SlotSpecialist", 0, $"Пересортировка {specs.Count} специалистов");
            return Ok(new { updated = specs.Count });
        }

        // ─── СВЯЗКИ СПЕЦИАЛИСТ–ПРОЦЕДУРА ────────────────────────────────

        [HttpGet("specialist-procedures")]
        public async Task<IActionResult> GetSpecialistProcedures([FromQuery] int department_id)
        {
            // Links are joined to specialists so they can be filtered by the specialist's
            // department, since the link row itself has no department.
            var pairs = await _context.SlotSpecialistProcedures
                .Join(_context.SlotSpecialists, sp => sp.SpecialistId, s => s.Id, (sp, s) => new { sp, s })
                .Where(x => x.s.DepartmentId == department_id)
                .Select(x => new { x.sp.SpecialistId, x.sp.ProcedureId })
                .ToListAsync();

            // Builds specialistId → sorted list of procedure ids; specialists with no links are
            // missing from the map rather than mapped to an empty list.
            var map = pairs
                .GroupBy(x => x.SpecialistId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.ProcedureId).OrderBy(x => x).ToList());

            // Serialized as a JSON object whose keys are the specialist ids as strings.
            return Ok(map);
        }

        /// <summary>
        /// The full set of procedure ids to attach; an empty list removes every link.
        /// </summary>
        public class SpecialistProceduresDto
        {
            public List<int> procedure_ids { get; set; } = new();
        }

        /// <summary>
        /// Replaces the specialist's procedure links with exactly the given set and returns the set
        /// actually stored.
        /// </summary>
        [HttpPut("specialists/{id}/procedures")]
        public async Task<IActionResult> SetSpecialistProcedures(int id, [FromBody] SpecialistProceduresDto dto)
        {
            var specialist = await _context.SlotSpecialists.FindAsync(id);
            if (specialist == null)
                return NotFound(new { detail = "Специалист не найден" });

            // A null body or list counts as empty, and duplicates are removed first, so [3, 3, 5]
            // becomes [3, 5].
            var ids = (dto?.procedure_ids ?? new List<int>()).Distinct().ToList();
            if (ids.Count > 0)
            {
                // Keeps only ids that exist as procedures, so unknown ids are dropped without
                // error; the procedures' department is not compared with the specialist's.
                ids = await _context.SlotProcedures
                    .Where(p => ids.Contains(p.Id))
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            var current = await _context.SlotSpecialistProcedures
                .Where(sp => sp.SpecialistId == id).ToListAsync();
            // Every old link is removed and the new set added within one save, so the result
            // doesn't depend on which links already existed.
            _context.SlotSpecialistProcedures.RemoveRange(current);
            _context.SlotSpecialistProcedures.AddRange(ids.Select(pid => new SlotSpecialistProcedure
            {
                SpecialistId = id, ProcedureId = pid, CreatedAt = DateTime.UtcNow
            }));
            await _context.SaveChangesAsync();
            // The audit count is the number of links after filtering, which may be lower than what
            // the client sent.
            await Audit("update", "SlotSpecialistProcedures", id, $"Закреплено процедур: {ids.Count} ({specialist.FullName})");
            // The ids are sorted ascending in the response, matching the order
            // GetSpecialistProcedures returns.
            return Ok(new { specialist_id = id, procedure_ids = ids.OrderBy(x => x).ToList() });
        }

        // ─── КАБИНЕТЫ ────────────────────────────────────────────────────
        private static object ToJson(SlotRoom r) => new
        {
            r.Id, r.DepartmentId, r.Name, r.Number, r.RoomType, r.Floor, r.Capacity, r.Status, r.Color
        };

        /// <summary>
        /// Rooms are ordered by name only; a missing department_id binds to 0.
        /// </summary>
        [HttpGet("rooms")]
        public async Task<IActionResult> GetRooms([FromQuery] int department_id)
        {
            var list = await _context.SlotRooms
                .Where(r => r.DepartmentId == department_id).OrderBy(r => r.Name).ToListAsync();
            return Ok(list.Select(ToJson));
        }

        /// <summary>
        /// Room fields as sent by the client; floor and capacity are optional numbers.
        /// </summary>
        public class RoomDto
        {
            public int department_id { get; set; }
            public string name { get; set; } = string.Empty;
            public string? number { get; set; }
            public string? room_type { get; set; }
            public int? floor { get; set; }
            public int? capacity { get; set; }
            public string? status { get; set; }
            public string? color { get; set; }
        }

        /// <summary>
        /// Defaults: room_type "general", capacity 1, status "available", color "#95a5a6". No audit
        /// row is written for rooms.
        /// </summary>
        [HttpPost("rooms")]
        public async Task<IActionResult> CreateRoom([FromBody] RoomDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.name))
                return BadRequest(new { detail = "Укажите название кабинета" });
            var r = new SlotRoom
            {
                DepartmentId = dto.department_id, Name = dto.name.Trim(), Number = dto.number?.Trim(),
                RoomType = string.IsNullOrWhiteSpace(dto.room_type) ? "general" : dto.room_type,
                Floor = dto.floor, Capacity = dto.capacity ?? 1,
                Status = string.IsNullOrWhiteSpace(dto.status) ? "available" : dto.status,
                Color = string.IsNullOrWhiteSpace(dto.color) ? "#95a5a6" : dto.color,
                CreatedAt = DateTime.UtcNow
            };
            _context.SlotRooms.Add(r);
            await _context.SaveChangesAsync();
            return Ok(ToJson(r));
        }

        /// <summary>
        /// Name and number are replaced, and floor is always overwritten, so leaving it out clears
        /// it. Blank type, status or color and a null capacity keep the stored values.
        /// </summary>
        [HttpPut("rooms/{id}")]
        public async Task<IActionResult> UpdateRoom(int id, [FromBody] RoomDto dto)
        {
            var r = await _context.SlotRooms.FindAsync(id);
            if (r == null) return NotFound(new { detail = "Кабинет не найден" });
            if (string.IsNullOrWhiteSpace(dto.name))
                return BadRequest(new { detail = "Укажите название кабинета" });
            r.Name = dto.name.Trim();
            r.Number = dto.number?.Trim();
            if (!string.IsNullOrWhiteSpace(dto.room_type)) r.RoomType = dto.room_type;
            r.Floor = dto.floor;
            if (dto.capacity != null) r.Capacity = dto.capacity.Value;
            if (!string.IsNullOrWhiteSpace(dto.status)) r.Status = dto.status;
            if (!string.IsNullOrWhiteSpace(dto.color)) r.Color = dto.color;
            await _context.SaveChangesAsync();
            return Ok(ToJson(r));
        }

        [HttpDelete("rooms/{id}")]
        public async Task<IActionResult> DeleteRoom(int id)
        {
            var r = await _context.SlotRooms.FindAsync(id);
            if (r == null) return NotFound(new { detail = "Кабинет не найден" });
            // Сначала отвязываем записи — иначе FK room_id не даст удалить комнату
            var linked = await _context.SlotScheduleEntries.Where(e => e.RoomId == id).ToListAsync();
            // Entries keep their time slot and simply lose the room, and the single save below
            // writes these updates together with the room removal.
            foreach (var e in linked) e.RoomId = null;
            _context.SlotRooms.Remove(r);
            await _context.SaveChangesAsync();
            return NoContent();
        }

        // ─── ПРОЦЕДУРЫ ───────────────────────────────────────────────────
        private static object ToJson(SlotProcedure p) => new
        {
            p.Id, p.DepartmentId, p.Name, p.ShortName, p.Category, p.Type,
            p.DefaultDuration, p.PaymentType, p.MaxParticipants, p.BackgroundColor, p.IsActive
        };

        /// <summary>
        /// Procedures are listed by name, including inactive ones; the client sees IsActive and can
        /// filter.
        /// </summary>
        [HttpGet("procedures")]
        public async Task<IActionResult> GetProcedures([FromQuery] int department_id)
        {
            var list = await _context.SlotProcedures
                .Where(p => p.DepartmentId == department_id).OrderBy(p => p.Name).ToListAsync();
            return Ok(list.Select(ToJson));
        }

        /// <summary>
        /// Fields for creating or updating a procedure; is_active is nullable so that omitting it
        /// on update keeps the current value.
        /// </summary>
        public class ProcedureDto
        {
            public int department_id { get; set; }
            public string name { get; set; } = string.Empty;
            public string? short_name { get; set; }
            public string? category { get; set; }
            public string? type { get; set; }
            public int? default_duration { get; set; }
            public string? payment_type { get; set; }
            public int? max_participants { get; set; }
            public string? background_color { get; set; }
            public bool? is_active { get; set; }
        }

        /// <summary>
        /// Defaults: category "other", type "individual", duration 30 minutes, max participants 1,
        /// color "#3498db", active. payment_type becomes "paid" only for that exact value and "oms"
        /// for anything else, including null.
        /// </summary>
        [HttpPost("procedures")]
        public async Task<IActionResult> CreateProcedure([FromBody] ProcedureDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.name))
                return BadRequest(new { detail = "Укажите название процедуры" });
            var p = new SlotProcedure
            {
                DepartmentId = dto.department_id, Name = dto.name.Trim(),
                ShortName = dto.short_name?.Trim(),
                Category = string.IsNullOrWhiteSpace(dto.category) ? "other" : dto.category,
                Type = string.IsNullOrWhiteSpace(dto.type) ? "individual" : dto.type,
                DefaultDuration = dto.default_duration is > 0 ? dto.default_duration.Value : 30,
                PaymentType = dto.payment_type == "paid" ? "paid" : "oms",
                MaxParticipants = dto.max_participants is > 0 ? dto.max_participants.Value : 1,
                BackgroundColor = string.IsNullOrWhiteSpace(dto.background_color) ? "#3498db" : dto.background_color,
                IsActive = dto.is_active ?? true,
                CreatedAt = DateTime.UtcNow
            };
            _context.SlotProcedures.Add(p);
            await _context.SaveChangesAsync();
            return Ok(ToJson(p));
        }

        /// <summary>
        /// Only name and short name are replaced outright. The other fields change only when a
        /// usable value is sent, so a partial update keeps the rest.
        /// </summary>
        [HttpPut("procedures/{id}")]
        public async Task<IActionResult> UpdateProcedure(int id, [FromBody] ProcedureDto dto)
        {
            var p = await _context.SlotProcedures.FindAsync(id);
            if (p == null) return NotFound(new { detail = "Процедура не найдена" });
            if (string.IsNullOrWhiteSpace(dto.name))
                return BadRequest(new { detail = "Укажите название процедуры" });
            p.Name = dto.name.Trim();
            p.ShortName = dto.short_name?.Trim();
            if (!string.IsNullOrWhiteSpace(dto.category)) p.Category = dto.category;
            if (!string.IsNullOrWhiteSpace(dto.type)) p.Type = dto.type;
            if (dto.default_duration is > 0) p.DefaultDuration = dto.default_duration.Value;
            // A non-blank value other than "paid" (say "free") is stored as "oms", matching the
            // create rule.
            if (!string.IsNullOrWhiteSpace(dto.payment_type)) p.PaymentType = dto.payment_type == "paid" ? "paid" : "oms";
            // max_participants above 1 lets FindConflict allow a specialist's overlapping entries
            // with different start times for this procedure.
            if (dto.max_participants is > 0) p.MaxParticipants = dto.max_participants.Value;
            if (!string.IsNullOrWhiteSpace(dto.background_color)) p.BackgroundColor = dto.background_color;
            if (dto.is_active != null) p.IsActive = dto.is_active.Value;
            await _context.SaveChangesAsync();
            return Ok(ToJson(p));
        }

        [HttpDelete("procedures/{id}")]
        public async Task<IActionResult> DeleteProcedure(int id)
        {
            var p = await _context.SlotProcedures.FindAsync(id);
            if (p == null) return NotFound(new { detail = "Процедура не найдена" });
            // Проверяем, что процедура не используется в расписании
            var usedInSchedule = await _context.SlotScheduleEntries.AnyAsync(e => e.ProcedureId == id);
            // Any entry counts, cancelled ones included, so a procedure used even once in the past
            // can't be deleted until those entries are gone.
            if (usedInSchedule) return Conflict(new { detail = "Процедура используется в расписании — сначала удалите записи" });
            // The specialist links are removed in the same save as the procedure.
            var linked = await _context.SlotSpecialistProcedures.Where(sp => sp.ProcedureId == id).ToListAsync();
            _context.SlotSpecialistProcedures.RemoveRange(linked);
            _context.SlotProcedures.Remove(p);
            await _context.SaveChangesAsync();
            return NoContent();
        }

        // ─── ПАЦИЕНТЫ ────────────────────────────────────────────────────
        private static object ToJson(SlotPatient p) => new
        {
            p.Id, p.DepartmentId, p.FullName, p.BirthDate, p.Phone, p.Status, p.Notes
        };

        /// <summary>
        /// All patients of the department ordered by full name; there is no paging.
        /// </summary>
        [HttpGet("patients")]
        public async Task<IActionResult> GetPatients([FromQuery] int department_id)
        {
            var list = await _context.SlotPatients
                .Where(p => p.DepartmentId == department_id).OrderBy(p => p.FullName).ToListAsync();
            return Ok(list.Select(ToJson));
        }

        /// <summary>
        /// birth_date is kept as a string exactly as sent; only a blank value is turned into null.
        /// </summary>
        public class PatientDto
        {
            public int department_id { get; set; }
            public string full_name { get; set; } = string.Empty;
            public string? birth_date { get; set; }
            public string? phone { get; set; }
            public string? status { get; set; }
            public string? notes { get; set; }
        }

        [HttpPost("patients")]
        public async Task<IActionResult> CreatePatient([FromBody] PatientDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.full_name))
                return BadRequest(new { detail = "Укажите ФИО пациента" });
            // Клиенту ГЗ в CRM привязан локальный пациент меткой notes "gz:ID" — upsert по ней,
            // иначе одни и те же пары плодили бы новые SlotPatient при каждой открытии расписания.
            if (!string.IsNullOrWhiteSpace(dto.notes) && dto.notes.StartsWith("gz:"))
            {
                // The match is on department and the exact notes text, so the same "gz:" label in
                // another department creates a separate patient.
                var existing = await _context.SlotPatients.FirstOrDefaultAsync(p =>
                    p.DepartmentId == dto.department_id && p.Notes == dto.notes);
                // The found patient is returned unchanged: a different name or phone in this
                // request is not applied.
                if (existing != null) return Ok(ToJson(existing));
            }
            // Status defaults to "active", and notes are stored untrimmed so that a "gz:" label
            // keeps matching exactly.
            var pat = new SlotPatient
            {
                DepartmentId = dto.department_id, FullName = dto.full_name.Trim(),
                BirthDate = string.IsNullOrWhiteSpace(dto.birth_date) ? null : dto.birth_date,
                Phone = dto.phone?.Trim(),
                Status = string.IsNullOrWhiteSpace(dto.status) ? "active" : dto.status,
                Notes = dto.notes,
                CreatedAt = DateTime.UtcNow
            };
            _context.SlotPatients.Add(pat);
            await _context.SaveChangesAsync();
            return Ok(ToJson(pat));
        }

        /// <summary>
        /// Deletes the patient's schedule entries and waitlist rows before the patient, in one
        /// save, then writes an audit row.
        /// </summary>
        [HttpDelete("patients/{id}")]
        public async Task<IActionResult> DeletePatient(int id)
        {
            var p = await _context.SlotPatients.FindAsync(id);
            if (p == null) return NotFound(new { detail = "Пациент не найден" });
            var entries = await _context.SlotScheduleEntries.Where(e => e.PatientId == id).ToListAsync();
            _context.SlotScheduleEntries.RemoveRange(entries);
            var wait = await _context.SlotWaitlistEntries.Where(w => w.PatientId == id).ToListAsync();
            _context.SlotWaitlistEntries.RemoveRange(wait);
            _context.SlotPatients.Remove(p);
            await _context.SaveChangesAsync();
            await Audit("delete", "SlotPatient", id, p.FullName);
            return NoContent();
        }

        // ─── РАСПИСАНИЕ ──────────────────────────────────────────────────
        private static readonly HashSet<string> AllowedStatuses =
            new() { "scheduled", "confirmed", "in_progress", "completed", "no_show", "cancelled" };

        /// <summary>
        /// Returns the ids of related rows, not their names; the print endpoints further down
        /// resolve names.
        /// </summary>
        private static object ToJson(SlotScheduleEntry e) => new
        {
            e.Id, e.DepartmentId, e.Date, e.StartTime, e.EndTime,
            e.SpecialistId, e.ProcedureId, e.PatientId, e.RoomId,
            e.Status, e.PaymentType, e.Notes
        };

        /// <summary>
        /// Exact match on the date string, with cancelled entries included; ordered by start time
        /// as text, which matches time order only for zero-padded "HH:mm".
        /// </summary>
        [HttpGet("schedules")]
        public async Task<IActionResult> GetSchedules([FromQuery] string date, [FromQuery] int department_id)
        {
            var list = await _context.SlotScheduleEntries
                .Where(e => e.DepartmentId == department_id && e.Date == date)
                .OrderBy(e => e.StartTime)
                .ToListAsync();
            return Ok(list.Select(ToJson));
        }

        /// <summary>
        /// Both bounds are inclusive and compared as strings, so "2024-01-05" to "2024-01-07"
        /// works, while a format such as "5.1.2024" would not sort correctly.
        /// </summary>
        [HttpGet("schedules/range")]
        public async Task<IActionResult> GetSchedulesRange(
            [FromQuery] string date_from, [FromQuery] string date_to, [FromQuery] int department_id)
        {
            var list = await _context.SlotScheduleEntries
                .Where(e => e.DepartmentId == department_id
                            && string.Compare(e.Date, date_from) >= 0
                            && string.Compare(e.Date, date_to) <= 0)
                .OrderBy(e => e.Date).ThenBy(e => e.StartTime)
                .ToListAsync();
            return Ok(list.Select(ToJson));
        }

        // Проверяет конфликты для записи. Возвращает текст ошибки или null, если конфликта нет.
        // Пересечение того же пациента всегда блокируется. Записи к специалисту с тем же временем
        // начала допускаются; при другом начале пересечение разрешено только для процедуры
        // с max_participants > 1 в пределах лимита участников.
        private async Task<string?> FindConflict(ScheduleDto dto, int? excludeId)
        {
            // Malformed times turn into 0 here, so a bad start such as "9h" reads as midnight; an
            // end of 0 is then caught by the end <= start check.
            var start = TimeToMinutes(dto.start_time);
            var end = TimeToMinutes(dto.end_time);
            // Example: 10:00–10:00 gives end = start = 600 and is rejected; so is a slot that
            // crosses midnight, such as 23:30–00:15.
            if (end <= start) return "Время окончания должно быть позже времени начала";

            // Loads the day's non-cancelled entries of either this specialist or this patient in
            // one query. The current entry is left out on update so it doesn't clash with itself.
            // Department is not part of the filter.
            var overlapping = await _context.SlotScheduleEntries
                .Where(e => e.Date == dto.date && e.Status != "cancelled"
                            && (excludeId == null || e.Id != excludeId))
                .Where(e => e.SpecialistId == dto.specialist_id || e.PatientId == dto.patient_id)
                .ToListAsync();

            // Collects the specialist's overlapping entries for the group-session rules below;
            // patient overlaps return at once.
            var overlappingSpec = new List<SlotScheduleEntry>();
            foreach (var e in overlapping)
            {
                var s = TimeToMinutes(e.StartTime);
                var f = TimeToMinutes(e.EndTime);
                // Intervals are half-open: 10:00–10:30 and 10:30–11:00 give start 630 >= f 630, so
                // they don't overlap and back-to-back slots are allowed.
                if (start >= f || end <= s) continue;
                // The patient check comes first, so an entry that clashes on both patient and
                // specialist reports the patient message.
                if (e.PatientId == dto.patient_id)
                    return $"Пациент уже записан на {e.StartTime}–{e.EndTime}";
                if (e.SpecialistId == dto.specialist_id) overlappingSpec.Add(e);
            }

            if (overlappingSpec.Count > 0)
            {
                // If every overlapping entry starts at exactly the same time, the slot is treated
                // as a shared session and accepted, whatever the procedure or count; e.g. three
                // entries at 09:00 plus a fourth at 09:00 pass.
                if (overlappingSpec.All(e => e.StartTime == dto.start_time))
                    return null;
                // A procedure id that doesn't exist gives null, and then the limit falls back to
                // 1, which forbids staggered overlaps.
                var proc = await _context.SlotProcedures.FindAsync(dto.procedure_id);
                var max = proc?.MaxParticipants ?? 1;
                var sameProcCount = overlappingSpec.Count(e => e.ProcedureId == dto.procedure_id);
                // Example: max 4, and the specialist has two overlapping entries of the same
                // procedure starting at other times, so 2 < 4 and it's allowed. With four such
                // entries, or one entry of a different procedure, it is a conflict.
                if (max > 1 && sameProcCount == overlappingSpec.Count && overlappingSpec.Count < max)
                    return null;
                // The message names the first overlapping entry in the order the query returned
                // it.
                var conflict = overlappingSpec[0];
                return $"Специалист уже занят в {conflict.StartTime}–{conflict.EndTime}";
            }

            return null;
        }

        /// <summary>
        /// Returns true if any blocked slot of this specialist on this date overlaps the requested
        /// time. Blocks store only a start, and each is treated as 30 minutes long.
        /// </summary>
        private async Task<bool> IsSlotBlocked(int departmentId, int specialistId, string date,
            string startTime, string endTime)
        {
            var start = TimeToMinutes(startTime);
            var end = TimeToMinutes(endTime);
            // Blocks are matched by department, specialist and date; a block set for another
            // department doesn't stop this one.
            var blocked = await _context.SlotBlockedSlots
                .Where(b => b.DepartmentId == departmentId && b.SpecialistId == specialistId && b.Date == date)
                .ToListAsync();
            // Example: block at 13:00 (780) and entry 12:45–13:15 (765–795): 780 < 795 and 810 >
            // 765, so it is blocked. Entry 13:30–14:00 (810–840): 810 > 810 is false, so it is
            // free.
            return blocked.Any(b =>
            {
                var s = TimeToMinutes(b.StartTime);
                return s < end && s + 30 > start; // блок считается 30-минутным
            });
        }

        /// <summary>
        /// Creates a schedule entry after the block check and the conflict check, then saves and
        /// audits it.
        /// </summary>
        [HttpPost("schedules")]
        public async Task<IActionResult> CreateSchedule([FromBody] ScheduleDto dto)
        {
            // The block check runs before FindConflict, so a blocked slot reports the block
            // message even if it also has a conflict.
            if (await IsSlotBlocked(dto.department_id, dto.specialist_id, dto.date,
                dto.start_time, dto.end_time))
                return Conflict(new { detail = "Слот заблокирован (обед / больничный / отпуск)" });
            var conflict = await FindConflict(dto, null);
            if (conflict != null) return Conflict(new { detail = conflict });
            // A status outside AllowedStatuses, or none, becomes "scheduled". payment_type
            // defaults to "gz" here, while procedures default to "oms".
            var e = new SlotScheduleEntry
            {
                DepartmentId = dto.department_id, Date = dto.date, StartTime = dto.start_time,
                EndTime = dto.end_time, SpecialistId = dto.specialist_id, ProcedureId = dto.procedure_id,
                PatientId = dto.patient_id, RoomId = dto.room_id,
                Status = AllowedStatuses.Contains(dto.status ?? "") ? dto.status! : "scheduled",
                PaymentType = dto.payment_type == "paid" ? "paid" : "gz",
                Notes = dto.notes, CreatedByUserId = CurrentUserId(),
                CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
            };
            _context.SlotScheduleEntries.Add(e);
            // The save comes before Audit so that the audit row gets the generated entry id.
            await _context.SaveChangesAsync();
            await Audit("create", "SlotScheduleEntry", e.Id, $"{e.Date} {e.StartTime}–{e.EndTime}");
            return Ok(ToJson(e));
        }

        /// <summary>
        /// Updates an entry through the same block and conflict checks as create, with the entry's
        /// own id excluded from the conflict query. No audit row is written.
        /// </summary>
        [HttpPut("schedules/{id}")]
        public async Task<IActionResult> UpdateSchedule(int id, [FromBody] ScheduleDto dto)
        {
            var e = await _context.SlotScheduleEntries.FindAsync(id);
            if (e == null) return NotFound(new { detail = "Запись не найдена" });
            // The department in the body is used for the block check but is never written to the
            // entry, so an entry keeps its original department.
            if (await IsSlotBlocked(dto.department_id, dto.specialist_id, dto.date,
                dto.start_time, dto.end_time))
                return Conflict(new { detail = "Слот заблокирован (обед / больничный / отпуск)" });
            var conflict = await FindConflict(dto, id);
            if (conflict != null) return Conflict(new { detail = conflict });
            // Date, times, specialist, procedure, patient and room are always replaced, so the
            // client must send the full entry, not just the changed fields.
            e.Date = dto.date; e.StartTime = dto.start_time; e.EndTime = dto.end_time;
            e.SpecialistId = dto.specialist_id; e.ProcedureId = dto.procedure_id;
            e.PatientId = dto.patient_id; e.RoomId = dto.room_id;
            // An unknown or missing status keeps the stored one instead of resetting it to
            // "scheduled" as create does.
            if (AllowedStatuses.Contains(dto.status ?? "")) e.Status = dto.status!;
            // A null payment_type keeps the stored value; any other value than "paid" becomes
            // "gz".
            if (dto.payment_type != null) e.PaymentType = dto.payment_type == "paid" ? "paid" : "gz";
            e.Notes = dto.notes; e.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return Ok(ToJson(e));
        }

        /// <summary>
        /// Deletes a single entry of any status and records its date and times in the audit log.
        /// </summary>
        [HttpDelete("schedules/{id}")]
        public async Task<IActionResult> DeleteSchedule(int id)
        {
            var e = await _context.SlotScheduleEntries.FindAsync(id);
            if (e == null) return NotFound(new { detail = "Запись не найдена" });
            _context.SlotScheduleEntries.Remove(e);
            await _context.SaveChangesAsync();
            await Audit("delete", "SlotScheduleEntry", id, $"{e.Date} {e.StartTime}–{e.EndTime}");
            return NoContent();
        }

        /// <summary>
        /// Body for create and update; the times must be "HH:mm" for the overlap and block checks
        /// to read them.
        /// </summary>
        public class ScheduleDto
        {
            public string date { get; set; } = string.Empty;
            public string start_time { get; set; } = string.Empty;
            public string end_time { get; set; } = string.Empty;
            public int department_id { get; set; }
            public int specialist_id { get; set; }
            public int procedure_id { get; set; }
            public int patient_id { get; set; }
            public int? room_id { get; set; }
            public string? status { get; set; }
            public string? payment_type { get; set; }
            public string? notes { get; set; }
        }

        // ─── НЕПРИЁМЫ (БЛОКИРОВКИ) ───────────────────────────────────────
        private static object ToJson(SlotBlockedSlot b) => new
        {
            b.Id, b.DepartmentId, b.SpecialistId, b.Date, b.StartTime, b.Reason, b.Note
        };

        /// <summary>
        /// Blocks for one department and date, ordered by start time as text.
        /// </summary>
        [HttpGet("blocked")]
        public async Task<IActionResult> GetBlocked([FromQuery] string date, [FromQuery] int department_id)
        {
            var list = await _context.SlotBlockedSlots
                .Where(b => b.DepartmentId == department_id && b.Date == date)
                .OrderBy(b => b.StartTime).ToListAsync();
            return Ok(list.Select(ToJson));
        }

        /// <summary>
        /// Adds many blocks in one request, skipping any that duplicate an existing block, and
        /// returns how many were new.
        /// </summary>
        [HttpPost("blocked")]
        public async Task<IActionResult> CreateBlocked([FromBody] List<BlockedSlotDto> dtos)
        {
            // A null or empty list is rejected with 400.
            if (dtos == null || dtos.Count == 0)
                return BadRequest(new { detail = "Пустой список блокировок" });
            int created = 0;
            foreach (var dto in dtos)
            {
                // Nothing is saved until the end of the loop, so the database check can't see
                // blocks added earlier in this same request. Checking Local as well catches a
                // duplicate within the list, e.g. two items for the same specialist at 13:00
                // produce one block.
                var exists = await _context.SlotBlockedSlots
                    .AnyAsync(b => b.DepartmentId == dto.department_id
                        && b.SpecialistId == dto.specialist_id
                        && b.Date == dto.date && b.StartTime == dto.start_time)
                    || _context.SlotBlockedSlots.Local.Any(b => b.DepartmentId == dto.department_id
                        && b.SpecialistId == dto.specialist_id && b.Date == dto.date && b.StartTime == dto.start_time);
                // Duplicates are skipped without error and only lower the created count.
                if (exists) continue;
                // A blank reason becomes "lunch"; there is no end time, since every block counts
                // as 30 minutes.
                _context.SlotBlockedSlots.Add(new SlotBlockedSlot
                {
                    DepartmentId = dto.department_id, SpecialistId = dto.specialist_id,
                    Date = dto.date, StartTime = dto.start_time,
                    Reason = string.IsNullOrWhiteSpace(dto.reason) ? "lunch" : dto.reason,
                    Note = dto.note, CreatedAt = DateTime.UtcNow
                });
                created++;
            }
            // One save for the whole list, so either all new blocks are stored or none are if the
            // save fails.
            await _context.SaveChangesAsync();
            return Ok(new { created });
        }

        /// <summary>
        /// Deletes one block; no audit row is written.
        /// </summary>
        [HttpDelete("blocked/{id}")]
        public async Task<IActionResult> DeleteBlocked(int id)
        {
            var b = await _context.SlotBlockedSlots.FindAsync(id);
            if (b == null) return NotFound(new { detail = "Блокировка не найдена" });
            _context.SlotBlockedSlots.Remove(b);
            await _context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// One block request. The key used against duplicates is department, specialist, date and
        /// start time.
        /// </summary>
        public class BlockedSlotDto
        {
            public int department_id { get; set; }
            public int specialist_id { get; set; }
            public string date { get; set; } = string.Empty;
            public string start_time { get; set; } = string.Empty;
            public string? reason { get; set; }
            public string? note { get; set; }
        }

        // ─── ЛИСТ ОЖИДАНИЯ ──────────────────────────────────────────────
        private static object ToJson(SlotWaitlistEntry w) => new
        {
            w.Id, w.DepartmentId, w.PatientId, w.ProcedureId, w.Priority, w.Notes
        };

        /// <summary>
        /// Highest priority first, and within the same priority the oldest entry first.
        /// </summary>
        [HttpGet("waitlist")]
        public async Task<IActionResult> GetWaitlist([FromQuery] int department_id)
        {
            var list = await _context.SlotWaitlistEntries
                .Where(w => w.DepartmentId == department_id)
                .OrderByDescending(w => w.Priority).ThenBy(w => w.CreatedAt)
                .ToListAsync();
            return Ok(list.Select(ToJson));
        }

        /// <summary>
        /// A waitlist request; the procedure is optional.
        /// </summary>
        public class WaitlistDto
        {
            public int department_id { get; set; }
            public int patient_id { get; set; }
            public int? procedure_id { get; set; }
            public int? priority { get; set; }
            public string? notes { get; set; }
        }

        /// <summary>
        /// Only the patient id is checked, for being positive; department and procedure are stored
        /// as sent.
        /// </summary>
        [HttpPost("waitlist")]
        public async Task<IActionResult> CreateWaitlist([FromBody] WaitlistDto dto)
        {
            if (dto.patient_id <= 0) return BadRequest(new { detail = "Выберите пациента" });
            // A priority that is null, zero or negative becomes 1, so 1 is the lowest priority
            // that can be stored.
            var w = new SlotWaitlistEntry
            {
                DepartmentId = dto.department_id, PatientId = dto.patient_id,
                ProcedureId = dto.procedure_id,
                Priority = dto.priority is > 0 ? dto.priority.Value : 1,
                Notes = dto.notes, CreatedAt = DateTime.UtcNow
            };
            _context.SlotWaitlistEntries.Add(w);
            await _context.SaveChangesAsync();
            return Ok(ToJson(w));
        }

        /// <summary>
        /// Removes one waitlist row; no audit row is written.
        /// </summary>
        [HttpDelete("waitlist/{id}")]
        public async Task<IActionResult> DeleteWaitlist(int id)
        {
            var w = await _context.SlotWaitlistEntries.FindAsync(id);
            if (w == null) return NotFound(new { detail = "Запись не найдена" });
            _context.SlotWaitlistEntries.Remove(w);
            await _context.SaveChangesAsync();
            return NoContent();
        }

        // ─── СИДЫ: стартовый справочник ──────────────────────────────────
        [HttpPost("seed")]
        public async Task<IActionResult> Seed()
        {
            // Counters for the response. Each of the four blocks below runs only if its department
            // has no rows of that kind yet, so calling seed again after it has run adds nothing.
            var (specCount, procCount) = (0, 0);

            // Спецы ГЗ
            if (!await _context.SlotSpecialists.AnyAsync(s => s.DepartmentId == 4))
            {
                // Tuples of (full name, position, group, sort order). The orders step in bands of
                // ten per group, so CreateSpecialist's group max + 1 rule appends new members
                // inside their band. Some rows are equipment or rooms rather than people, and the
                // same full name can appear twice with different positions.
                var gz = new[]
                {
                    ("Сорокина Н.Н.", "Невролог", "Комиссия 1-й этаж", 1),
                    ("Беляев П.Р.", "Ортопед", "Комиссия 1-й этаж", 2),
                    ("Лебедева Г.Н.", "Врач ЛФК", "Комиссия 1-й этаж", 3),
                    ("Орлов Р.Т.", "Невролог", "Комиссия 2-й этаж", 10),
                    ("Зайцев К.П.", "Ортопед", "Комиссия 2-й этаж", 11),
                    ("Громов Л.Н.", "Врач ЛФК", "Комиссия 2-й этаж", 12),
                    ("Соболева Р.К.", "Физиотерапевт", "Врачи специалисты", 20),
                    ("Лебедева Г.Н.", "КРИО/УВТ", "Врачи специалисты", 21),
                    ("Ершова Л.П.", "Врач УЗИ/терапевт", "Врачи специалисты", 22),
                    ("Гусева Н.Р.", "Рефлексотерапевт", "Врачи специалисты", 23),
                    ("Власов Г.Т.", "Психотерапевт/Психиатр", "Врачи специалисты", 24),
                    ("Комарова Л.Р.", "Зал №1", "ЛФК", 30),
                    ("Титова Н.П.", "Инструктор ЛФК", "ЛФК", 31),
                    ("Белова Р.Н.", "Инструктор ЛФК", "ЛФК", 32),
                    ("Лукин Г.П.", "Инструктор ЛФК", "ЛФК", 33),
                    ("Жукова Н.Л.", "Инструктор ЛФК", "ЛФК", 34),
                    ("Фомина Р.П.", "Инструктор ЛФК", "ЛФК", 35),
                    ("Павлов Н.Г.", "Зал №2", "ЛФК", 36),
                    ("Щукина Л.Н.", "Инструктор ЛФК", "ЛФК", 37),
                    ("Котова Р.Л.", "Инструктор ЛФК", "ЛФК", 38),
                    ("Баранова Н.К.", "Инструктор ЛФК", "ЛФК", 39),
                    ("Дьячкова Л.К.", "Инструктор ЛФК", "ЛФК", 40),
                    ("Кисть 2", "Kinetec", "Механотерапия Kinetec", 50),
                    ("Локоть 2", "Kinetec", "Механотерапия Kinetec", 51),
                    ("Плечо 2", "Kinetec", "Механотерапия Kinetec", 52),
                    ("Колено 1", "Kinetec", "Механотерапия Kinetec", 53),
                    ("Стопа 1", "Kinetec", "Механотерапия Kinetec", 54),
                    ("Горные лыжи", "Sky Tech Sport", "Sky Tech Sport", 55),
                    ("Сноуборд", "Sky Tech Sport", "Sky Tech Sport", 56),
                    ("Носов Р.Г.", "Зал №1", "Массаж", 60),
                    ("Рябов Н.Т.", "Массажист", "Массаж", 61),
                    ("Уткин Л.Р.", "Массажист", "Массаж", 62),
                    ("Кровать", "Массажное оборудование", "Массаж", 63),
                    ("Лимфа 1 в/к", "Лимфодренаж", "Массаж", 64),
                    ("Лимфа 2 в/к", "Лимфодренаж", "Массаж", 65),
                    ("Лимфа 1 н/к", "Лимфодренаж", "Массаж", 66),
                    ("Лимфа 2 н/к", "Лимфодренаж", "Массаж", 67),
                    ("Блинов Н.П.", "Зал №2", "Массаж", 68),
                    ("Субботин Г.Н.", "Массажист", "Массаж", 69),
                    ("Шилов Р.Т.", "Массажист", "Массаж", 70),
                    ("Стопы", "Массажное оборудование", "Массаж", 71),
                    ("Лимфа в/к", "Лимфодренаж (зал 2)", "Массаж", 72),
                    ("Лимфа н/к", "Лимфодренаж (зал 2)", "Массаж", 73),
                    ("Магнит №1 15 минут", "Зал №1", "Физиотерапия", 80),
                    ("Магнит №2 15 минут", "Магнитотерапия", "Физиотерапия", 81),
                    ("Вакуум-массаж", "Физиотерапия", "Физиотерапия", 82),
                    ("Интерференция/Галатея", "Физиотерапия", "Физиотерапия", 83),
                    ("Флюктуризация/СМТ/ДДТ", "Физиотерапия", "Физиотерапия", 84),
                    ("Лазер №1 15 минут", "Лазеротерапия", "Физиотерапия", 85),
                    ("Лазер №2 15 минут", "Лазеротерапия", "Физиотерапия", 86),
                    ("Фонофорез №1 15 минут", "Фонофорез", "Физиотерапия", 87),
                    ("Фонофорез №2 15 минут", "Фонофорез", "Физиотерапия", 88),
                    ("Дарсонваль №1 15 минут/Элгос", "Физиотерапия", "Физиотерапия", 89),
                };
                // The tuple is deconstructed into named parts; the values are only staged, and the
                // save happens once at the end of Seed.
                foreach (var (fio, pos, group, order) in gz)
                {
                    // Every seeded specialist of department 4 is active with color "#0d9488", the
                    // same default CreateSpecialist uses.
                    _context.SlotSpecialists.Add(new SlotSpecialist
                    {
                        DepartmentId = 4, FullName = fio, Position = pos, GroupName = group,
                        SortOrder = order, Color = "#0d9488", Status = "active", CreatedAt = DateTime.UtcNow
                    });
                    specCount++;
                }
            }

            // Процедуры ГЗ
            if (!await _context.SlotProcedures.AnyAsync(p => p.DepartmentId == 4))
            {
                // Tuples of (name, category, default duration in minutes).
                var gz = new[]
                {
                    ("Комиссия (ОК)", "commission", 30),
                    ("Приём невролога", "consultation", 20),
                    ("Приём ортопеда", "consultation", 20),
                    ("Приём врача ЛФК", "consultation", 20),
                    ("Приём физиотерапевта", "consultation", 20),
                    ("КРИО", "physiotherapy", 15),
                    ("УВТ", "physiotherapy", 20),
                    ("УЗИ", "diagnostic", 20),
                    ("УЗДС вен н/к", "diagnostic", 20),
                    ("Рефлексотерапия (иглы)", "therapy", 30),
                    ("Психотерапия", "therapy", 30),
                    ("ЛФК групповая", "therapy", 30),
                    ("ЛФК индивидуальная 30 мин", "therapy", 30),
                    ("ЛФК индивидуальная 15 мин", "therapy", 15),
                    ("Механотерапия Kinetec", "therapy", 30),
                    ("Sky Tech Sport", "therapy", 30),
                    ("Массаж 10 мин", "massage", 10),
                    ("Массаж 15 мин", "massage", 15),
                    ("Массаж 20 мин", "massage", 20),
                    ("Лимфодренаж в/к", "massage", 20),
                    ("Лимфодренаж н/к", "massage", 20),
                    ("Магнитотерапия 15 мин", "physiotherapy", 15),
                    ("Вакуум-массаж", "physiotherapy", 15),
                    ("Интерференция/Галатея", "physiotherapy", 15),
                    ("СМТ/ДДТ", "physiotherapy", 15),
                    ("Лазеротерапия 15 мин", "physiotherapy", 15),
                    ("Фонофорез 15 мин", "physiotherapy", 15),
                    ("Дарсонваль/Элгос", "physiotherapy", 15),
                    ("Флюктуризация", "physiotherapy", 15),
                };
                foreach (var (name, cat, dur) in gz)
                {
                    // Type is "commission" only for that category and "individual" for all others,
                    // so no seeded procedure allows staggered group overlaps (MaxParticipants 1).
                    _context.SlotProcedures.Add(new SlotProcedure
                    {
                        DepartmentId = 4, Name = name, Category = cat, DefaultDuration = dur,
                        Type = cat == "commission" ? "commission" : "individual",
                        PaymentType = "oms", MaxParticipants = 1, BackgroundColor = "#3498db",
                        IsActive = true, CreatedAt = DateTime.UtcNow
                    });
                    procCount++;
                }
            }

            // Спецы #3
            if (!await _context.SlotSpecialists.AnyAsync(s => s.DepartmentId == 3))
            {
                // Same (full name, position, group, sort order) tuples for department 3, again
                // with sort orders banded by group.
                var rehab = new[]
                {
                    ("Тарасов Павел Ильич", "Заведующий отделением, врач ортопед-травматолог", "ОК/ВК", 1),
                    ("Медведева Нина Павловна", "Врач ЛФК", "ОК/ВК", 2),
                    ("Кузнецова Галина Романовна", "Врач физиотерапевт", "ОК/ВК", 3),
                    ("Полякова Лидия Петровна", "Врач педиатр", "Врач педиатр", 10),
                    ("Магнитотерапия 5-20 мин", "Физиотерапия", "Физиотерапия", 20),
                    ("Лазеротерапия 3-5 мин/зона", "Физиотерапия", "Физиотерапия", 21),
                    ("Фонофорез 4-8 мин/зона", "Физиотерапия", "Физиотерапия", 22),
                    ("Биоптрон 5-10 мин/зона", "Физиотерапия", "Физиотерапия", 23),
                    ("Дарсонваль/Ультратон 3-7 мин", "Физиотерапия", "Физиотерапия", 24),
                    ("Электротоки (Элгос, СМТ, Гальвано) 7-8 мин", "Физиотерапия", "Физиотерапия", 25),
                    ("УФО 3 мин", "Физиотерапия", "Физиотерапия", 26),
                    ("Электрофорез 7-8 мин", "Физиотерапия", "Физиотерапия", 27),
                    ("УВЧ 5-8 мин", "Физиотерапия", "Физиотерапия", 28),
                    ("Соляная пещера 15-30 мин", "Физиотерапия", "Физиотерапия", 29),
                    ("Семёнова Раиса Ильинична", "Инструктор АФК", "ЛФК/АФК", 30),
                    ("Воронина Нина Глебовна", "Инструктор АФК", "ЛФК/АФК", 31),
                    ("Ковалёва Лидия Романовна", "Инструктор АФК", "ЛФК/АФК", 32),
                    ("Фролова Галина Павловна", "Инструктор АФК", "ЛФК/АФК", 33),
                    ("Вибротренажер", "Механотерапия", "Механотерапия", 40),
                    ("Беговая дорожка №1", "Механотерапия", "Механотерапия", 41),
                    ("Беговая дорожка №2", "Механотерапия", "Механотерапия", 42),
                    ("Беговая дорожка с подвесом", "Механотерапия", "Механотерапия", 43),
                    ("Мотомед №1", "Механотерапия", "Механотерапия", 44),
                    ("Мотомед №2", "Механотерапия", "Механотерапия", 45),
                    ("Мотомед №3", "Механотерапия", "Механотерапия", 46),
                    ("Велоэргометр", "Механотерапия", "Механотерапия", 47),
                    ("Девирта", "Механотерапия", "Механотерапия", 48),
                    ("Корвит", "Механотерапия", "Механотерапия", 49),
                    ("Гордеева Нина Ильинична", "Мед. сестра по массажу", "Массаж", 50),
                    ("Маслова Раиса Глебовна", "Мед. сестра по массажу", "Массаж", 51),
                    ("Андреев Роман Ильич", "Медицинский психолог", "Медицинский психолог", 60),
                    ("Егоров Павел Романович", "Медицинский психолог", "Медицинский психолог", 61),
                    ("Крылова Нина Глебовна", "Медицинский психолог", "Медицинский психолог", 62),
                    ("Соловьёв Глеб Павлович", "Медицинский психолог", "Медицинский психолог", 63),
                    ("Виноградов Илья Романович", "Медицинский психолог", "Медицинский психолог", 64),
                    ("Никитина Лидия Ильинична", "Логопед", "Логопед", 70),
                    ("Зиновьева Раиса Павловна", "Логопед", "Логопед", 71),
                    ("Тимофеева Галина Ильинична", "Логопед", "Логопед", 72),
                    ("Морозова Нина Романовна", "Логопед", "Логопед", 73),
                    ("Калинина Лидия Глебовна", "Логопед", "Логопед", 74),
                    ("Осипова Раиса Романовна", "Специалист по компл. реабил.", "Социально-бытовая реабилитация", 80),
                    ("Ефимова Галина Павловна", "Специалист по компл. реабил.", "Социально-бытовая реабилитация", 81),
                    ("Сергеева Нина Ильинична", "Учитель-дефектолог", "Дефектолог", 90),
                    ("Абрамова Лидия Павловна", "Учитель-дефектолог", "Дефектолог", 91),
                    ("Голубева Раиса Глебовна", "Учитель-дефектолог", "Дефектолог", 92),
                    ("Данилова Галина Ильинична", "Арт-терапия", "Дополнительно", 100),
                    ("Исаева Нина Павловна", "Гарденотерапия", "Дополнительно", 101),
                    ("Богданова Лидия Ильинична", "Музыкальная терапия", "Дополнительно", 102),
                    ("Пономарёва Раиса Павловна", "Сенсорная интеграция", "Дополнительно", 103),
                    ("Макарова Галина Глебовна", "Зав. отд./логопед", "Зондовый массаж", 110),
                };
                foreach (var (fio, pos, group, order) in rehab)
                {
                    // Department 3 specialists get the color "#6366f1" instead of the department 4
                    // color.
                    _context.SlotSpecialists.Add(new SlotSpecialist
                    {
                        DepartmentId = 3, FullName = fio, Position = pos, GroupName = group,
                        SortOrder = order, Color = "#6366f1", Status = "active", CreatedAt = DateTime.UtcNow
                    });
                    specCount++;
                }
            }

            // Процедуры #3
            if (!await _context.SlotProcedures.AnyAsync(p => p.DepartmentId == 3))
            {
                // (name, category, duration) tuples for department 3, written two per line.
                var rehab = new[]
                {
                    ("ОК/ВК", "commission", 30), ("Приём педиатра", "consultation", 20),
                    ("Магнитотерапия", "physiotherapy", 15), ("Лазеротерапия", "physiotherapy", 5),
                    ("Фонофорез", "physiotherapy", 8), ("Биоптрон", "physiotherapy", 10),
                    ("Дарсонваль/Ультратон", "physiotherapy", 7), ("Электротоки (Элгос/СМТ/Гальвано)", "physiotherapy", 8),
                    ("УФО", "physiotherapy", 3), ("Электрофорез", "physiotherapy", 8),
                    ("УВЧ", "physiotherapy", 8), ("Соляная пещера", "physiotherapy", 30),
                    ("АФК индивидуальная", "therapy", 30), ("АФК групповая", "therapy", 30),
                    ("Вибротренажер", "therapy", 15), ("Беговая дорожка", "therapy", 15),
                    ("Мотомед", "therapy", 15), ("Велоэргометр", "therapy", 15),
                    ("Девирта", "therapy", 15), ("Корвит", "therapy", 15),
                    ("Массаж", "massage", 20),
                    ("Занятие с психологом", "therapy", 30), ("Занятие с логопедом", "therapy", 30),
                    ("Социально-бытовая реабилитация", "therapy", 30), ("Занятие с дефектологом", "therapy", 30),
                    ("Арт-терапия", "therapy", 30), ("Гарденотерапия", "therapy", 30),
                    ("Музыкальная терапия", "therapy", 30), ("Сенсорная интеграция", "therapy", 30),
                    ("Зондовый массаж", "massage", 20),
                };
                foreach (var (name, cat, dur) in rehab)
                {
                    // Built the same way as the department 4 procedures, except for the background
                    // color.
                    _context.SlotProcedures.Add(new SlotProcedure
                    {
                        DepartmentId = 3, Name = name, Category = cat, DefaultDuration = dur,
                        Type = cat == "commission" ? "commission" : "individual",
                        PaymentType = "oms", MaxParticipants = 1, BackgroundColor = "#6366f1",
                        IsActive = true, CreatedAt = DateTime.UtcNow
                    });
                    procCount++;
                }
            }

            // One save stores everything staged above; no audit row is written for seeding.
            await _context.SaveChangesAsync();
            // The counts report what this call added, so a repeated call returns zeros.
            return Ok(new { detail = "Seed complete", specialists_added = specCount, procedures_added = procCount });
        }

        // ─── КОПИРОВАНИЕ ДНЯ ─────────────────────────────────────────────
        public class CopyDayDto
        {
            /// <summary>
            /// Department whose schedule is copied; source and target days must belong to it.
            /// </summary>
            public int department_id { get; set; }
            /// <summary>
            /// Source day, matched exactly against the stored date string.
            /// </summary>
            public string date_from { get; set; } = string.Empty;
            /// <summary>
            /// Target day, which may already have entries; those are kept and copies are fitted
            /// around them.
            /// </summary>
            public string date_to { get; set; } = string.Empty;
        }

        /// <summary>
        /// Copies one day's blocked slots and non-cancelled entries to another day of the same
        /// department. It skips anything that would clash with what is already on the target day,
        /// and it tags the copied entries with a batch id that CopyUndo can remove.
        /// </summary>
        [HttpPost("schedules/copy-day")]
        public async Task<IActionResult> CopyDay([FromBody] CopyDayDto dto)
        {
            // Only blank dates are rejected; the same date for source and target is not, and then
            // every entry clashes with itself and is skipped.
            if (string.IsNullOrWhiteSpace(dto.date_from) || string.IsNullOrWhiteSpace(dto.date_to))
                return BadRequest(new { detail = "Укажите даты" });

            // Ordered by start time so that, when copies compete for a slot, earlier entries are
            // placed first.
            var source = await _context.SlotScheduleEntries
                .Where(e => e.DepartmentId == dto.department_id && e.Date == dto.date_from && e.Status != "cancelled")
                .OrderBy(e => e.StartTime).ToListAsync();
            // Cancelled target entries are ignored, just as FindConflict ignores them.
            var target = await _context.SlotScheduleEntries
                .Where(e => e.DepartmentId == dto.department_id && e.Date == dto.date_to && e.Status != "cancelled")
                .ToListAsync();
            var blockedSource = await _context.SlotBlockedSlots
                .Where(b => b.DepartmentId == dto.department_id && b.Date == dto.date_from).ToListAsync();
            var blockedTarget = await _context.SlotBlockedSlots
                .Where(b => b.DepartmentId == dto.department_id && b.Date == dto.date_to).ToListAsync();

            // Blocks are copied before entries, so an entry whose copied block now covers its time
            // on the target day is skipped below.
            int blockedCopied = 0;
            foreach (var b in blockedSource)
            {
                // A block is a duplicate when the same specialist already has a block at the same
                // start on the target day.
                if (blockedTarget.Any(x => x.SpecialistId == b.SpecialistId && x.StartTime == b.StartTime)) continue;
                var nb = new SlotBlockedSlot
                {
                    DepartmentId = b.DepartmentId, SpecialistId = b.SpecialistId, Date = dto.date_to,
                    StartTime = b.StartTime, Reason = b.Reason, Note = b.Note,
                    CreatedAt = DateTime.UtcNow
                };
                _context.SlotBlockedSlots.Add(nb);
                // Adding the new block to blockedTarget makes a repeated block in the source count
                // as a duplicate too, and lets the entry checks see it.
                blockedTarget.Add(nb);
                blockedCopied++;
            }

            // Counts source entries per (specialist, start time). This caps how many entries the
            // target may hold for that key, so copying never makes a shared slot larger than it
            // was on the source day.
            var maxBySpec = source.GroupBy(e => new { e.SpecialistId, e.StartTime })
                .ToDictionary(g => g.Key, g => g.Count());
            // The same count on the target day before copying; it is updated as copies are added.
            var loadBySpec = target.GroupBy(e => new { e.SpecialistId, e.StartTime })
                .ToDictionary(g => g.Key, g => g.Count());

            // One GUID per call, stored in CopyBatch on every copied entry, so CopyUndo can find
            // exactly this run's entries.
            var batch = Guid.NewGuid().ToString();
            int copied = 0, skipped = 0;

            foreach (var s in source)
            {
                var start = TimeToMinutes(s.StartTime);
                var end = TimeToMinutes(s.EndTime);

                // Skips the entry if the same patient already has an overlapping target entry;
                // copies already made count too, because they are added to target.
                if (target.Any(e => e.PatientId == s.PatientId
                    && TimeToMinutes(e.StartTime) < end && TimeToMinutes(e.EndTime) > start))
                { skipped++; continue; }

                // Same 30-minute block rule as IsSlotBlocked, checked against blocks that were
                // already there plus those just copied.
                if (blockedTarget.Any(b => b.SpecialistId == s.SpecialistId
                    && TimeToMinutes(b.StartTime) < end && TimeToMinutes(b.StartTime) + 30 > start))
                { skipped++; continue; }

                // Пересечение у специалиста с другим началом — по правилам FindConflict
                var overlappingSpec = target.Where(e => e.SpecialistId == s.SpecialistId
                    && TimeToMinutes(e.StartTime) < end && TimeToMinutes(e.EndTime) > start).ToList();
                // The group rules apply only when some overlapping entry starts at a different
                // time; entries that all share the start time are handled by the per-slot cap
                // below.
                if (overlappingSpec.Any(e => e.StartTime != s.StartTime))
                {
                    // Looks up the procedure once per entry that reaches this point; after the
                    // first load, FindAsync returns the tracked entity without another query.
                    var max = (await _context.SlotProcedures.FindAsync(s.ProcedureId))?.MaxParticipants ?? 1;
                    // Skipped if the procedure allows one participant, if any overlapping entry
                    // uses another procedure, or if the overlap already reaches the limit; e.g.
                    // max 3 with three overlaps means skip.
                    if (max <= 1 || overlappingSpec.Any(e => e.ProcedureId != s.ProcedureId) || overlappingSpec.Count >= max)
                    { skipped++; continue; }
                }

                // Built from the same property names and types as the keys above, so the anonymous
                // types match and the dictionary lookups find them.
                var key = new { s.SpecialistId, s.StartTime };
                // Every source entry's key was counted above, so this indexer can't miss.
                var maxPerSlot = maxBySpec[key];
                var currentLoad = loadBySpec.GetValueOrDefault(key, 0);
                // Example: the source has 3 entries for a specialist at 09:00 and the target
                // already has 2, so one more is copied and the other two are skipped.
                if (currentLoad >= maxPerSlot) { skipped++; continue; }
                loadBySpec[key] = currentLoad + 1;

                // Copies always start as "scheduled", whatever their source status, and keep the
                // payment type, room and notes.
                var copy = new SlotScheduleEntry
                {
                    DepartmentId = s.DepartmentId, Date = dto.date_to,
                    StartTime = s.StartTime, EndTime = s.EndTime,
                    SpecialistId = s.SpecialistId, ProcedureId = s.ProcedureId,
                    PatientId = s.PatientId, RoomId = s.RoomId,
                    Status = "scheduled", PaymentType = s.PaymentType,
                    CopyBatch = batch, Notes = s.Notes,
                    CreatedByUserId = CurrentUserId(),
                    CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
                };
                _context.SlotScheduleEntries.Add(copy);
                // Adding the copy to target lets later source entries see it in their patient and
                // specialist overlap checks.
                target.Add(copy);
                copied++;
            }

            // All copied blocks and entries are written in one save before the audit row.
            await _context.SaveChangesAsync();
            await Audit("copy-day", "SlotScheduleEntry", 0,
                $"{dto.date_from} -> {dto.date_to}: copied={copied}, skipped={skipped}, blocked={blockedCopied}, batch={batch}");
            // The batch id is returned so that the client can call copy-undo with it.
            return Ok(new { copied, skipped, blocked_copied = blockedCopied, batch });
        }

        /// <summary>
        /// Deletes every entry carrying this batch id, whatever its date, department or later
        /// edits. Blocks copied in the same run have no batch id and stay.
        /// </summary>
        [HttpDelete("schedules/copy-undo/{batch}")]
        public async Task<IActionResult> CopyUndo(string batch)
        {
            var items = await _context.SlotScheduleEntries.Where(e => e.CopyBatch == batch).ToListAsync();
            // An unknown batch returns zero without writing an audit row.
            if (items.Count == 0) return Ok(new { deleted = 0 });
            _context.SlotScheduleEntries.RemoveRange(items);
            await _context.SaveChangesAsync();
            await Audit("copy-undo", "SlotScheduleEntry", 0, $"batch={batch}: deleted={items.Count}");
            return Ok(new { deleted = items.Count });
        }

        /// <summary>
        /// Deletes every entry of the department in the inclusive date range, cancelled ones
        /// included; blocked slots and waitlist rows are untouched.
        /// </summary>
        [HttpDelete("schedules/day")]
        public async Task<IActionResult> ClearDay([FromQuery] string date, [FromQuery] int department_id, [FromQuery] string? date_to = null)
        {
            // Without date_to only the single day is cleared; "schedules/day" is a literal route,
            // so it doesn't clash with the {id} delete.
            var to = string.IsNullOrWhiteSpace(date_to) ? date : date_to!;
            var items = await _context.SlotScheduleEntries
                .Where(e => e.DepartmentId == department_id && string.Compare(e.Date, date) >= 0 && string.Compare(e.Date, to) <= 0)
                .ToListAsync();
            if (items.Count == 0) return Ok(new { deleted = 0 });
            _context.SlotScheduleEntries.RemoveRange(items);
            await _context.SaveChangesAsync();
            await Audit("clear-day", "SlotScheduleEntry", 0, $"{date}..{to} dept={department_id}: deleted={items.Count}");
            return Ok(new { deleted = items.Count });
        }

        // ─── ПЕЧАТЬ ПАЦИЕНТА ─────────────────────────────────────────────
        [HttpGet("schedules/patient-print")]
        public async Task<IActionResult> PatientPrint(
            [FromQuery] int patient_id, [FromQuery] string date_from,
            [FromQuery] string date_to, [FromQuery] int department_id)
        {
            // Non-cancelled entries of one patient in the inclusive date range, in date then
            // start-time order, ready for printing.
            var entries = await _context.SlotScheduleEntries
                .Where(e => e.DepartmentId == department_id && e.PatientId == patient_id
                    && e.Status != "cancelled"
                    && string.Compare(e.Date, date_from) >= 0 && string.Compare(e.Date, date_to) <= 0)
                .OrderBy(e => e.Date).ThenBy(e => e.StartTime).ToListAsync();

            // Distinct ids are collected so that each related table is read with one query instead
            // of one query per entry.
            var specIds = entries.Select(e => e.SpecialistId).Distinct().ToList();
            var procIds = entries.Select(e => e.ProcedureId).Distinct().ToList();
            // Only entries that have a room add an id; entries whose room was cleared by
            // DeleteRoom print without one.
            var roomIds = entries.Where(e => e.RoomId.HasValue).Select(e => e.RoomId!.Value).Distinct().ToList();

            var specs = await _context.SlotSpecialists
                .Where(s => specIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id);
            var procs = await _context.SlotProcedures
                .Where(p => procIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
            var rooms = await _context.SlotRooms
                .Where(r => roomIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id);

            // A specialist or procedure that no longer exists prints as an empty string; a missing
            // room prints as null. The `null as string` gives the conditional a string type.
            var result = entries.Select(e => new
            {
                e.Id, e.Date, e.StartTime, e.EndTime,
                specialist_name = specs.GetValueOrDefault(e.SpecialistId)?.FullName ?? "",
                procedure_name = procs.GetValueOrDefault(e.ProcedureId)?.Name ?? "",
                room_name = e.RoomId != null && rooms.TryGetValue(e.RoomId.Value, out var r) ? r.Name : null as string,
                e.Status, e.Notes
            });

            return Ok(result);
        }

        // ─── ПЕЧАТЬ: ЕЖЕДНЕВНЫЙ СПИСОК ПАЦИЕНТОВ ────────────────────────
        [HttpGet("schedules/daily-list")]
        public async Task<IActionResult> DailyList(
            [FromQuery] string date, [FromQuery] int department_id)
        {
            // The day's non-cancelled entries in start-time order; the per-patient procedure lists
            // below keep this order.
            var entries = await _context.SlotScheduleEntries
                .Where(e => e.DepartmentId == department_id && e.Date == date
                    && e.Status != "cancelled")
                .OrderBy(e => e.StartTime).ToListAsync();

            // Only patients with at least one entry that day appear in the list.
            var patientIds = entries.Select(e => e.PatientId).Distinct().ToList();
            var patients = await _context.SlotPatients
                .Where(p => patientIds.Contains(p.Id)).ToListAsync();

            var specIds = entries.Select(e => e.SpecialistId).Distinct().ToList();
            var specs = await _context.SlotSpecialists
                .Where(s => specIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id);
            var procIds = entries.Select(e => e.ProcedureId).Distinct().ToList();
            var procs = await _context.SlotProcedures
                .Where(p => procIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

            // данные авто ГЗ-клиента подтягиваются из CRM по метке notes="gz:ID"
            var gzIds = patients.Where(p => p.Notes != null && p.Notes.StartsWith("gz:"))
                .Select(p => int.TryParse(p.Notes!.Substring(3), out var g) ? g : 0)
                .Where(g => g > 0).ToList();
            // Maps a client id to its car make and plate, read from Clients in one query for all
            // the labelled patients.
            var cars = await _context.Clients.Where(c => gzIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => new { c.CarMake, c.CarPlate });

            var result = patients.Select(p =>
            {
                var procedures = entries.Where(e => e.PatientId == p.Id).Select(e => new {
                    start = e.StartTime, end = e.EndTime,
                    proc = procs.GetValueOrDefault(e.ProcedureId)?.Name ?? "",
                    spec = specs.GetValueOrDefault(e.SpecialistId)?.FullName ?? ""
                }).ToList();

                // Patients without a "gz:" label, or whose client row is missing, get null car
                // fields.
                string? carMake = null, carPlate = null;
                // ГЗ-пациент: подтягиваем данные авто из CRM
                if (p.Notes != null && p.Notes.StartsWith("gz:") &&
                    int.TryParse(p.Notes.Substring(3), out var gzId) && cars.TryGetValue(gzId, out var carInfo))
                {
                    carMake = carInfo.CarMake;
                    carPlate = carInfo.CarPlate;
                }

                // One row per patient with phone, car data and that day's procedures; the list is
                // sorted by full name rather than by first appointment.
                return new { p.Id, full_name = p.FullName, phone = p.Phone, car_make = carMake, car_plate = carPlate, procedures };
            }).OrderBy(p => p.full_name).ToList();

            return Ok(result);
        }
    }
}
