/*
 * Exposes authorized endpoints for document templates: a filtered list, create, update, delete,
 * and a DOCX file upload per template. Every action first asks PermissionService for a permission
 * flag, then reads role, user id and department from the caller's claims. Callers whose role is
 * admin (case-insensitive) can change only their own department's templates, and in the list they
 * also see templates with no department. Each change is saved first, then written to the audit log
 * by a second save that records the action and a JSON snapshot. Template kinds are reduced to act
 * or contract before they are stored or filtered.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;
using System.Security.Claims;
using System.Text.Json;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class TemplatesController(AppDbContext context, PermissionService perm) : ControllerBase
{
    private readonly AppDbContext _context = context;
    private readonly PermissionService _perm = perm;

    /// <summary>
    /// Reads the claims without failing: a missing role becomes an empty string, a missing or
    /// non-numeric user id becomes 0, and a missing or non-numeric department_id claim becomes
    /// null.
    /// </summary>
    private (string Role, int UserId, int? DepartmentId) GetCurrentUserInfo()
    {
        var role = User.FindFirst(ClaimTypes.Role)?.Value ?? "";
        var userIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var userId = int.TryParse(userIdStr, out var uid) ? uid : 0;
        var deptStr = User.FindFirst("department_id")?.Value;
        int? deptId = int.TryParse(deptStr, out var d) ? d : null;
        return (role, userId, deptId);
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<DocumentTemplateDto>>> GetTemplates(
        [FromQuery] int? departmentId, [FromQuery] string? kind)
    {
        // Reading is allowed with either the view-templates or the create-contracts permission;
        // otherwise the request ends with 403.
        if (!await _perm.Can(p => p.TemplatesView || p.ContractsCreate)) return Forbid();
        var (currentRole, currentUserId, currentDeptId) = GetCurrentUserInfo();

        var query = _context.DocumentTemplates.Include(t => t.Department).AsQueryable();

        // For an admin with a department claim, only shared templates (no department) and that
        // department's templates stay visible; other roles see all templates.
        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase) && currentDeptId != null)
        {
            query = query.Where(t => t.DepartmentId == null || t.DepartmentId == currentDeptId.Value);
        }

        // Filters combine with AND, so an admin of department 3 who asks for departmentId=5 gets
        // an empty list, while departmentId=3 drops the shared ones.
        if (departmentId != null)
        {
            query = query.Where(t => t.DepartmentId == departmentId.Value);
        }

        if (!string.IsNullOrWhiteSpace(kind))
        {
            // The filter value is normalized like stored values, so kind=Act matches act and any
            // other non-blank value, e.g. kind=foo, matches contract.
            var k = NormalizeKind(kind);
            query = query.Where(t => t.Kind == k);
        }

        // The projection runs in the database; HasDocx is true when a DOCX path is stored, and the
        // department name is null for shared templates.
        var docs = await query
            .OrderBy(t => t.Name)
            .Select(t => new DocumentTemplateDto(
                t.Id,
                t.Name,
                t.DepartmentId,
                t.Department != null ? t.Department.Name : null,
                t.HtmlContent,
                !string.IsNullOrEmpty(t.DocxFilePath),
                t.CreatedAt,
                t.UpdatedAt,
                t.Kind))
            .ToListAsync();

        return docs;
    }

    [HttpPost]
    public async Task<ActionResult<DocumentTemplateDto>> CreateTemplate(CreateDocumentTemplateDto dto)
    {
        if (!await _perm.Can(p => p.TemplatesEdit)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            return BadRequest("Название обязательно");
        }
        if (string.IsNullOrWhiteSpace(dto.HtmlContent))
        {
            return BadRequest("Шаблон пустой");
        }
        // An admin must name exactly their own department, so an admin cannot create a shared
        // template; other roles may create shared templates or templates for any existing
        // department.
        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase)
            && (dto.DepartmentId == null || dto.DepartmentId != currentDeptId))
        {
            return BadRequest("Вы можете создавать шаблоны только для своего отделения");
        }
        // Rejects a department id with no matching row before anything is inserted.
        if (dto.DepartmentId != null && !await _context.Departments.AnyAsync(d => d.Id == dto.DepartmentId.Value))
        {
            return BadRequest("Отделение не найдено");
        }

        var tpl = new DocumentTemplate
        {
            Name = dto.Name.Trim(),
            DepartmentId = dto.DepartmentId,
            HtmlContent = dto.HtmlContent,
            Kind = NormalizeKind(dto.Kind),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
        _context.DocumentTemplates.Add(tpl);
        // Saving first lets the database assign tpl.Id, which the audit entry then uses; the audit
        // stores the request as sent, untrimmed.
        await _context.SaveChangesAsync();
        await Audit(tpl.Id, "create", JsonSerializer.Serialize(dto));

        // The department name is read separately because the new entity has no loaded Department
        // navigation.
        var deptName = dto.DepartmentId != null
            ? await _context.Departments.Where(d => d.Id == dto.DepartmentId.Value).Select(d => d.Name).FirstOrDefaultAsync()
            : null;
        return new DocumentTemplateDto(
            tpl.Id,
            tpl.Name,
            tpl.DepartmentId,
            deptName,
            tpl.HtmlContent,
            !string.IsNullOrEmpty(tpl.DocxFilePath),
            tpl.CreatedAt,
            tpl.UpdatedAt,
            tpl.Kind);
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<DocumentTemplateDto>> UpdateTemplate(int id, UpdateDocumentTemplateDto dto)
    {
        if (!await _perm.Can(p => p.TemplatesEdit)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        var tpl = await _context.DocumentTemplates.Include(t => t.Department).FirstOrDefaultAsync(t => t.Id == id);
        if (tpl == null)
        {
            return NotFound();
        }
        // An admin may change only a template already in their department and must keep it in that
        // department.
        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase))
        {
            if (tpl.DepartmentId != currentDeptId)
            {
                return BadRequest("Вы можете редактировать только шаблоны своего отделения");
            }
            if (dto.DepartmentId != currentDeptId)
            {
                return BadRequest("Нельзя перенести шаблон в другое отделение");
            }
        }
        if (dto.DepartmentId != null && !await _context.Departments.AnyAsync(d => d.Id == dto.DepartmentId.Value))
        {
            return BadRequest("Отделение не найдено");
        }

        // Snapshot of the stored values before any change, kept for the audit entry next to the
        // incoming request.
        var before = new DocumentTemplateDto(
            tpl.Id,
            tpl.Name,
            tpl.DepartmentId,
            tpl.Department?.Name,
            tpl.HtmlContent,
            !string.IsNullOrEmpty(tpl.DocxFilePath),
            tpl.CreatedAt,
            tpl.UpdatedAt,
            tpl.Kind);

        // Name and department are always overwritten, while empty HTML or a blank kind leaves the
        // stored value unchanged.
        tpl.Name = dto.Name.Trim();
        tpl.DepartmentId = dto.DepartmentId;
        if (!string.IsNullOrEmpty(dto.HtmlContent))
        {
            tpl.HtmlContent = dto.HtmlContent;
        }
        if (!string.IsNullOrWhiteSpace(dto.Kind))
        {
            tpl.Kind = NormalizeKind(dto.Kind);
        }
        tpl.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        await Audit(tpl.Id, "update", JsonSerializer.Serialize(new { before, after = dto }));

        // The name is looked up by the current DepartmentId rather than taken from the navigation
        // loaded before the change.
        var deptName = tpl.DepartmentId != null
            ? await _context.Departments.Where(d => d.Id == tpl.DepartmentId.Value).Select(d => d.Name).FirstOrDefaultAsync()
            : null;
        return new DocumentTemplateDto(
            tpl.Id,
            tpl.Name,
            tpl.DepartmentId,
            deptName,
            tpl.HtmlContent,
            !string.IsNullOrEmpty(tpl.DocxFilePath),
            tpl.CreatedAt,
            tpl.UpdatedAt,
            tpl.Kind);
    }

    [HttpDelete("{id}")]
    public async Task<ActionResult> DeleteTemplate(int id)
    {
        if (!await _perm.Can(p => p.TemplatesEdit)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        var tpl = await _context.DocumentTemplates.FindAsync(id);
        if (tpl == null)
        {
            return NotFound();
        }
        // Same department rule as updates: an admin can delete only templates whose department
        // equals their own.
        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase)
            && tpl.DepartmentId != currentDeptId)
        {
            return BadRequest("Вы можете удалять только шаблоны своего отделения");
        }
        _context.DocumentTemplates.Remove(tpl);
        await _context.SaveChangesAsync();

        // The removed entity's fields are still in memory, so the audit can record its id, name
        // and department after the delete is saved.
        await Audit(id, "delete", JsonSerializer.Serialize(new { tpl.Id, tpl.Name, tpl.DepartmentId }));
        return NoContent();
    }

    // DOCX-файл шаблона (templates/template_{id}.docx): по нему договор рендерится в DOCX и PDF
    [HttpPost("{id}/docx")]
    public async Task<IActionResult> UploadDocx(int id, IFormFile file)
    {
        if (!await _perm.Can(p => p.TemplatesEdit)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        var tpl = await _context.DocumentTemplates.FindAsync(id);
        if (tpl == null) return NotFound();
        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase) && tpl.DepartmentId != currentDeptId)
            return BadRequest("Вы можете редактировать только шаблоны своего отделения");
        // Rejects a missing or zero-length upload and any file name not ending in .docx, compared
        // case-insensitively.
        if (file == null || file.Length == 0) return BadRequest("Файл не выбран");
        if (!file.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) return BadRequest("Допустимы только файлы .docx");

        // Files go to a templates folder under the process's current directory, which is created
        // on first use.
        var dir = Path.Combine(Directory.GetCurrentDirectory(), "templates");
        Directory.CreateDirectory(dir);
        // The stored path is relative and derived from the id, e.g. template_12.docx, so a new
        // upload replaces the previous file through FileMode.Create.
        tpl.DocxFilePath = $"template_{tpl.Id}.docx";
        await using (var fs = new FileStream(Path.Combine(dir, tpl.DocxFilePath), FileMode.Create))
        {
            await file.CopyToAsync(fs);
        }
        // The file is fully written and closed before the new path and UpdatedAt are saved.
        tpl.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        await Audit(tpl.Id, "upload_docx", JsonSerializer.Serialize(new { FileName = file.FileName }));
        return Ok(new { Message = "Файл шаблона загружен", tpl.Id, HasDocx = true });
    }

    /// <summary>Тип документа шаблона; всё, кроме act, считается договором.</summary>
    private static string NormalizeKind(string? kind) =>
        string.Equals(kind?.Trim(), "act", StringComparison.OrdinalIgnoreCase) ? "act" : "contract";

    /// <summary>
    /// Writes one audit row for a template action in its own save, after the main change has
    /// already been saved.
    /// </summary>
    private async Task Audit(int entityId, string action, string diffJson)
    {
        var userIdStr = User.FindFirstValue(ClaimTypes.NameIdentifier);
        int? userId = int.TryParse(userIdStr, out var uid) ? uid : null;
        // Only an id that parses and matches an existing user is kept as the actor; otherwise the
        // row is stored with a null actor.
        if (userId != null)
        {
            var exists = await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value);
            if (!exists) userId = null;
        }
        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = userId,
            Action = action,
            Entity = "template",
            EntityId = entityId,
            DiffJson = diffJson,
        });
        await _context.SaveChangesAsync();
    }
}
