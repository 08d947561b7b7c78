/*
 * Handles create, read, update and delete for department blacklist entries, and moves an entry
 * into the commission list. Any authenticated user can read, while create, update, delete and the
 * move need the superadmin, admin or head role. Responses go through the shared ToDto mapper after
 * each save. The move builds a commission entry from the blacklist fields and removes the source
 * entry in the same save.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/blacklist")]
public class BlacklistController : ControllerBase
{
    private readonly AppDbContext _context;

    public BlacklistController(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Maps each field one to one. The list, create and update responses all use it, so they share
    /// one shape.
    /// </summary>
    private static BlacklistEntryDto ToDto(BlacklistEntry b) => new(
        b.Id, b.DepartmentId, b.ClientId, b.FullName, b.BirthDate, b.Phone,
        b.DisabilityGroup, b.Reason, b.Comment, b.CreatedAt);

    [HttpGet("department/{departmentId}")]
    public async Task<IActionResult> GetByDepartment(int departmentId)
    {
        // Newest entries come first. An unknown department gives an empty list, not a 404.
        var list = await _context.BlacklistEntries
            .Where(b => b.DepartmentId == departmentId)
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync();
        return Ok(list.Select(ToDto));
    }

    [HttpPost]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Create([FromBody] CreateBlacklistEntryDto dto)
    {
        var entry = new BlacklistEntry
        {
            DepartmentId = dto.DepartmentId,
            ClientId = dto.ClientId,
            FullName = (dto.FullName ?? "").Trim(),
            BirthDate = dto.BirthDate,
            Phone = dto.Phone,
            DisabilityGroup = dto.DisabilityGroup,
            Reason = dto.Reason,
            Comment = dto.Comment,
            CreatedAt = DateTime.UtcNow
        };
        _context.BlacklistEntries.Add(entry);
        await _context.SaveChangesAsync();
        // ToDto runs after SaveChangesAsync, so the response shows the entity as it is after
        // saving.
        return Ok(ToDto(entry));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateBlacklistEntryDto dto)
    {
        var entry = await _context.BlacklistEntries.FindAsync(id);
        if (entry is null) return NotFound();

        // DepartmentId and CreatedAt are not touched here, even though the DTO carries a
        // DepartmentId, so an update never moves an entry to another department.
        entry.ClientId = dto.ClientId;
        entry.FullName = (dto.FullName ?? "").Trim();
        entry.BirthDate = dto.BirthDate;
        entry.Phone = dto.Phone;
        entry.DisabilityGroup = dto.DisabilityGroup;
        entry.Reason = dto.Reason;
        entry.Comment = dto.Comment;
        await _context.SaveChangesAsync();
        return Ok(ToDto(entry));
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Delete(int id)
    {
        var entry = await _context.BlacklistEntries.FindAsync(id);
        if (entry is null) return NotFound();
        _context.BlacklistEntries.Remove(entry);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPost("{id}/to-commission")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> ToCommission(int id)
    {
        var entry = await _context.BlacklistEntries.FindAsync(id);
        if (entry is null) return NotFound();
        // The new commission entry starts at the "selection" stage with both timestamps set to
        // now. Reason is not copied over.
        var commission = new CommissionEntry
        {
            DepartmentId = entry.DepartmentId,
            Stage = "selection",
            ClientId = entry.ClientId,
            FullName = entry.FullName,
            BirthDate = entry.BirthDate,
            DisabilityGroup = entry.DisabilityGroup,
            Phone = entry.Phone,
            Comment = entry.Comment,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _context.CommissionEntries.Add(commission);
        // The insert and the removal go through one SaveChangesAsync, which EF Core runs in a
        // single transaction by default, so both take effect or neither does.
        _context.BlacklistEntries.Remove(entry);
        await _context.SaveChangesAsync();
        // The DTO is built after saving, so it shows the stored commission entry. Fields not
        // copied from the blacklist entry hold whatever values the new entity has.
        return Ok(new CommissionEntryDto(
            commission.Id, commission.DepartmentId, commission.SlotId, commission.Stage, commission.ClientId,
            commission.Date, commission.Time, commission.FullName, commission.BirthDate, commission.DisabilityGroup, commission.Phone,
            commission.RegistrationAddress, commission.PrimaryOrRepeat, commission.Diagnosis, commission.EmployeeFullName,
            commission.CrmBitrixStatus, commission.GbuApprovalStatus, commission.IpraStatus, commission.CommissionStatus, commission.Comment, commission.Confirmed,
            commission.Status, commission.StatusComment, commission.StatusChangedAt, commission.PromotedFromId, commission.PromotedToId,
            commission.CreatedAt, commission.UpdatedAt));
    }
}
