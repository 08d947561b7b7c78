/*
 * Serves the user-administration endpoints: listing, creating, updating, changing passwords and
 * deleting accounts. Each action first asks PermissionService for a view or edit flag, then reads
 * the caller's role, id and department from claims through GetCurrentUserInfo. It then applies the
 * role rules: "admin" callers are confined to their own department, only "superadmin" callers may
 * touch superadmin accounts, and the last superadmin cannot be removed or demoted. Roles are
 * trimmed, lowercased and checked against RolePermissionsSet, and phones are normalized before
 * storing. Every successful write ends with an Audit call that adds its own AuditLogs row and
 * saves it.
 */
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Json;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// [Authorize] requires an authenticated caller for every action; finer access is decided inside
/// each action by PermissionService flags and role checks.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class UsersController : ControllerBase
{
    /// <summary>
    /// One context is shared by all actions and by Audit; a single request may call
    /// SaveChangesAsync several times.
    /// </summary>
    private readonly AppDbContext _context;
    private readonly PermissionService _perm;

    public UsersController(AppDbContext context, PermissionService perm)
    {
        _context = context;
        _perm = perm;
    }

    /// <summary>
    /// Callers pass the already trimmed, lowercased role, so this checks that the normalized name
    /// exists as a row in RolePermissionsSet.
    /// </summary>
    private async Task<bool> IsRoleValid(string role)
    {
        return await _context.RolePermissionsSet.AnyAsync(r => r.Role == role);
    }

    /// <summary>
    /// Нормализация телефона для входа по SMS: оставляем только цифры
    /// и приводим к формату +7XXXXXXXXXX. Пустая строка/null → null.
    /// Бросает исключение, если после нормализации номер некорректен.
    /// </summary>
    private static string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;

        // Example: "8 (999) 123-45-67" gives digits "89991234567", which becomes "79991234567" and
        // is returned as "+79991234567"; "999 123 45 67" has ten digits and gets the 7 prepended.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // 8XXXXXXXXXX → 7XXXXXXXXXX
        if (digits.Length == 11 && digits.StartsWith('8'))
            digits = "7" + digits.Substring(1);
        // 10 цифр без кода страны → добавляем 7
        else if (digits.Length == 10)
            digits = "7" + digits;

        // Any other shape is rejected, e.g. nine digits, twelve digits, or eleven digits starting
        // with something other than 7 or 8.
        if (digits.Length != 11 || !digits.StartsWith('7'))
            throw new ArgumentException(
                "Неверный формат телефона. Укажите российский номер, например +7 999 123-45-67");

        return "+" + digits;
    }

    /// <summary>
    /// Missing claims fall back to defaults: role becomes "", userId becomes 0 (TryParse failure),
    /// and department becomes null.
    /// </summary>
    private (string role, int userId, int? deptId) GetCurrentUserInfo()
    {
        var role = User.FindFirst(ClaimTypes.Role)?.Value ?? "";
        var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        int.TryParse(userIdClaim, out var userId);
        var deptClaim = User.FindFirst("department_id")?.Value;
        int? deptId = int.TryParse(deptClaim, out var d) ? d : null;
        return (role, userId, deptId);
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<UserDto>>> GetUsers()
    {
        // Listing needs only the view flag; the edit actions below all require UsersEdit.
        if (!await _perm.Can(p => p.UsersView))
            return Forbid();
        var (currentRole, _, deptId) = GetCurrentUserInfo();

        var query = _context.Users.Include(u => u.Department).AsQueryable();

        // Admin sees only users from their own department
        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase) && deptId.HasValue)
        {
            // An admin without a department_id claim skips this filter and gets the unfiltered
            // list.
            query = query.Where(u => u.DepartmentId == deptId.Value);
        }

        // Sorted by role, then username, and projected to UserDto with the department name or
        // null; no password hash leaves the query.
        return await query.OrderBy(u => u.Role).ThenBy(u => u.Username)
            .Select(u => new UserDto(
                u.Id,
                u.Username,
                u.Role,
                u.FullName,
                u.Position,
                u.DepartmentId,
                u.Department != null ? u.Department.Name : null) { Phone = u.Phone, SelletorRole = u.SelletorRole, IsActive = u.IsActive })
            .ToListAsync();
    }

    [HttpPost]
    public async Task<ActionResult<UserDto>> CreateUser(CreateUserDto dto)
    {
        if (!await _perm.Can(p => p.UsersEdit))
            return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();

        // A missing role defaults to "head"; " Admin " becomes "admin" before validation.
        var role = (dto.Role ?? "head").Trim().ToLowerInvariant();
        if (!await IsRoleValid(role))
            return BadRequest("Некорректная роль");
        // This runs before the admin block, so an admin requesting "superadmin" is stopped here
        // with this message.
        if (string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Только системный администратор может создавать системных администраторов");

        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase))
                return BadRequest("Администратор не может назначить эту роль");
            // Nullable comparison: when both the requested and the caller's department are null
            // they count as equal.
            if (dto.DepartmentId != currentDeptId)
                return BadRequest("Вы можете создавать пользователей только в своём отделении");
        }

        // Only superadmins may exist without a department, so any other role needs a DepartmentId.
        if (dto.DepartmentId == null && !string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Пользователи без отделения должны иметь роль системного администратора");

        if (dto.DepartmentId.HasValue && !await _context.Departments.AnyAsync(d => d.Id == dto.DepartmentId.Value))
            return BadRequest("Отделение не найдено");

        if (string.IsNullOrWhiteSpace(dto.FullName) || string.IsNullOrWhiteSpace(dto.Position))
            return BadRequest("ФИО и должность обязательны");

        string? normalizedPhone;
        try
        {
            normalizedPhone = NormalizePhone(dto.Phone);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }

        // A blank phone normalizes to null rather than throwing, so it is rejected here; the phone
        // is required because login codes are sent to it.
        if (normalizedPhone == null)
            return BadRequest("Укажите номер телефона — на него отправляется СМС-код для входа");

        // Username is stored as sent, without trimming, and must not already exist.
        if (await _context.Users.AnyAsync(u => u.Username == dto.Username))
            return BadRequest("Пользователь уже существует");

        // The password is stored only as a BCrypt hash; new accounts start active.
        var user = new User
        {
            Username = dto.Username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(dto.Password),
            Role = role,
            FullName = dto.FullName.Trim(),
            Position = dto.Position.Trim(),
            DepartmentId = dto.DepartmentId,
            Phone = normalizedPhone,
            SelletorRole = dto.SelletorRole,
            IsActive = true
        };

        _context.Users.Add(user);
        // Saving before the audit lets the database assign user.Id, which the audit row and the
        // response use.
        await _context.SaveChangesAsync();

        // The department name is fetched separately because the new entity has no Department
        // loaded.
        var deptName = user.DepartmentId.HasValue
            ? await _context.Departments.Where(d => d.Id == user.DepartmentId.Value).Select(d => d.Name).FirstOrDefaultAsync()
            : null;

        await Audit(user.Id, "create", JsonSerializer.Serialize(new UserDto(
            user.Id, user.Username, user.Role, user.FullName, user.Position, user.DepartmentId, deptName)
        { Phone = user.Phone, SelletorRole = user.SelletorRole, IsActive = user.IsActive }));
        return new UserDto(
            user.Id, user.Username, user.Role, user.FullName, user.Position, user.DepartmentId, deptName)
        { Phone = user.Phone, SelletorRole = user.SelletorRole, IsActive = user.IsActive };
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<UserDto>> UpdateUser(int id, UpdateUserDto dto)
    {
        if (!await _perm.Can(p => p.UsersEdit))
            return Forbid();
        var (currentRole, currentUserId, currentDeptId) = GetCurrentUserInfo();

        var user = await _context.Users.Include(u => u.Department).FirstOrDefaultAsync(u => u.Id == id);
        if (user == null) return NotFound();

        // A null role keeps the current one, so an update without Role still passes validation.
        var role = (dto.Role ?? user.Role).Trim().ToLowerInvariant();
        if (!await IsRoleValid(role))
            return BadRequest("Некорректная роль");

        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase))
        {
            // An admin may edit only users already in their department and must also keep the user
            // there.
            if (user.DepartmentId != currentDeptId)
                return BadRequest("Вы можете редактировать только пользователей своего отделения");
            if (string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase) && role != user.Role)
                return BadRequest("Администратор не может назначить эту роль");
            if (dto.DepartmentId != currentDeptId)
                return BadRequest("Вы не можете перевести пользователя в другое отделение");
        }

        if (string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Только системный администратор может назначать системных администраторов");
        // A superadmin account can be edited only by a superadmin, whatever the new role is.
        if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Только системный администратор может изменять системного администратора");

        if (dto.DepartmentId == null && !string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Пользователи без отделения должны иметь роль системного администратора");

        // The existence lookup is skipped when the department is unchanged.
        if (dto.DepartmentId.HasValue && dto.DepartmentId != user.DepartmentId
            && !await _context.Departments.AnyAsync(d => d.Id == dto.DepartmentId.Value))
            return BadRequest("Отделение не найдено");

        if (string.IsNullOrWhiteSpace(dto.FullName) || string.IsNullOrWhiteSpace(dto.Position))
            return BadRequest("ФИО и должность обязательны");

        string? normalizedPhone;
        try
        {
            normalizedPhone = NormalizePhone(dto.Phone);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }

        if (normalizedPhone == null)
            return BadRequest("Укажите номер телефона — на него отправляется СМС-код для входа");

        // Case-insensitive, so re-sending one's own role in other casing is not a role change.
        if (id == currentUserId && !string.Equals(user.Role, role, StringComparison.OrdinalIgnoreCase))
            return BadRequest("Нельзя изменить роль самому себе");

        // The duplicate lookup excludes this user's own row, so a case-only rename does not
        // conflict with itself.
        if (!string.Equals(user.Username, dto.Username, StringComparison.Ordinal)
            && await _context.Users.AnyAsync(u => u.Username == dto.Username && u.Id != id))
            return BadRequest("Пользователь с таким логином уже существует");

        if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase))
        {
            // The count includes this user and inactive superadmins: with one superadmin in total
            // the demotion is refused, with two it is allowed.
            var superadminCount = await _context.Users.CountAsync(u => u.Role == "superadmin");
            if (superadminCount <= 1)
                return BadRequest("Нельзя понизить последнего системного администратора");
        }

        // The before snapshot is taken ahead of the assignments and carries only the constructor
        // fields.
        var before = new UserDto(
            user.Id, user.Username, user.Role, user.FullName, user.Position, user.DepartmentId, user.Department?.Name);

        // These assignments change only the tracked entity; the early returns below come before
        // SaveChangesAsync, so nothing is written when they fire.
        user.Username = dto.Username;
        user.Role = role;
        user.FullName = dto.FullName.Trim();
        user.Position = dto.Position.Trim();
        user.DepartmentId = dto.DepartmentId;
        user.Phone = normalizedPhone;
        user.SelletorRole = dto.SelletorRole;
        // A null IsActive leaves the active flag as it was.
        if (dto.IsActive.HasValue)
        {
            if (!dto.IsActive.Value)
            {
                // нельзя выключать себя
                if (id == currentUserId) return BadRequest("Нельзя отключить самого себя");
                // нельзя выключать последнего активного суперадмина
                if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase))
                {
                    // user.Role already holds the new role here, so this guard applies when the
                    // account stays superadmin; with two active superadmins the disable is
                    // allowed, with one it is refused.
                    var activeCount = await _context.Users.CountAsync(u => u.Role == "superadmin" && u.IsActive);
                    if (activeCount <= 1)
                        return BadRequest("Нельзя отключить последнего активного системного администратора");
                }
            }
            user.IsActive = dto.IsActive.Value;
        }

        // All field changes and the active flag are written in this one save; the audit row
        // follows in a separate save.
        await _context.SaveChangesAsync();

        var deptName = user.DepartmentId.HasValue
            ? await _context.Departments.Where(d => d.Id == user.DepartmentId.Value).Select(d => d.Name).FirstOrDefaultAsync()
            : null;

        // The diff stores before and after together; after includes phone, role in Selletor and
        // active state.
        await Audit(user.Id, "update", JsonSerializer.Serialize(new { before, after = new UserDto(
            user.Id, user.Username, user.Role, user.FullName, user.Position, user.DepartmentId, deptName)
        { Phone = user.Phone, SelletorRole = user.SelletorRole, IsActive = user.IsActive } }));
        return new UserDto(
            user.Id, user.Username, user.Role, user.FullName, user.Position, user.DepartmentId, deptName)
        { Phone = user.Phone, SelletorRole = user.SelletorRole, IsActive = user.IsActive };
    }

    [HttpPost("{id}/password")]
    public async Task<ActionResult> SetPassword(int id, SetPasswordDto dto)
    {
        if (!await _perm.Can(p => p.UsersEdit))
            return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        // FindAsync is enough here because no department name is needed for the response or the
        // audit.
        var user = await _context.Users.FindAsync(id);
        if (user == null) return NotFound();
        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase))
        {
            if (user.DepartmentId != currentDeptId)
                return BadRequest("Вы можете менять пароль только пользователям своего отделения");
            if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase))
                return BadRequest("Администратор не может менять пароль системного администратора");
        }
        if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Только системный администратор может менять пароль системного администратора");
        // Whitespace-only passwords and anything under six characters, e.g. "12345", are rejected.
        if (string.IsNullOrWhiteSpace(dto.Password) || dto.Password.Length < 6)
            return BadRequest("Пароль должен быть не короче 6 символов");
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(dto.Password);
        await _context.SaveChangesAsync();
        // No diff is stored for password changes, so neither the password nor its hash reaches the
        // audit log.
        await Audit(user.Id, "password", null);
        return NoContent();
    }

    [HttpDelete("{id}")]
    public async Task<ActionResult> DeleteUser(int id)
    {
        if (!await _perm.Can(p => p.UsersEdit))
            return Forbid();
        var (currentRole, currentUserId, currentDeptId) = GetCurrentUserInfo();

        var user = await _context.Users.Include(u => u.Department).FirstOrDefaultAsync(u => u.Id == id);
        if (user == null) return NotFound();

        // This check runs before any role rule, so no caller can delete their own account.
        if (id == currentUserId) return BadRequest("Нельзя удалить самого себя");

        if (string.Equals(currentRole, "admin", StringComparison.OrdinalIgnoreCase))
        {
            if (user.DepartmentId != currentDeptId)
                return BadRequest("Вы можете удалять только пользователей своего отделения");
            if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase))
                return BadRequest("Администратор не может удалить системного администратора");
        }
        if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Только системный администратор может удалить системного администратора");

        if (string.Equals(user.Role, "superadmin", StringComparison.OrdinalIgnoreCase))
        {
            // Inactive superadmins count too, so a sole superadmin cannot be deleted even when
            // others exist only as inactive accounts.
            var count = await _context.Users.CountAsync(u => u.Role == "superadmin");
            if (count <= 1) return BadRequest("Нельзя удалить последнего системного администратора");
        }

        // Sever any audit records made by this user.
        var rows = await _context.AuditLogs.Where(l => l.ActorUserId == id).ToListAsync();
        // Audit rows written by the deleted user remain; only their link to the actor is cleared,
        // and that is saved before the account is removed.
        foreach (var row in rows)
            row.ActorUserId = null;
        await _context.SaveChangesAsync();

        var deptName = user.DepartmentId.HasValue
            ? await _context.Departments.Where(d => d.Id == user.DepartmentId.Value).Select(d => d.Name).FirstOrDefaultAsync()
            : null;

        // The delete audit is written before removal; its actor is the caller, who cannot be the
        // deleted user, and the snapshot keeps the user's id and name.
        await Audit(user.Id, "delete", JsonSerializer.Serialize(new UserDto(
            user.Id, user.Username, user.Role, user.FullName, user.Position, user.DepartmentId, deptName)));
        _context.Users.Remove(user);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// The actor comes from the NameIdentifier claim and is null when it is missing or not numeric;
    /// each call saves at once, so any pending tracked changes are saved with it.
    /// </summary>
    private async Task Audit(int entityId, string action, string? diffJson)
    {
        var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        _context.AuditLogs.Add(new AuditLog
        {
            ActorUserId = int.TryParse(userIdClaim, out var userId) ? userId : null,
            Action = action,
            Entity = "user",
            EntityId = entityId,
            DiffJson = diffJson
        });
        await _context.SaveChangesAsync();
    }
}
