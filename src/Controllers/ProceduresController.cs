/*
 * Exposes REST endpoints for listing, creating, renaming, deleting and reordering procedures that
 * belong to a department. Any authenticated user can list; every write needs the superadmin or
 * admin role. Each write loads or adds the entity on the request's context and commits with one
 * SaveChangesAsync call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ProceduresController : ControllerBase
{
    private readonly AppDbContext _context;

    public ProceduresController(AppDbContext context) => _context = context;

    [HttpGet("department/{departmentId}")]
    public async Task<IActionResult> GetByDepartment(int departmentId)
    {
        // Ties on SortOrder fall back to alphabetical Name, and an unknown department yields an
        // empty list rather than 404.
        var procedures = await _context.Procedures
            .Where(p => p.DepartmentId == departmentId)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.SortOrder, p.DepartmentId })
            .ToListAsync();
        return Ok(procedures);
    }

    [HttpPost]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> Create([FromBody] CreateProcedureDto dto)
    {
        // A null Name makes Trim throw before anything is saved.
        var procedure = new Procedure { DepartmentId = dto.DepartmentId, Name = dto.Name.Trim(), SortOrder = dto.SortOrder, CreatedAt = DateTime.UtcNow };
        _context.Procedures.Add(procedure);
        await _context.SaveChangesAsync();
        // The Location header points at the department's list route, since there is no
        // single-procedure GET.
        return CreatedAtAction(nameof(GetByDepartment), new { departmentId = dto.DepartmentId }, new { procedure.Id, procedure.Name, procedure.SortOrder, procedure.DepartmentId });
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> Update(int id, [FromBody] CreateProcedureDto dto)
    {
        var procedure = await _context.Procedures.FindAsync(id);
        if (procedure == null) return NotFound();
        // DepartmentId from the body is ignored here, so a procedure never moves to another
        // department.
        procedure.Name = dto.Name.Trim();
        procedure.SortOrder = dto.SortOrder;
        await _context.SaveChangesAsync();
        return Ok(new { procedure.Id, procedure.Name, procedure.SortOrder, procedure.DepartmentId });
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> Delete(int id)
    {
        var procedure = await _context.Procedures.FindAsync(id);
        if (procedure == null) return NotFound();
        _context.Procedures.Remove(procedure);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// The literal "reorder" segment outranks the "{id}" template, so this route is not taken as an
    /// Update.
    /// </summary>
    [HttpPut("reorder")]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> Reorder([FromBody] List<ReorderDto> items)
    {
        // Unknown ids are skipped silently; every found change is committed together by the single
        // save below.
        foreach (var item in items)
        {
            var p = await _context.Procedures.FindAsync(item.Id);
            if (p != null) p.SortOrder = item.SortOrder;
        }
        await _context.SaveChangesAsync();
        return Ok(new { message = "Порядок обновлён" });
    }
}

public record CreateProcedureDto(int DepartmentId, string Name, int SortOrder);
public record ReorderDto(int Id, int SortOrder);
