/*
 * ASP.NET Core controller that lists, adds and removes commission slot blocks stored through
 * AppDbContext. Listing filters by department and an optional inclusive date range, then sorts by
 * date and then time. Creation returns the stored record instead of inserting when one already
 * matches the slot, date and time. Only superadmin, admin and head may create or delete, while any
 * authenticated user may read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers
{
    /// <summary>
    /// Блокировки слотов ПВК:
    /// дата отменена решением комиссии → admin добавляет сюда запись.
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/commission-blocked-slots")]
    public class CommissionBlockedSlotsController : ControllerBase
    {
        private readonly AppDbContext _context;
        public CommissionBlockedSlotsController(AppDbContext context) { _context = context; }

        /// <summary>
        /// Builds the response shape used by every endpoint, which leaves out CreatedAt.
        /// </summary>
        private static object ToJson(CommissionBlockedSlot b) => new
        {
            b.Id, b.DepartmentId, b.SlotId, b.Date, b.Time, b.Reason, b.Note
        };

        /// <summary>Блокировки по комиссии и опционально по диапазону дат (from/to включительно).</summary>
        [HttpGet("department/{departmentId}")]
        public async Task<IActionResult> GetByDepartment(int departmentId,
            [FromQuery] string? from, [FromQuery] string? to)
        {
            var q = _context.CommissionBlockedSlots.Where(b => b.DepartmentId == departmentId);
            // Dates are stored and compared as strings, so the range filter and the later ordering
            // are only correct when all dates share one fixed-width, zero-padded year-month-day
            // format.
            if (!string.IsNullOrWhiteSpace(from)) q = q.Where(b => string.Compare(b.Date, from) >= 0);
            if (!string.IsNullOrWhiteSpace(to)) q = q.Where(b => string.Compare(b.Date, to) <= 0);
            var list = await q.OrderBy(b => b.Date).ThenBy(b => b.Time).ToListAsync();
            return Ok(list.Select(ToJson));
        }

        public record BlockedSlotDto(int DepartmentId, int SlotId, string Date, string Time,
            string? Reason, string? Note);

        /// <summary>Добавить блокировку (идемпотентно: один слот — одна запись).</summary>
        [HttpPost]
        [Authorize(Roles = "superadmin,admin,head")]
        public async Task<IActionResult> Create([FromBody] BlockedSlotDto dto)
        {
            // Only slot, date and time are required here, and DepartmentId is stored as given.
            if (dto.SlotId <= 0 || string.IsNullOrWhiteSpace(dto.Date) || string.IsNullOrWhiteSpace(dto.Time))
                return BadRequest(new { message = "Не указаны комиссия / дата / время" });

            // A duplicate is matched on slot, date and time regardless of department. A repeated
            // call returns the existing record with 200 and does not change its Reason or Note.
            var exists = await _context.CommissionBlockedSlots
                .AnyAsync(b => b.SlotId == dto.SlotId && b.Date == dto.Date && b.Time == dto.Time);
            if (exists)
            {
                var existing = await _context.CommissionBlockedSlots
                    .FirstAsync(b => b.SlotId == dto.SlotId && b.Date == dto.Date && b.Time == dto.Time);
                return Ok(ToJson(existing));
            }

            var b = new CommissionBlockedSlot
            {
                DepartmentId = dto.DepartmentId,
                SlotId = dto.SlotId,
                Date = dto.Date,
                Time = dto.Time,
                Reason = string.IsNullOrWhiteSpace(dto.Reason) ? "other" : dto.Reason!,
                Note = dto.Note,
                CreatedAt = DateTime.UtcNow
            };
            _context.CommissionBlockedSlots.Add(b);
            await _context.SaveChangesAsync();
            return Ok(ToJson(b));
        }

        /// <summary>Снять блокировку.</summary>
        [HttpDelete("{id}")]
        [Authorize(Roles = "superadmin,admin,head")]
        public async Task<IActionResult> Delete(int id)
        {
            // Looks the block up by primary key. A missing id returns 404, and a successful
            // removal returns 204 with no body.
            var b = await _context.CommissionBlockedSlots.FindAsync(id);
            if (b == null) return NotFound(new { message = "Блокировка не найдена" });
            _context.CommissionBlockedSlots.Remove(b);
            await _context.SaveChangesAsync();
            return NoContent();
        }
    }
}
