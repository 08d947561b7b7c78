/*
 * Writes the application's database tables to timestamped zip archives of JSON entries in a
 * backups folder under the application directory, and restores the database from such an archive.
 * It also lists and deletes archives, prunes old ones by age, and keeps the single backup-settings
 * row that schedules the work. A backup reads every table without tracking, serializes each into
 * its own entry, stamps LastRunAt, then applies retention. A restore reads the whole archive
 * first, then in one transaction truncates the tables, inserts the saved rows and resets the
 * identity sequences so new Ids continue after the restored ones.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Services;

public class BackupService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Resolved once from the application base directory and created in the constructor, so
    /// listing, writing and deleting all work on this folder.
    /// </summary>
    private readonly string _backupDir;
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading; the same options
    /// write and read the archive, so entry contents round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public BackupService(AppDbContext db, IConfiguration config)
    {
        _db         = db;
        _backupDir  = Path.Combine(AppContext.BaseDirectory, "backups");
        Directory.CreateDirectory(_backupDir);
    }

    /// <summary>
    /// Settings live in one row with Id 1; if it is missing, a disabled row with a daily interval
    /// (1440 minutes) and 30-day retention is inserted. The returned entity stays tracked, so
    /// callers can change it and call SaveChangesAsync.
    /// </summary>
    public async Task<BackupSettings> EnsureSettingsAsync(CancellationToken ct = default)
    {
        var settings = await _db.BackupSettings.FirstOrDefaultAsync(s => s.Id == 1, ct);
        if (settings != null)
            return settings;

        settings = new BackupSettings
        {
            Id              = 1,
            Enabled         = false,
            IntervalMinutes = 1440,
            RetentionDays   = 30
        };

        _db.BackupSettings.Add(settings);
        await _db.SaveChangesAsync(ct);
        return settings;
    }

    public async Task<BackupSettingsDto> GetSettingsAsync(CancellationToken ct = default)
    {
        var s = await EnsureSettingsAsync(ct);
        return new BackupSettingsDto(s.Enabled, s.IntervalMinutes, s.RetentionDays, s.LastRunAt);
    }

    public async Task<BackupSettingsDto> UpdateSettingsAsync(BackupSettingsDto dto, CancellationToken ct = default)
    {
        var s = await EnsureSettingsAsync(ct);
        s.Enabled         = dto.Enabled;
        // Out-of-range input is clamped rather than rejected: an interval of 2 becomes 5, one of
        // 100000 becomes 43200 (30 days); retention 0 becomes 1.
        s.IntervalMinutes = Math.Clamp(dto.IntervalMinutes, 5, 43200);
        s.RetentionDays   = Math.Clamp(dto.RetentionDays, 1, 3650);

        await _db.SaveChangesAsync(ct);
        return new BackupSettingsDto(s.Enabled, s.IntervalMinutes, s.RetentionDays, s.LastRunAt);
    }

    /// <summary>
    /// Only files with the .gzbackup extension are listed, newest creation time first; a missing
    /// folder yields an empty list.
    /// </summary>
    public IReadOnlyList<BackupFileDto> ListBackups()
    {
        if (!Directory.Exists(_backupDir))
            return Array.Empty<BackupFileDto>();

        return Directory.GetFiles(_backupDir, "*.gzbackup")
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.CreationTimeUtc)
            .Select(f => new BackupFileDto(f.Name, f.Length, f.CreationTimeUtc))
            .ToList();
    }

    public string GetBackupPath(string fileName)
    {
        // Only the final name component is kept, so "../x.gzbackup" becomes "x.gzbackup" and the
        // path stays inside the backup folder.
        var name = Path.GetFileName(fileName);
        return Path.Combine(_backupDir, name);
    }

    /// <summary>
    /// Создает резервную копию таблиц в zip-архив (.gzbackup) с JSON-файлами.
    /// </summary>
    public async Task<string> RunBackupAsync(CancellationToken ct = default)
    {
        // The name has one-second resolution; two runs in the same second get the same name and
        // File.Create replaces the earlier file.
        var fileName = $"backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}.gzbackup";
        var outPath  = GetBackupPath(fileName);

        // Tables are loaded without tracking so the rows do not stay attached to the context that
        // later saves LastRunAt.
        var payload = new BackupPayload
        {
            CreatedAtUtc = DateTime.UtcNow,
            Clients      = await _db.Clients.AsNoTracking().ToListAsync(ct),
            Users        = await _db.Users.AsNoTracking().ToListAsync(ct),
            Departments  = await _db.Departments.AsNoTracking().ToListAsync(ct),
            Signers      = await _db.Signers.AsNoTracking().ToListAsync(ct),
            Templates    = await _db.DocumentTemplates.AsNoTracking().ToListAsync(ct),
            AuditLogs    = await _db.AuditLogs.AsNoTracking().ToListAsync(ct),
            BackupSettings = await _db.BackupSettings.AsNoTracking().ToListAsync(ct),
            Contracts      = await _db.Contracts.AsNoTracking().ToListAsync(ct),
            ContractSignings = await _db.ContractSignings.AsNoTracking().ToListAsync(ct),
            ContractRegistryExtras = await _db.ContractRegistryExtras.AsNoTracking().ToListAsync(ct)
        };

        // The archive is disposed before the file stream, which writes the zip directory; with
        // leaveOpen false it also closes the file, so the archive is complete before retention
        // runs.
        await using (var fs = File.Create(outPath))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false))
        {
            // meta.json records the creation time and format version 2; ReadPayloadAsync does not
            // read it back.
            await WriteJsonAsync(zip, "meta.json",      new { payload.CreatedAtUtc, Version = 2 }, ct);
            await WriteJsonAsync(zip, "clients.json",   payload.Clients, ct);
            await WriteJsonAsync(zip, "users.json",     payload.Users, ct);
            await WriteJsonAsync(zip, "departments.json", payload.Departments, ct);
            await WriteJsonAsync(zip, "signers.json",   payload.Signers, ct);
            await WriteJsonAsync(zip, "templates.json", payload.Templates, ct);
            await WriteJsonAsync(zip, "audit.json",     payload.AuditLogs, ct);
            await WriteJsonAsync(zip, "backup_settings.json", payload.BackupSettings, ct);
            await WriteJsonAsync(zip, "contracts.json",       payload.Contracts, ct);
            await WriteJsonAsync(zip, "contract_signings.json", payload.ContractSignings, ct);
            await WriteJsonAsync(zip, "contract_registry_extras.json", payload.ContractRegistryExtras, ct);
        }

        // LastRunAt is stamped only after the archive is written, so a failed write leaves the
        // schedule due again.
        var settings = await EnsureSettingsAsync(ct);
        settings.LastRunAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        // Runs after the new file exists; a file created moments ago is never older than the
        // threshold, so the fresh backup survives.
        await ApplyRetentionAsync(settings.RetentionDays, ct);
        return outPath;
    }

    /// <summary>
    /// Полное восстановление БД из .gzbackup файла.
    /// Все существующие записи будут перезаписаны/сбросятся.
    /// </summary>
    public async Task RestoreAsync(string dumpPath, CancellationToken ct = default)
    {
        // The whole archive is parsed before the transaction opens, so an unreadable file throws
        // before any table is truncated.
        var payload = await ReadPayloadAsync(dumpPath, ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // PostgreSQL TRUNCATE inside the transaction: RESTART IDENTITY resets the sequences,
        // CASCADE also empties tables that reference these, and a later failure rolls everything
        // back.
        await _db.Database.ExecuteSqlRawAsync(
            """
            TRUNCATE TABLE "ContractRegistryExtras", "ContractSignings", "Contracts", "AuditLogs", "Signers", "DocumentTemplates", "Clients", "Departments", "Users", "BackupSettings"
            RESTART IDENTITY CASCADE;
            """,
            ct);

        // The entities carry the Id values from the archive, so references between rows come back
        // as they were saved.
        _db.Users.AddRange(payload.Users);
        _db.Departments.AddRange(payload.Departments);
        _db.Clients.AddRange(payload.Clients);
        _db.Signers.AddRange(payload.Signers);
        _db.DocumentTemplates.AddRange(payload.Templates);
        _db.Contracts.AddRange(payload.Contracts);
        _db.ContractSignings.AddRange(payload.ContractSignings);
        _db.ContractRegistryExtras.AddRange(payload.ContractRegistryExtras);
        _db.AuditLogs.AddRange(payload.AuditLogs);
        _db.BackupSettings.AddRange(payload.BackupSettings);

        await _db.SaveChangesAsync(ct);

        // Because rows were inserted with explicit Ids, each sequence is moved past the largest
        // restored Id before commit.
        await ResetSequenceAsync("Users", ct);
        await ResetSequenceAsync("Departments", ct);
        await ResetSequenceAsync("Clients", ct);
        await ResetSequenceAsync("Signers", ct);
        await ResetSequenceAsync("DocumentTemplates", ct);
        await ResetSequenceAsync("Contracts", ct);
        await ResetSequenceAsync("ContractSignings", ct);
        await ResetSequenceAsync("ContractRegistryExtras", ct);
        await ResetSequenceAsync("AuditLogs", ct);

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// A name with no matching file is ignored; the name goes through GetBackupPath, so only files
    /// in the backup folder can be removed.
    /// </summary>
    public void DeleteBackup(string fileName)
    {
        var path = GetBackupPath(fileName);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Deletes archives whose creation time is older than now minus retentionDays: with 30 days, a
    /// file created 31 days ago goes and one from 29 days ago stays. Zero or negative values delete
    /// nothing.
    /// </summary>
    private async Task ApplyRetentionAsync(int retentionDays, CancellationToken ct)
    {
        if (retentionDays <= 0)
            return;

        if (!Directory.Exists(_backupDir))
            return;

        var threshold = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (var path in Directory.GetFiles(_backupDir, "*.gzbackup"))
        {
            var f = new FileInfo(path);
            if (f.CreationTimeUtc < threshold)
            {
                // Errors from one file are swallowed so the remaining files are still checked and
                // the backup itself does not fail.
                try { f.Delete(); } catch { }
            }
        }

        await Task.CompletedTask;
    }

    private static async Task WriteJsonAsync<T>(ZipArchive zip, string name, T value, CancellationToken ct)
    {
        // Each value becomes its own compressed entry and is serialized straight into the entry
        // stream.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, JsonOptions, ct);
    }

    /// <summary>
    /// Any absent entry becomes an empty list, so that table is restored empty; CreatedAtUtc is set
    /// to the time of reading, not taken from meta.json.
    /// </summary>
    private static async Task<BackupPayload> ReadPayloadAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);

        var clients   = await ReadJsonAsync<List<Client>>(zip, "clients.json", ct)   ?? new List<Client>();
        var users     = await ReadJsonAsync<List<User>>(zip, "users.json", ct)       ?? new List<User>();
        var departments = await ReadJsonAsync<List<Department>>(zip, "departments.json", ct) ?? new List<Department>();
        var signers   = await ReadJsonAsync<List<Signer>>(zip, "signers.json", ct)   ?? new List<Signer>();
        var templates = await ReadJsonAsync<List<DocumentTemplate>>(zip, "templates.json", ct) ?? new List<DocumentTemplate>();
        var audit     = await ReadJsonAsync<List<AuditLog>>(zip, "audit.json", ct)   ?? new List<AuditLog>();
        var settings  = await ReadJsonAsync<List<BackupSettings>>(zip, "backup_settings.json", ct) ?? new List<BackupSettings>();
        var contracts = await ReadJsonAsync<List<Contract>>(zip, "contracts.json", ct) ?? new List<Contract>();
        var contractSignings = await ReadJsonAsync<List<ContractSigning>>(zip, "contract_signings.json", ct) ?? new List<ContractSigning>();
        var extras    = await ReadJsonAsync<List<ContractRegistryExtra>>(zip, "contract_registry_extras.json", ct) ?? new List<ContractRegistryExtra>();

        return new BackupPayload
        {
            CreatedAtUtc = DateTime.UtcNow,
            Clients = clients,
            Users   = users,
            Departments = departments,
            Signers = signers,
            Templates = templates,
            AuditLogs = audit,
            BackupSettings = settings,
            Contracts = contracts,
            ContractSignings = contractSignings,
            ContractRegistryExtras = extras
        };
    }

    /// <summary>
    /// Returns default (null for the list types used here) when the entry is absent; an entry
    /// containing JSON null also yields null.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(ZipArchive zip, string name, CancellationToken ct)
    {
        var entry = zip.GetEntry(name);
        if (entry == null) return default;

        await using var stream = entry.Open();
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, ct);
    }

    private async Task ResetSequenceAsync(string tableName, CancellationToken ct)
    {
        // setval sets the sequence to the largest Id, or 1 when the table is empty; the third
        // argument is true only if rows exist. With max Id 42 the next value is 43; with no rows
        // it is 1.
        var sql = $"""
                   SELECT setval(
                       pg_get_serial_sequence('"{tableName}"', 'Id'),
                       COALESCE((SELECT MAX("Id") FROM "{tableName}"), 1),
                       EXISTS (SELECT 1 FROM "{tableName}")
                   );
                   """;
        await _db.Database.ExecuteSqlRawAsync(sql, ct);
    }

    /// <summary>
    /// In-memory snapshot passed between reading and writing; lists default to empty so no property
    /// is null.
    /// </summary>
    private sealed class BackupPayload
    {
        public DateTime CreatedAtUtc { get; set; }

        public List<Client> Clients { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public List<Department> Departments { get; set; } = new();
        public List<Signer> Signers { get; set; } = new();
        public List<DocumentTemplate> Templates { get; set; } = new();
        public List<AuditLog> AuditLogs { get; set; } = new();
        public List<BackupSettings> BackupSettings { get; set; } = new();
        public List<Contract> Contracts { get; set; } = new();
        public List<ContractSigning> ContractSignings { get; set; } = new();
        public List<ContractRegistryExtra> ContractRegistryExtras { get; set; } = new();
    }
}
