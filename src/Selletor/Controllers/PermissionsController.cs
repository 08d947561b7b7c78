/*
 * Exposes role-permission rows over HTTP: GET lists each row as role name, permission key and
 * allowed flag, and PUT inserts or updates a batch of them. Both actions first ask
 * PermissionService whether the caller holds "manage_permissions" and answer 403 if not. The
 * caller id comes from the NameIdentifier claim.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.DTOs;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor/permissions")]
[Authorize]
public class PermissionsController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly PermissionService _permissionService;

    public PermissionsController(SelletorDbContext db, PermissionService permissionService)
    {
        _db = db;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Yields 0 when the NameIdentifier claim is absent or not an integer, so the permission check
    /// runs with id 0.
    /// </summary>
    private int UserId => int.TryParse(
        User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_permissions");
        if (!canManage) return Forbid();

        // Role is stored as a UserRole enum and sent as its name, the same form BulkUpdate parses
        // back.
        var perms = await _db.RolePermissions
            .Select(p => new { Role = p.Role.ToString(), p.PermissionKey, p.IsAllowed })
            .ToListAsync();

        return Ok(perms);
    }

    [HttpPut]
    public async Task<IActionResult> BulkUpdate([FromBody] PermissionBulkUpdateRequest req)
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_permissions");
        if (!canManage) return Forbid();

        foreach (var p in req.Permissions)
        {
            // Enum.Parse is case-sensitive and throws on an unknown name; since saving happens
            // after the loop, a bad entry leaves the whole batch unsaved.
            var role = Enum.Parse<UserRole>(p.Role);
            // This queries the database, so a row added earlier in this loop and not yet saved is
            // not found; the same role and key listed twice is staged for insert twice.
            var existing = await _db.RolePermissions
                .FirstOrDefaultAsync(r => r.Role == role && r.PermissionKey == p.PermissionKey);

            if (existing is not null)
            {
                // The row is tracked, so this change is picked up by the SaveChangesAsync call
                // after the loop.
                existing.IsAllowed = p.IsAllowed;
            }
            else
            {
                _db.RolePermissions.Add(new RolePermission
                {
                    Role = role,
                    PermissionKey = p.PermissionKey,
                    IsAllowed = p.IsAllowed
                });
            }
        }

        // Updates and inserts from the whole batch are written in this one call.
        await _db.SaveChangesAsync();
        return Ok(new { Message = "Updated" });
    }
}
