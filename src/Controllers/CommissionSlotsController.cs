/*
 * Exposes HTTP endpoints to list, create, update and delete commission slots through the EF Core
 * context. Reads need any signed-in caller, while writes need the superadmin or admin role. Create
 * and Update normalize input the same way: the name is trimmed, the type is coerced to "medical"
 * or "selection", a blank group name or times becomes null, and a non-positive interval becomes
 * 30. Responses carry a CommissionSlotDto built by ToDto rather than the entity.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Route("api/commission-slots")]
[Authorize]
public class CommissionSlotsController : ControllerBase
{
    private readonly AppDbContext _context;

    public CommissionSlotsController(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Copies fields one to one into the DTO; CreatedAt is not included.
    /// </summary>
    private static CommissionSlotDto ToDto(CommissionSlot s) => new(
        s.Id, s.DepartmentId, s.Name, s.Type, s.GroupName,
        s.WorkStart, s.WorkEnd, s.IntervalMinutes, s.Times,
        s.IsActive, s.SortOrder);

    [HttpGet("department/{departmentId}")]
    public async Task<IActionResult> GetByDepartment(int departmentId)
    {
        // Sorts by SortOrder, with Name breaking ties. An unknown department gives an empty list
        // with 200, not NotFound.
        var items = await _context.CommissionSlots
            .Where(s => s.DepartmentId == departmentId)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Name)
            .ToListAsync();
        return Ok(items.Select(ToDto));
    }

    [HttpPost]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> Create([FromBody] CreateCommissionSlotDto dto)
    {
        var slot = new CommissionSlot
        {
            DepartmentId = dto.DepartmentId,
            Name = (dto.Name ?? "").Trim(),
            Type = dto.Type == "medical" ? "medical" : "selection",
            GroupName = string.IsNullOrWhiteSpace(dto.GroupName) ? null : dto.GroupName.Trim(),
            WorkStart = dto.WorkStart,
            WorkEnd = dto.WorkEnd,
            IntervalMinutes = dto.IntervalMinutes <= 0 ? 30 : dto.IntervalMinutes,
            Times = string.IsNullOrWhiteSpace(dto.Times) ? null : dto.Times.Trim(),
            IsActive = dto.IsActive,
            SortOrder = dto.SortOrder,
            CreatedAt = DateTime.UtcNow,
        };
        _context.CommissionSlots.Add(slot);
        await _context.SaveChangesAsync();
        // Mapped after SaveChangesAsync, so values written back on save appear in the response.
        return Ok(ToDto(slot));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateCommissionSlotDto dto)
    {
        // DepartmentId from the body is not applied here, so a slot keeps its department and its
        // CreatedAt.
        var slot = await _context.CommissionSlots.FindAsync(id);
        if (slot == null) return NotFound();
        slot.Name = (dto.Name ?? "").Trim();
        slot.Type = dto.Type == "medical" ? "medical" : "selection";
        slot.GroupName = string.IsNullOrWhiteSpace(dto.GroupName) ? null : dto.GroupName.Trim();
        slot.WorkStart = dto.WorkStart;
        slot.WorkEnd = dto.WorkEnd;
        slot.IntervalMinutes = dto.IntervalMinutes <= 0 ? 30 : dto.IntervalMinutes;
        slot.Times = string.IsNullOrWhiteSpace(dto.Times) ? null : dto.Times.Trim();
        slot.IsActive = dto.IsActive;
        slot.SortOrder = dto.SortOrder;
        await _context.SaveChangesAsync();
        return Ok(ToDto(slot));
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> Delete(int id)
    {
        // A missing id returns 404; otherwise the row is removed and 204 is returned.
        var slot = await _context.CommissionSlots.FindAsync(id);
        if (slot == null) return NotFound();
        _context.CommissionSlots.Remove(slot);
        await _context.SaveChangesAsync();
        return NoContent();
    }
}
