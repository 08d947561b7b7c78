/*
 * Lets users holding the ManageBackup permission read and save one auto-backup settings row,
 * download the module's data as a JSON file, and replace the module's tables from such a file.
 * Every action first checks that permission for the user id taken from the NameIdentifier claim
 * and returns Forbid when it is missing. Export gets its data from AutoBackupService.ExportAsync
 * and serialises it with that service's JsonOptions. Import reads a file with the same options,
 * then empties the matching tables, inserts the rows and resets integer id sequences inside one
 * transaction.
 */
using System.Security.Claims;
using System.Text.Json;
using Ixdezo.Api.Data;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Ixdezo.Api.Selletor.Controllers;

/// <summary>
/// Модель для экспорта/импорта всех данных БД.
/// </summary>
public class DatabaseBackup
{
    public DateTime ExportDate { get; set; }
    public string Version { get; set; } = "1.0";
    public List<Client> Clients { get; set; } = null!;
    public List<Contract> Contracts { get; set; } = null!;
    public List<ContractWorkflow> ContractWorkflows { get; set; } = null!;
    public List<ContractItem> ContractItems { get; set; } = null!;
    public List<WorkCompletionAct> Acts { get; set; } = null!;
    public List<ActItem> ActItems { get; set; } = null!;
    public List<Consent> Consents { get; set; } = null!;
    public List<Document> Documents { get; set; } = null!;
    public List<Service> Services { get; set; } = null!;
    public List<ContractType> ContractTypes { get; set; } = null!;
    public List<Department> Departments { get; set; } = null!;
    public List<Signer> Signers { get; set; } = null!;
    /// <summary>
    /// Import leaves this list out of the sets it truncates and reinserts, so users in a file are
    /// never written back.
    /// </summary>
    public List<User> Users { get; set; } = null!;
    public List<RolePermission> RolePermissions { get; set; } = null!;
    public List<AuditLog> AuditLogs { get; set; } = null!;
    public List<AutoBackupSettings> AutoBackupSettings { get; set; } = null!;
    public List<AccountingReport> AccountingReports { get; set; } = null!;
    public List<DocumentTemplate> DocumentTemplates { get; set; } = null!;
}

/// <summary>
/// Модель для получения настроек автобэкапа.
/// </summary>
public class AutoBackupSettingsDto
{
    public bool Enabled { get; set; }
    public int ScheduleHour { get; set; }
    public int ScheduleMinute { get; set; }
    public string BackupFolder { get; set; } = null!;
    public int KeepLastN { get; set; }
}

