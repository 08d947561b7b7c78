/*
 * Exposes HTTP endpoints that list, create, update and delete departments and their signers. Reads
 * need only an authenticated user, while every change needs the superadmin role. Reads project
 * rows straight into DTOs without tracking. Writes load or build tracked entities, trim text,
 * store blank optional text as null, save, and then record the change through the private Audit
 * helper. Each write saves twice: first the entity, so a generated id is available, then the audit
 * row inside Audit. Department routes and signer creation sit under the controller route, while
 * the other signer routes use absolute /api/signers paths.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// ApiController makes model-binding and validation failures return 400 before an action runs, and
/// binds the DTO parameters from the request body.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class DepartmentsController : ControllerBase
{
    /// <summary>
    /// The one context per request serves both the entity changes and the audit rows written by
    /// Audit.
    /// </summary>
    private readonly AppDbContext _context;

    public DepartmentsController(AppDbContext context)
    {
        _context = context;
    }

    // -------------------
    // GET список отделений (любой авторизованный)
    // -------------------
    [Authorize]
    [HttpGet]
    public async Task<ActionResult<IEnumerable<DepartmentDto>>> GetDepartments()
    {
        // Departments come back ordered by name, each with its signers ordered by full name, and
        // the whole query runs as one database query; a department without signers gets an empty
        // list.
        var list = await _context.Departments
            .AsNoTracking()
            .Include(d => d.Signers)
            .OrderBy(d => d.Name)
            .Select(d => new DepartmentDto(
                d.Id,
                d.Name,
                d.Code,
                d.CreatedAt,
                d.Signers
                    .OrderBy(s => s.FullName)
                    .Select(s => new SignerDto(
                        s.Id,
                        s.DepartmentId,
                        s.FullName,
                        s.Position,
                        s.PowerOfAttorneyNumber,
                        s.PowerOfAttorneyDate,
                        s.CreatedAt))
                    .ToList()))
            .ToListAsync();

        return list;
    }

    [Authorize]
    [HttpGet("/api/signers")]
    public async Task<ActionResult<IEnumerable<SignerDto>>> GetAllSigners([FromQuery] int? departmentId)
    {
        // AsQueryable types q as IQueryable so the optional Where below can be reassigned to it.
        var q = _context.Signers
            .AsNoTracking()
            .Include(s => s.Department)
            .AsQueryable();

        // Without departmentId every signer is returned; an id with no signers yields an empty
        // list, not 404.
        if (departmentId.HasValue)
            q = q.Where(s => s.DepartmentId == departmentId.Value);

        var list = await q
            .OrderBy(s => s.FullName)
            .Select(s => new SignerDto(
                s.Id,
                s.DepartmentId,
                s.FullName,
                s.Position,
                s.PowerOfAttorneyNumber,
                s.PowerOfAttorneyDate,
                s.CreatedAt))
            .ToListAsync();

        return list;
    }

    // -------------------
    // CREATE отделение
    // -------------------
    [Authorize(Roles = "superadmin")]
    [HttpPost]
    public async Task<ActionResult<DepartmentDto>> CreateDepartment(CreateDepartmentDto dto)
    {
        // Only Name is required; Code is optional, so " A1 " becomes "A1" and "   " becomes null.
        if (string.IsNullOrWhiteSpace(dto.Name))
            return BadRequest("Название обязательно");

        var dep = new Department
        {
            Name = dto.Name.Trim(),
            Code = string.IsNullOrWhiteSpace(dto.Code) ? null : dto.Code.Trim()
        };

        _context.Departments.Add(dep);
        // Saving first assigns dep.Id, which both the audit entry and the response need.
        await _context.SaveChangesAsync();

        // The audit stores the request exactly as sent, before trimming.
        await Audit(dep.Id, "create", JsonSerializer.Serialize(dto));

        // A new department cannot yet have signers, so an empty array is returned.
        return new DepartmentDto(
            dep.Id,
            dep.Name,
            dep.Code,
            dep.CreatedAt,
            Array.Empty<SignerDto>());
    }

    // -------------------
    // UPDATE отделение
    // -------------------
    [Authorize(Roles = "superadmin")]
    [HttpPut("{id}")]
    public async Task<ActionResult<DepartmentDto>> UpdateDepartment(int id, UpdateDepartmentDto dto)
    {
        // Signers are loaded with the tracked department because the response lists them.
        var dep = await _context.Departments
            .Include(d => d.Signers)
            .FirstOrDefaultAsync(d => d.Id == id);

        if (dep == null) return NotFound();

        // The snapshot holds Id and Name only; Code is not kept for the audit.
        var before = new { dep.Id, dep.Name };

        dep.Name = dto.Name.Trim();
        dep.Code = string.IsNullOrWhiteSpace(dto.Code) ? null : dto.Code.Trim();

        await _context.SaveChangesAsync();

        // The audit diff pairs the earlier snapshot with the raw request body.
        var diff = new { before, update = dto };
        await Audit(dep.Id, "update", JsonSerializer.Serialize(diff));

        var signers = dep.Signers
            .OrderBy(s => s.FullName)
            .Select(s => new SignerDto(
                s.Id,
                s.DepartmentId,
                s.FullName,
                s.Position,
                s.PowerOfAttorneyNumber,
                s.PowerOfAttorneyDate,
                s.CreatedAt))
            .ToList();

        return new DepartmentDto(
            dep.Id,
            dep.Name,
            dep.Code,
            dep.CreatedAt,
            signers);
    }

    // -------------------
    // DELETE отделение
    // -------------------
    [Authorize(Roles = "superadmin")]
    [HttpDelete("{id}")]
    public async Task<ActionResult> DeleteDepartment(int id)
    {
        // FindAsync looks up by primary key and may return an entity the context already tracks.
        var dep = await _context.Departments.FindAsync(id);
        if (dep == null) return NotFound();

        // Deletion is refused while signers or templates still point at the department. Signers
        // are checked first, so a department with both gets the signers message.
        var hasSigners = await _context.Signers.AnyAsync(s => s.DepartmentId == id);
        if (hasSigners)
            return BadRequest("Нельзя удалить отделение с подписантами");

        var hasTemplates = await _context.DocumentTemplates.AnyAsync(t => t.DepartmentId == id);
        if (hasTemplates)
            return BadRequest("Нельзя удалить отделение с шаблонами");

        _context.Departments.Remove(dep);
        await _context.SaveChangesAsync();

        // The removed entity still holds its values in memory, so they can be logged after the
        // save.
        await Audit(id, "delete", JsonSerializer.Serialize(new { dep.Id, dep.Name }));

        return NoContent();
    }

    // -------------------
    // CREATE подписант для отделения
    // -------------------
    [Authorize(Roles = "superadmin")]
    [HttpPost("{departmentId}/signers")]
    public async Task<ActionResult<SignerDto>> CreateSigner(int departmentId, CreateSignerDto dto)
    {
        // A missing department gives 404 because its id is part of the route.
        var depExists = await _context.Departments.AnyAsync(d => d.Id == departmentId);
        if (!depExists) return NotFound("Отделение не найдено");

        // The route id overrides the body's DepartmentId. Because `with` makes a copy, the audit
        // logs the corrected value.
        if (dto.DepartmentId != departmentId)
            dto = dto with { DepartmentId = departmentId };

        // Validation runs after the override, so the department check happens first.
        if (string.IsNullOrWhiteSpace(dto.FullName) || string.IsNullOrWhiteSpace(dto.Position))
            return BadRequest("ФИО и должность обязательны");

        var signer = new Signer
        {
            DepartmentId = dto.DepartmentId,
            FullName = dto.FullName.Trim(),
            Position = dto.Position.Trim(),
            PowerOfAttorneyNumber = string.IsNullOrWhiteSpace(dto.PowerOfAttorneyNumber) ? null : dto.PowerOfAttorneyNumber.Trim(),
            PowerOfAttorneyDate = dto.PowerOfAttorneyDate
        };

        _context.Signers.Add(signer);
        await _context.SaveChangesAsync();

        // The entity argument marks this row as a signer, not the default department.
        await Audit(signer.Id, "create", JsonSerializer.Serialize(dto), "signer");

        return new SignerDto(
            signer.Id,
            signer.DepartmentId,
            signer.FullName,
            signer.Position,
            signer.PowerOfAttorneyNumber,
            signer.PowerOfAttorneyDate,
            signer.CreatedAt);
    }

    // -------------------
    // UPDATE подписант
    // -------------------
    [Authorize(Roles = "superadmin")]
    [HttpPut("/api/signers/{id}")]
    public async Task<ActionResult<SignerDto>> UpdateSigner(int id, UpdateSignerDto dto)
    {
        var signer = await _context.Signers.FindAsync(id);
        if (signer == null) return NotFound();

        // The body may name a different department, which moves the signer. An unknown department
        // gives 400, since 404 here means the signer itself.
        var depExists = await _context.Departments.AnyAsync(d => d.Id == dto.DepartmentId);
        if (!depExists) return BadRequest("Отделение не найдено");

        // The snapshot is taken before any field is changed, so the audit shows the old values.
        var before = new SignerDto(
            signer.Id,
            signer.DepartmentId,
            signer.FullName,
            signer.Position,
            signer.PowerOfAttorneyNumber,
            signer.PowerOfAttorneyDate,
            signer.CreatedAt);

        signer.DepartmentId = dto.DepartmentId;
        signer.FullName = dto.FullName.Trim();
        signer.Position = dto.Position.Trim();
        signer.PowerOfAttorneyNumber = string.IsNullOrWhiteSpace(dto.PowerOfAttorneyNumber) ? null : dto.PowerOfAttorneyNumber.Trim();
        signer.PowerOfAttorneyDate = dto.PowerOfAttorneyDate;

        await _context.SaveChangesAsync();

        var diff = new { before, update = dto };
        await Audit(signer.Id, "update", JsonSerializer.Serialize(diff), "signer");

        return new SignerDto(
            signer.Id,
            signer.DepartmentId,
            signer.FullName,
            signer.Position,
            signer.PowerOfAttorneyNumber,
            signer.PowerOfAttorneyDate,
            signer.CreatedAt);
    }

    // -------------------
    // DELETE подписант
    // -------------------
    [Authorize(Roles = "superadmin")]
    [HttpDelete("/api/signers/{id}")]
    public async Task<ActionResult> DeleteSigner(int id)
    {
        var signer = await _context.Signers.FindAsync(id);
        if (signer == null) return NotFound();

        _context.Signers.Remove(signer);
        await _context.SaveChangesAsync();

        // The id comes from the route, and the logged fields are read from the removed entity.
        await Audit(id, "delete", JsonSerializer.Serialize(new { signer.Id, signer.DepartmentId, signer.FullName }), "signer");

        return NoContent();
    }

    // -------------------
    // Audit helper
    // -------------------
    private async Task Audit(int entityId, string action, string diffJson, string entity = "department")
    {
        // The actor is taken from the NameIdentifier claim. A missing or non-numeric claim leaves
        // userId null.
        var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        int? userId = int.TryParse(userIdClaim, out var parsed) ? parsed : null;

        if (userId.HasValue)
        {
            // A parsed id with no matching user row is dropped, so claim "17" with no user 17 is
            // logged with a null ActorUserId.
            var exists = await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value);
            if (!exists) userId = null;
        }

        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = userId,
            Action = action,
            Entity = entity,
            EntityId = entityId,
            DiffJson = diffJson
        });

        // A separate save is needed because the caller already committed its own change before
        // calling Audit.
        await _context.SaveChangesAsync();
    }
}
