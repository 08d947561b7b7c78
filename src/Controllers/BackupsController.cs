/*
 * Serves HTTP endpoints to view and change backup settings and to list, create, download, delete
 * and restore backup files. Each action first asks the permission service for the view or manage
 * right and returns 403 if it is missing. It then hands the work to the backup service. The
 * settings update, run, delete and restore actions then write an audit record through the shared
 * database context, but only after the service call has returned without throwing.
 */
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class BackupsController : ControllerBase
{
    private readonly BackupService _svc;
    private readonly AppDbContext _db;
    private readonly PermissionService _perm;

    public BackupsController(
        BackupService svc,
        AppDbContext db,
        PermissionService perm)
    {
        _svc = svc;
        _db = db;
        _perm = perm;
    }

    [HttpGet("settings")]
    public async Task<ActionResult<BackupSettingsDto>> GetSettings(CancellationToken ct)
    {
        if (!await _perm.Can(p => p.BackupsView)) return Forbid();
        var dto = await _svc.GetSettingsAsync(ct);
        return dto;
    }

    [HttpPut("settings")]
    public async Task<ActionResult<BackupSettingsDto>> UpdateSettings(BackupSettingsDto dto, CancellationToken ct)
    {
        if (!await _perm.Can(p => p.BackupsManage)) return Forbid();
        var updated = await _svc.UpdateSettingsAsync(dto, ct);
        // The audit diff is the settings as the service returned them, not the DTO the client
        // submitted.
        await Audit(1, "update", System.Text.Json.JsonSerializer.Serialize(updated), ct);
        return updated;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<BackupFileDto>>> List()
    {
        if (!await _perm.Can(p => p.BackupsView)) return Forbid();
        // ToList materializes the service's sequence, so the response holds a finished list.
        return Ok(_svc.ListBackups().ToList());
    }

    [HttpPost("run")]
    public async Task<ActionResult<BackupFileDto>> Run(CancellationToken ct)
    {
        if (!await _perm.Can(p => p.BackupsManage)) return Forbid();
        var path = await _svc.RunBackupAsync(ct);
        var file = new FileInfo(path);
        // The DTO is built from the file the service reports, so its size and creation time come
        // from the filesystem.
        var dto = new BackupFileDto(file.Name, file.Length, file.CreationTimeUtc);
        await Audit(0, "run", System.Text.Json.JsonSerializer.Serialize(dto), ct);
        return dto;
    }

    [HttpGet("{fileName}")]
    public async Task<IActionResult> Download(string fileName)
    {
        if (!await _perm.Can(p => p.BackupsView)) return Forbid();
        var path = _svc.GetBackupPath(fileName);
        // A missing file gives 404. The download name is the last segment of the resolved path,
        // not the raw route value.
        if (!System.IO.File.Exists(path)) return NotFound();
        return PhysicalFile(path, "application/octet-stream", Path.GetFileName(path));
    }

    [HttpDelete("{fileName}")]
    public async Task<IActionResult> Delete(string fileName, CancellationToken ct)
    {
        if (!await _perm.Can(p => p.BackupsManage)) return Forbid();
        // If DeleteBackup throws, the audit line below is never reached.
        _svc.DeleteBackup(fileName);
        await Audit(0, "delete", System.Text.Json.JsonSerializer.Serialize(new { fileName }), ct);
        return NoContent();
    }

    [HttpPost("restore")]
    [RequestSizeLimit(1024L * 1024 * 1024)]
    public async Task<ActionResult> Restore(IFormFile file, CancellationToken ct)
    {
        if (!await _perm.Can(p => p.BackupsManage)) return Forbid();
        if (file.Length <= 0) return BadRequest("Файл пустой");

        // The upload is first copied to a uniquely named temp file. The using block closes the
        // write stream before the service is given the path.
        var tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.dump");
        await using (var stream = System.IO.File.OpenWrite(tempPath))
        {
            await file.CopyToAsync(stream, ct);
        }

        try
        {
            await _svc.RestoreAsync(tempPath, ct);
            await Audit(0, "restore", System.Text.Json.JsonSerializer.Serialize(new { file.FileName, file.Length }), ct);
            return NoContent();
        }
        finally
        {
            // The temp file is removed whether the restore succeeds or throws. Errors during
            // deletion are swallowed, so they cannot replace the restore result or its exception.
            try { System.IO.File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Adds one audit row for the "backup" entity and saves it at once in its own SaveChangesAsync
    /// call.
    /// </summary>
    private async Task Audit(int entityId, string action, string diffJson, CancellationToken ct)
    {
        var userIdStr = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // The actor id comes from the NameIdentifier claim, and a missing or non-numeric value
        // becomes null. An id with no matching user row is also set to null, so the stored actor
        // is an existing user or null.
        int? userId = int.TryParse(userIdStr, out var uid) ? uid : null;
        if (userId is not null && !await _db.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value, ct))
            userId = null;

        _db.AuditLogs.Add(new AuditLog
        {
            ActorUserId = userId,
            Action = action,
            Entity = "backup",
            EntityId = entityId,
            DiffJson = diffJson
        });
        await _db.SaveChangesAsync(ct);
    }
}