/// <summary>
/// Резервная копия данных модуля: выгрузка и загрузка всех данных (DatabaseBackup, JSON), настройки автобэкапа.
/// </summary>
[ApiController]
[Route("api/selletor/data")]
[Authorize]
public class DataController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly AppDbContext _gz;
    private readonly PermissionService _permissionService;

    public DataController(SelletorDbContext db, AppDbContext gz, PermissionService permissionService)
    {
        _db = db;
        _gz = gz;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Falls back to 0 when the claim is absent or not an integer, and the permission check then
    /// runs for id 0.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    private Task<bool> CanManageAsync() => _permissionService.HasPermissionAsync(UserId, Permissions.ManageBackup);

    [HttpGet("auto-backup")]
    public async Task<IActionResult> GetAutoBackup()
    {
        if (!await CanManageAsync()) return Forbid();

        // The row with the earliest CreatedAt counts as the settings. With no rows, the defaults
        // of a new AutoBackupSettings are returned and nothing is saved.
        var s = await _db.AutoBackupSettings.OrderBy(x => x.CreatedAt).FirstOrDefaultAsync() ?? new AutoBackupSettings();
        return Ok(new AutoBackupSettingsDto { Enabled = s.Enabled, ScheduleHour = s.ScheduleHour, ScheduleMinute = s.ScheduleMinute, BackupFolder = s.BackupFolder, KeepLastN = s.KeepLastN });
    }

    [HttpPut("auto-backup")]
    public async Task<IActionResult> SaveAutoBackup([FromBody] AutoBackupSettingsDto dto)
    {
        if (!await CanManageAsync()) return Forbid();

        var s = await _db.AutoBackupSettings.OrderBy(x => x.CreatedAt).FirstOrDefaultAsync();
        // A new row is added only when none exists, so repeated saves keep updating that same
        // earliest row.
        if (s == null) _db.AutoBackupSettings.Add(s = new AutoBackupSettings { Id = Guid.NewGuid() });
        s.Enabled = dto.Enabled;
        s.ScheduleHour = dto.ScheduleHour;
        s.ScheduleMinute = dto.ScheduleMinute;
        s.BackupFolder = dto.BackupFolder;
        s.KeepLastN = dto.KeepLastN;
        s.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        // Echoes the request body rather than reloading the stored values.
        return Ok(dto);
    }

    /// <summary>Все данные модуля одним JSON-файлом.</summary>
    [HttpGet("export")]
    public async Task<IActionResult> Export(CancellationToken ct)
    {
        if (!await CanManageAsync()) return Forbid();

        var backup = await AutoBackupService.ExportAsync(_db, _gz, ct);
        // The file name uses server local time in yyyyMMdd_HHmmss form.
        return File(JsonSerializer.SerializeToUtf8Bytes(backup, AutoBackupService.JsonOptions), "application/json", $"selletor_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json");
    }

    /// <summary>Загрузка выгрузки: данные модуля заменяются данными файла (пользователи остаются в ГЗ).</summary>
    [HttpPost("import")]
    public async Task<IActionResult> Import(IFormFile file)
    {
        if (!await CanManageAsync()) return Forbid();

        DatabaseBackup? backup;
        // Malformed JSON becomes null so that it takes the same BadRequest path as a file without
        // Clients.
        try { backup = await JsonSerializer.DeserializeAsync<DatabaseBackup>(file.OpenReadStream(), AutoBackupService.JsonOptions); }
        catch (JsonException) { backup = null; }
        if (backup?.Clients == null)
            return BadRequest(new { error = "Файл не является резервной копией данных" });

        // Holds all backup lists except Users. Any null list below rejects the whole file before
        // the database is touched.
        IEnumerable<object>[] sets = { backup.Clients, backup.Contracts, backup.ContractWorkflows, backup.ContractItems, backup.Acts,
            backup.ActItems, backup.Consents, backup.Documents, backup.Services, backup.ContractTypes, backup.Departments, backup.Signers,
            backup.RolePermissions, backup.AuditLogs, backup.AutoBackupSettings, backup.AccountingReports, backup.DocumentTemplates };
        if (sets.Any(set => set == null))
            return BadRequest(new { error = "Файл не является резервной копией данных" });
        // Each list's element type, for example Client from List<Client>, is looked up in the
        // model to get its table name. The null-forgiving operator assumes every type is mapped.
        var types = sets.Select(set => _db.Model.FindEntityType(set.GetType().GetGenericArguments()[0])!).ToList();
        var tables = types.Select(type => $"\"{type.GetTableName()}\"");

        await using var tx = await _db.Database.BeginTransactionAsync();
        // CASCADE also empties any table that references these through a foreign key. If a later
        // step throws, the transaction is disposed without commit and the truncation is undone.
        await _db.Database.ExecuteSqlRawAsync($"TRUNCATE {string.Join(", ", tables)} CASCADE");
        _db.AddRange(sets.SelectMany(set => set));
        await _db.SaveChangesAsync();
        // Счётчики целочисленных ключей продолжаются после загруженных id.
        foreach (var type in types.Where(t => t.FindPrimaryKey()!.Properties[0].ClrType == typeof(int)))
            await _db.Database.ExecuteSqlRawAsync($"SELECT setval(pg_get_serial_sequence('\"{type.GetTableName()}\"', 'Id'), COALESCE(MAX(\"Id\"), 0) + 1, false) FROM \"{type.GetTableName()}\"");
        await tx.CommitAsync();

        // Reports the total number of rows across all 17 imported lists.
        return Ok(new { imported = sets.Sum(set => set.Count()) });
    }
}
