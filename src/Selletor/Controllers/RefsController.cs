/*
 * Serves reference data for contracts: contract types, departments and the signers attached to
 * departments. Reads only require an authenticated caller and hide rows marked deleted or
 * inactive. Writes first check a permission key through PermissionService, "manage_refs" for
 * contract types and "manage_departments" for departments and signers. Creates save the posted
 * entity as bound. Updates load the row by id and copy selected fields. Signer deletion only
 * clears IsActive, so the signer drops out of both signer lists. Signer authority dates are marked
 * as UTC before saving.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor")]
[Authorize]
public class RefsController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly PermissionService _permissionService;

    public RefsController(SelletorDbContext db, PermissionService permissionService)
    {
        _db = db;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Falls back to 0 when the NameIdentifier claim is missing or not numeric.
    /// </summary>
    private int UserId => int.TryParse(
        User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    // Типы договоров
    [HttpGet("contract-types")]
    public async Task<IActionResult> GetContractTypes()
    {
        // Contract types are soft-deleted through IsDeleted, so flagged rows are left out here.
        var types = await _db.ContractTypes
            .Where(t => !t.IsDeleted)
            .ToListAsync();
        return Ok(types);
    }

    [HttpPost("contract-types")]
    public async Task<IActionResult> CreateContractType([FromBody] ContractType ct)
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_refs");
        if (!canManage) return Forbid();

        // The request body is added as-is, including any Id or IsDeleted value the client sends.
        _db.ContractTypes.Add(ct);
        await _db.SaveChangesAsync();
        return Ok(ct);
    }

    // Структурные подразделения
    [HttpGet("departments")]
    public async Task<IActionResult> GetDepartments()
    {
        var deps = await _db.Departments
            .Where(d => d.IsActive)
            .ToListAsync();
        return Ok(deps);
    }

    [HttpPost("departments")]
    public async Task<IActionResult> CreateDepartment([FromBody] Department d)
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_departments");
        if (!canManage) return Forbid();

        _db.Departments.Add(d);
        await _db.SaveChangesAsync();
        return Ok(d);
    }

    // Подписанты
    [HttpGet("departments/{id}/signers")]
    public async Task<IActionResult> GetSigners(Guid id)
    {
        // An unknown department id yields an empty list rather than 404, and inactive signers are
        // skipped.
        var signers = await _db.Signers
            .Where(s => s.DepartmentId == id && s.IsActive)
            .ToListAsync();
        return Ok(signers);
    }

    [HttpGet("signers")]
    public async Task<IActionResult> GetAllSigners()
    {
        // Include loads each signer's Department so its name can be used for ordering and output;
        // results sort by department name, then by signer name.
        var signers = await _db.Signers
            .Include(s => s.Department)
            .Where(s => s.IsActive)
            .OrderBy(s => s.Department.Name)
            .ThenBy(s => s.FullName)
            .ToListAsync();
        // Projects to a flat shape carrying DepartmentName instead of the Department object; the
        // ?. yields null if no department was loaded.
        return Ok(signers.Select(s => new
        {
            s.Id,
            s.DepartmentId,
            DepartmentName = s.Department?.Name,
            s.FullName,
            s.Position,
            s.AuthorityNumber,
            s.AuthorityDate,
            s.IsActive
        }));
    }

    [HttpPost("signers")]
    public async Task<IActionResult> CreateSigner([FromBody] Signer s)
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_departments");
        if (!canManage) return Forbid();

        // SpecifyKind relabels the value without shifting it: 10:00 with Unspecified kind stays
        // 10:00 but is now marked Utc.
        if (s.AuthorityDate.HasValue)
            s.AuthorityDate = DateTime.SpecifyKind(s.AuthorityDate.Value, DateTimeKind.Utc);

        _db.Signers.Add(s);
        await _db.SaveChangesAsync();
        return Ok(s);
    }

    [HttpPut("signers/{id}")]
    public async Task<IActionResult> UpdateSigner(Guid id, [FromBody] Signer req)
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_departments");
        if (!canManage) return Forbid();

        // FindAsync looks up by key without filtering on IsActive, so a deactivated signer can
        // still be edited.
        var s = await _db.Signers.FindAsync(id);
        if (s is null) return NotFound();

        s.FullName = req.FullName;
        s.Position = req.Position;
        s.AuthorityNumber = req.AuthorityNumber;
        // A null date in the request clears the stored authority date.
        s.AuthorityDate = req.AuthorityDate.HasValue
            ? DateTime.SpecifyKind(req.AuthorityDate.Value, DateTimeKind.Utc)
            : null;
        // Assigning DepartmentId moves the signer, so it appears under the new department in
        // GetSigners.
        s.DepartmentId = req.DepartmentId;
        await _db.SaveChangesAsync();
        return Ok(s);
    }

    [HttpDelete("signers/{id}")]
    public async Task<IActionResult> DeleteSigner(Guid id)
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_departments");
        if (!canManage) return Forbid();

        var s = await _db.Signers.FindAsync(id);
        if (s is null) return NotFound();
        // Soft delete: the row stays in the database, and repeating the call for the same id still
        // finds it and returns 204.
        s.IsActive = false;
        await _db.SaveChangesAsync();
        return NoContent();
    }

    [HttpPut("departments/{id}")]
    public async Task<IActionResult> UpdateDepartment(Guid id, [FromBody] Department req)
    {
        var canManage = await _permissionService.HasPermissionAsync(UserId, "manage_departments");
        if (!canManage) return Forbid();

        // Fields not copied below, such as IsActive, keep their stored values.
        var d = await _db.Departments.FindAsync(id);
        if (d is null) return NotFound();

        d.Name = req.Name;
        d.Address = req.Address;
        d.NumberPrefix = req.NumberPrefix;
        // A null, empty or whitespace-only position is stored as "Start"; any other text is stored
        // unchanged.
        d.NumberPrefixPosition = string.IsNullOrWhiteSpace(req.NumberPrefixPosition) ? "Start" : req.NumberPrefixPosition;
        d.ContractNumberStart = req.ContractNumberStart;
        d.ContractNumberDigits = req.ContractNumberDigits;
        await _db.SaveChangesAsync();
        return Ok(d);
    }
}
