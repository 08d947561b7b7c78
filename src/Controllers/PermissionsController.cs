/*
 * Serves HTTP endpoints that read and manage the per-role permission rows in RolePermissionsSet.
 * Reads only need an authenticated caller, except the full list, which needs the superadmin role
 * claim. Create, update and delete first ask PermissionService whether the caller holds the
 * PermissionsEdit flag. Each of these saves the role change, then adds an AuditLog row with the
 * acting user's id and saves again, so the audit row gets the role's Id from the first save. Role
 * names are trimmed and lower-cased before lookup, and the four built-in names cannot be created,
 * relabelled or deleted.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// The class-level attribute makes every action require an authenticated caller, and individual
/// actions add a role claim check or the PermissionsEdit check on top.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class PermissionsController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly PermissionService _perm;

    public PermissionsController(AppDbContext context, PermissionService perm)
    {
        _context = context;
        _perm = perm;
    }

    /// <summary>
    /// Only callers with the superadmin role claim may list every permission row, including all
    /// flags, sorted by role name.
    /// </summary>
    [HttpGet]
    [Authorize(Roles = "superadmin")]
    public async Task<ActionResult<IEnumerable<RolePermissions>>> GetAll()
    {
        var rolesFromDb = await _context.RolePermissionsSet
            .OrderBy(rp => rp.Role)
            .ToListAsync();
        return rolesFromDb;
    }

    /// <summary>
    /// Список ролей для выпадающего списка при создании пользователя.
    /// </summary>
    [HttpGet("roles")]
    public async Task<ActionResult<IEnumerable<object>>> GetRoles()
    {
        // Only role and label are projected, without permission flags, so any signed-in user can
        // fill the role dropdown.
        var roles = await _context.RolePermissionsSet
            .OrderBy(rp => rp.Role)
            .Select(rp => new { role = rp.Role, label = rp.Label })
            .ToListAsync();
        // The anonymous-type list is recast to List<object> so it fits the declared
        // ActionResult<IEnumerable<object>> return type.
        return roles.Cast<object>().ToList();
    }

    [HttpGet("mine")]
    [Authorize]
    public async Task<ActionResult<RolePermissions>> GetMine()
    {
        // A missing role claim becomes an empty string, which the next check turns into a 401.
        var role = User.FindFirst(ClaimTypes.Role)?.Value ?? "";
        if (string.IsNullOrEmpty(role))
            return Unauthorized();

        var permissions = await _context.RolePermissionsSet
            .FirstOrDefaultAsync(r => r.Role == role);
        return permissions!;
    }

    [HttpPost]
    public async Task<ActionResult<RolePermissions>> Create([FromBody] CreateRoleDto dto)
    {
        // The caller's own permissions are tested through PermissionService, and the action
        // answers 403 unless PermissionsEdit is granted.
        if (!await _perm.Can(p => p.PermissionsEdit)) return Forbid();

        // The system name is normalised before validation, so " Sales_Team " becomes "sales_team".
        var role = (dto.Role ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(role)) return BadRequest("Укажите системное имя роли");
        // The pattern needs a leading letter plus 1 to 19 letters, digits or underscores, giving 2
        // to 20 characters, so "a" and "1abc" fail and "a1" passes.
        if (!System.Text.RegularExpressions.Regex.IsMatch(role, @"^[a-z][a-z0-9_]{1,19}$"))
            return BadRequest("Имя роли: латинские буквы/цифры/подчёркивание, 2–20 символов, начинается с буквы");
        if (BuiltInRoles.Contains(role))
            return BadRequest("Это имя зарезервировано");
        // The uniqueness check runs on the normalised name, so "Sales" and "sales" clash.
        if (await _context.RolePermissionsSet.AnyAsync(r => r.Role == role))
            return BadRequest("Роль с таким именем уже существует");

        // A new role starts with every flag false, and its label falls back to the system name
        // when left blank.
        var rp = new RolePermissions
        {
            Role = role,
            Label = string.IsNullOrWhiteSpace(dto.Label) ? role : dto.Label.Trim(),
            ClientsView = false, ClientsCreate = false, ClientsEdit = false, ClientsDelete = false,
            ContractsView = false, ContractsCreate = false, ContractsEdit = false, ContractsDelete = false,
            RouteSheetsView = false, RouteSheetsCreate = false, RouteSheetsEdit = false, RouteSheetsDelete = false,
            SelletorView = false, SelletorCreate = false, SelletorEdit = false, SelletorDelete = false,
            TemplatesView = false, TemplatesEdit = false, SettingsView = false,
            UsersView = false, UsersEdit = false,
            AuditView = false, BackupsView = false, BackupsManage = false, PermissionsEdit = false,
            DataCorrection = false,
            UpdatedAt = DateTime.UtcNow,
        };
        _context.RolePermissionsSet.Add(rp);
        // This first save assigns rp.Id, which the audit entry below records.
        await _context.SaveChangesAsync();

        var actorIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // The actor id stays null when the NameIdentifier claim is missing or not an integer.
        int? actorId = int.TryParse(actorIdStr, out var aid) ? aid : null;
        // The diff stores dto.Label as sent, not the trimmed or defaulted label.
        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = actorId, Action = "create_role", Entity = "role_permissions", EntityId = rp.Id,
            DiffJson = System.Text.Json.JsonSerializer.Serialize(new { role, label = dto.Label }),
        });
        await _context.SaveChangesAsync();

        return rp;
    }

    /// <summary>Встроенные роли — только переопределяются (права), в режиме создания их нельзя занять.</summary>
    private static readonly HashSet<string> BuiltInRoles = new(StringComparer.OrdinalIgnoreCase)
        { "superadmin", "admin", "head", "employee" };

    [HttpPut("{role}")]
    public async Task<ActionResult<RolePermissions>> Update(string role, [FromBody] RolePermissionsDto dto)
    {
        if (!await _perm.Can(p => p.PermissionsEdit)) return Forbid();

        // The route value is normalised the same way as in Create, so "Admin" finds the "admin"
        // row.
        role = role.Trim().ToLowerInvariant();
        var rp = await _context.RolePermissionsSet
            .FirstOrDefaultAsync(r => r.Role == role);

        if (rp == null)
            return NotFound("Права для роли не найдены");

        // Every flag is overwritten from the DTO, so a request works as a full replacement of the
        // role's rights, not a partial patch.
        rp.ClientsView = dto.ClientsView;
        rp.ClientsCreate = dto.ClientsCreate;
        rp.ClientsEdit = dto.ClientsEdit;
        rp.ClientsDelete = dto.ClientsDelete;
        rp.ContractsView = dto.ContractsView;
        rp.ContractsCreate = dto.ContractsCreate;
        rp.ContractsEdit = dto.ContractsEdit;
        rp.ContractsDelete = dto.ContractsDelete;
        rp.RouteSheetsView = dto.RouteSheetsView;
        rp.RouteSheetsCreate = dto.RouteSheetsCreate;
        rp.RouteSheetsEdit = dto.RouteSheetsEdit;
        rp.RouteSheetsDelete = dto.RouteSheetsDelete;
        rp.SelletorView = dto.SelletorView;
        rp.SelletorCreate = dto.SelletorCreate;
        rp.SelletorEdit = dto.SelletorEdit;
        rp.SelletorDelete = dto.SelletorDelete;
        rp.TemplatesView = dto.TemplatesView;
        rp.TemplatesEdit = dto.TemplatesEdit;
        rp.SettingsView = dto.SettingsView;
        rp.UsersView = dto.UsersView;
        rp.UsersEdit = dto.UsersEdit;
        rp.AuditView = dto.AuditView;
        rp.BackupsView = dto.BackupsView;
        rp.BackupsManage = dto.BackupsManage;
        rp.PermissionsEdit = dto.PermissionsEdit;
        rp.DataCorrection = dto.DataCorrection;
        // Название роли переименовывается; системное имя поля (role) — нет (иначе отвалятся users.role).
        if (!string.IsNullOrWhiteSpace(dto.Label) && !BuiltInRoles.Contains(role))
            rp.Label = dto.Label.Trim();
        // The timestamp is refreshed on every update, even when no value changed.
        rp.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        var actorIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        int? actorId = int.TryParse(actorIdStr, out var aid) ? aid : null;
        // The whole incoming DTO is serialised as the diff, so the log shows the requested flag
        // set rather than a before/after comparison.
        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = actorId, Action = "update_permissions", Entity = "role_permissions", EntityId = rp.Id,
            DiffJson = System.Text.Json.JsonSerializer.Serialize(dto),
        });
        await _context.SaveChangesAsync();

        return rp;
    }

    /// <summary>
    /// Пользовательская роль (которая в Создании не была встроенной) больше никому не назначена —
    /// удаляется с правами. Встроенные роли удалить нельзя. Удалить роль можно только если на неё
    /// не указывает ни один пользователь — каскадом такого не делаем.
    /// </summary>
    [HttpDelete("{role}")]
    public async Task<IActionResult> Delete(string role)
    {
        if (!await _perm.Can(p => p.PermissionsEdit)) return Forbid();

        role = role.Trim().ToLowerInvariant();
        // Built-in names are rejected before any lookup, so they answer 400 even if no row exists.
        if (BuiltInRoles.Contains(role))
            return BadRequest("Нельзя удалить встроенную роль");

        var rp = await _context.RolePermissionsSet.FirstOrDefaultAsync(r => r.Role == role);
        if (rp == null) return NotFound("Роль не найдена");

        // Deletion is refused while any user still has this role name, since nothing cascades to
        // users.
        var anyUser = await _context.Users.AnyAsync(u => u.Role == role);
        if (anyUser)
            return BadRequest("Нельзя удалить роль: есть пользователи с этой ролью");

        _context.RolePermissionsSet.Remove(rp);
        await _context.SaveChangesAsync();

        var actorIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        int? actorId = int.TryParse(actorIdStr, out var aid) ? aid : null;
        // rp.Id is still readable from the removed entity, so the audit row can point at the
        // deleted role.
        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = actorId, Action = "delete_role", Entity = "role_permissions", EntityId = rp.Id,
            DiffJson = System.Text.Json.JsonSerializer.Serialize(new { role }),
        });
        await _context.SaveChangesAsync();

        return NoContent();
    }
}

/// <summary>Создание роли в режиме «Создание»: имя (системное, Role) + название (Label).</summary>
public record CreateRoleDto(string Role, string Label);
