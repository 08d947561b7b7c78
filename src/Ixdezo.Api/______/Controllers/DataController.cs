using Ixdezo.Api.Selletor.Models;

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
