/*
 * Maps the Selletor entities for Entity Framework Core: each DbSet property exposes one entity
 * type, ConfigureConventions attaches the UtcDateTimeConverter to every DateTime property
 * model-wide, and OnModelCreating adds keys, column types, unique and lookup indexes, the
 * one-to-one link between a contract and its workflow, and fixed table names for the signing
 * entities.
 */
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Data;

public class SelletorDbContext : DbContext
{
    public SelletorDbContext(DbContextOptions<SelletorDbContext> options) : base(options) { }

    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<Client> Clients => Set<Client>();
    public DbSet<ContractType> ContractTypes => Set<ContractType>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Signer> Signers => Set<Signer>();
    public DbSet<Contract> Contracts => Set<Contract>();
    public DbSet<ContractItem> ContractItems => Set<ContractItem>();
    public DbSet<Service> Services => Set<Service>();
    public DbSet<Consent> Consents => Set<Consent>();
    public DbSet<WorkCompletionAct> WorkCompletionActs => Set<WorkCompletionAct>();
    public DbSet<ActItem> ActItems => Set<ActItem>();
    public DbSet<ActCorrection> ActCorrections => Set<ActCorrection>();
    public DbSet<ActCorrectionItem> ActCorrectionItems => Set<ActCorrectionItem>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<ContractWorkflow> ContractWorkflows => Set<ContractWorkflow>();
    public DbSet<AutoBackupSettings> AutoBackupSettings => Set<AutoBackupSettings>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<AccountingReport> AccountingReports => Set<AccountingReport>();
    public DbSet<ServiceBundle> ServiceBundles => Set<ServiceBundle>();
    public DbSet<ServiceBundleItem> ServiceBundleItems => Set<ServiceBundleItem>();
    public DbSet<DocumentTemplate> DocumentTemplates => Set<DocumentTemplate>();
    public DbSet<DashboardAdjustment> DashboardAdjustments => Set<DashboardAdjustment>();
    public DbSet<ContractSigning> ContractSignings => Set<ContractSigning>();
    public DbSet<ActSigning> ActSignings => Set<ActSigning>();
    public DbSet<SignatureJournalEntry> SignatureJournal => Set<SignatureJournalEntry>();

    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        // As a convention, this reaches every DateTime property without per-entity setup, and new
        // DateTime properties pick it up automatically.
        b.Properties<DateTime>().HaveConversion<Ixdezo.Api.Data.UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // FileName is the primary key, so template file names must be unique; text and bytea are
        // PostgreSQL column types.
        b.Entity<DocumentTemplate>().HasKey(t => t.FileName);
        b.Entity<DocumentTemplate>().Property(t => t.Content).HasColumnType("text");
        b.Entity<DocumentTemplate>().Property(t => t.DocxData).HasColumnType("bytea");
        b.Entity<DocumentTemplate>().Property(t => t.Title).HasColumnType("text");

        // Unique on ContractId, so the database rejects a second workflow row for the same
        // contract, backing the one-to-one mapping below.
        b.Entity<ContractWorkflow>()
            .HasIndex(w => w.ContractId)
            .IsUnique();

        // Each role holds a given permission key at most once; saving a duplicate pair fails.
        b.Entity<RolePermission>()
            .HasIndex(r => new { r.Role, r.PermissionKey })
            .IsUnique();

        // The foreign key sits on ContractWorkflow, making the workflow the dependent side;
        // Contract has no key column for it.
        b.Entity<Contract>()
            .HasOne<ContractWorkflow>(c => c.Workflow)
            .WithOne(w => w.Contract)
            .HasForeignKey<ContractWorkflow>(w => w.ContractId);

        b.Entity<AuditLog>()
            .HasIndex(a => a.CreatedAt);

        // The composite index leads with DepartmentId, so it cannot serve date-only filters; the
        // separate ReportDate index covers those, and DashboardAdjustment repeats this pair.
        b.Entity<AccountingReport>()
            .HasIndex(a => new { a.DepartmentId, a.ReportDate });
        b.Entity<AccountingReport>()
            .HasIndex(a => a.ReportDate);

        // A service can be the bundle service of only one bundle, and each service appears once
        // per bundle.
        b.Entity<ServiceBundle>()
            .HasIndex(x => x.BundleServiceId)
            .IsUnique();
        b.Entity<ServiceBundleItem>()
            .HasIndex(x => new { x.ServiceBundleId, x.ServiceId })
            .IsUnique();

        b.Entity<ActCorrection>()
            .HasIndex(x => new { x.ActId, x.CorrectionDate });

        b.Entity<ActCorrectionItem>()
            .HasIndex(x => new { x.ActCorrectionId, x.ActItemId });

        b.Entity<DashboardAdjustment>()
            .HasIndex(x => new { x.DepartmentId, x.Date });
        b.Entity<DashboardAdjustment>()
            .HasIndex(x => x.Date);

        // Table names are fixed here so they do not depend on EF naming defaults.
        b.Entity<ContractSigning>().ToTable("ContractSignings");
        b.Entity<ContractSigning>()
            .HasIndex(x => new { x.ContractId, x.Status });

        b.Entity<ActSigning>().ToTable("ActSignings");
        b.Entity<ActSigning>()
            .HasIndex(x => new { x.ActId, x.Status });

        b.Entity<SignatureJournalEntry>().ToTable("SignatureJournal");
        // These indexes serve journal lookups by event time, by signature type with event, and by
        // the entity an entry refers to.
        b.Entity<SignatureJournalEntry>().HasIndex(x => x.EventAt);
        b.Entity<SignatureJournalEntry>().HasIndex(x => new { x.SignatureType, x.Event });
        b.Entity<SignatureJournalEntry>().HasIndex(x => new { x.EntityType, x.EntityId });
    }
}
