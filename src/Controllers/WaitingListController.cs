/*
 * Keeps a department's waiting list behind an HTTP API. Any signed-in user can read it, and only
 * the superadmin, admin and head roles can change it. Every action works through the injected
 * AppDbContext, and responses use the WaitingListEntryDto shape built by ToDto. Moving an entry to
 * the commission copies its fields into a new CommissionEntry at the "selection" stage and removes
 * the waiting-list row in the same save.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers;

[Authorize]
[ApiController]
[Route("api/waiting-list")]
public class WaitingListController : ControllerBase
{
    private readonly AppDbContext _context;

    public WaitingListController(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Copies every stored field, including Id and CreatedAt, so the response matches the row as it
    /// is held.
    /// </summary>
    private static WaitingListEntryDto ToDto(WaitingListEntry w) =>
        new(w.Id, w.DepartmentId, w.ClientId, w.FullName, w.BirthDate, w.Phone, w.DisabilityGroup, w.Diagnosis, w.Comment, w.CreatedAt);

    [HttpGet("department/{departmentId}")]
    public async Task<IActionResult> GetByDepartment(int departmentId)
    {
        var items = await _context.WaitingListEntries
            .Where(w => w.DepartmentId == departmentId)
            .OrderByDescending(w => w.CreatedAt)
            .ToListAsync();
        // A department with no entries, or one that does not exist, gives 200 with an empty array
        // rather than 404.
        return Ok(items.Select(ToDto));
    }

    [HttpPost]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Create([FromBody] CreateWaitingListEntryDto dto)
    {
        var w = new WaitingListEntry
        {
            DepartmentId = dto.DepartmentId,
            ClientId = dto.ClientId,
            FullName = (dto.FullName ?? "").Trim(),
            BirthDate = dto.BirthDate,
            Phone = dto.Phone,
            DisabilityGroup = dto.DisabilityGroup,
            Diagnosis = dto.Diagnosis,
            Comment = dto.Comment,
            CreatedAt = DateTime.UtcNow
        };
        _context.WaitingListEntries.Add(w);
        await _context.SaveChangesAsync();
        // The DTO is built after the save so that it carries the key the database generated.
        return Ok(ToDto(w));
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateWaitingListEntryDto dto)
    {
        var w = await _context.WaitingListEntries.FindAsync(id);
        if (w == null) return NotFound();
        // Each editable field is overwritten with the body's value, nulls included. DepartmentId
        // and CreatedAt are left unchanged, so this call cannot move an entry to another
        // department.
        w.ClientId = dto.ClientId;
        w.FullName = (dto.FullName ?? "").Trim();
        w.BirthDate = dto.BirthDate;
        w.Phone = dto.Phone;
        w.DisabilityGroup = dto.DisabilityGroup;
        w.Diagnosis = dto.Diagnosis;
        w.Comment = dto.Comment;
        await _context.SaveChangesAsync();
        return Ok(ToDto(w));
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> Delete(int id)
    {
        var w = await _context.WaitingListEntries.FindAsync(id);
        if (w == null) return NotFound();
        _context.WaitingListEntries.Remove(w);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPost("{id}/to-commission")]
    [Authorize(Roles = "superadmin,admin,head")]
    public async Task<IActionResult> ToCommission(int id)
    {
        var w = await _context.WaitingListEntries.FindAsync(id);
        if (w == null) return NotFound();
        // Fields that a waiting-list entry lacks, such as slot, date, time and the status fields,
        // keep their defaults on the new commission entry.
        var entry = new CommissionEntry
        {
            DepartmentId = w.DepartmentId,
            Stage = "selection",
            ClientId = w.ClientId,
            FullName = w.FullName,
            BirthDate = w.BirthDate,
            DisabilityGroup = w.DisabilityGroup,
            Phone = w.Phone,
            Diagnosis = w.Diagnosis,
            Comment = w.Comment,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _context.CommissionEntries.Add(entry);
        _context.WaitingListEntries.Remove(w);
        // One save commits both the insert and the delete, so the person does not end up on both
        // lists.
        await _context.SaveChangesAsync();
        return Ok(new CommissionEntryDto(entry.Id, entry.DepartmentId, entry.SlotId, entry.Stage, entry.ClientId, entry.Date, entry.Time,
            entry.FullName, entry.BirthDate, entry.DisabilityGroup, entry.Phone, entry.RegistrationAddress, entry.PrimaryOrRepeat, entry.Diagnosis,
            entry.EmployeeFullName, entry.CrmBitrixStatus, entry.GbuApprovalStatus, entry.IpraStatus, entry.CommissionStatus, entry.Comment,
            entry.Confirmed, entry.Status, entry.StatusComment, entry.StatusChangedAt, entry.PromotedFromId, entry.PromotedToId, entry.CreatedAt, entry.UpdatedAt));
    }
}
