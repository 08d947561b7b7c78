/*
 * Maps the application's entity classes to database tables through Entity Framework Core. It
 * exposes one DbSet per entity, converts every DateTime property with UtcDateTimeConverter, and
 * adds indexes, unique constraints and two explicit foreign keys. EF Core calls
 * ConfigureConventions before OnModelCreating while building the model. It builds the model once
 * per context type and reuses it for later instances, so changes here affect the schema only
 * through a new migration.
 */
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Data
{
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// The provider and connection come from the options the caller registers, so this class
        /// holds no connection details of its own.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

        // Таблицы из ТЗ
        public DbSet<Client> Clients { get; set; }
        public DbSet<User> Users { get; set; }

        // Установки / документы / согласования
        public DbSet<AuditLog> AuditLogs { get; set; }
        public DbSet<Department> Departments { get; set; }
        public DbSet<Signer> Signers { get; set; }
        public DbSet<DocumentTemplate> DocumentTemplates { get; set; }
        public DbSet<BackupSettings> BackupSettings { get; set; }

        // Договоры / Регистр клиентов
        public DbSet<Contract> Contracts { get; set; }
        public DbSet<ContractRegistryExtra> ContractRegistryExtras { get; set; }

        // Права ролей (сквозная UI-матрица)
        public DbSet<RolePermissions> RolePermissionsSet { get; set; }

        // Процедуры
        public DbSet<Procedure> Procedures { get; set; }

        // Маршрутные листы
        public DbSet<RouteSheet> RouteSheets { get; set; }
        public DbSet<RouteSheetEntry> RouteSheetEntries { get; set; }
        public DbSet<ContractSigning> ContractSignings { get; set; }

        // Акты
        public DbSet<ServiceAct> ServiceActs { get; set; }
        public DbSet<ActSigning> ActSignings { get; set; }

        // Выездное обслуживание / комиссия
        public DbSet<MobileServiceRecord> MobileServiceRecords { get; set; }
        public DbSet<CommissionSlot> CommissionSlots { get; set; }
        public DbSet<CommissionEntry> CommissionEntries { get; set; }
        public DbSet<CommissionEntryHistory> CommissionEntryHistory { get; set; }
        public DbSet<CommissionBlockedSlot> CommissionBlockedSlots { get; set; }
        public DbSet<WaitingListEntry> WaitingListEntries { get; set; }
        public DbSet<BlacklistEntry> BlacklistEntries { get; set; }
        public DbSet<ScanDocument> ScanDocuments { get; set; }

        // Электронная подпись документов
        public DbSet<DocumentSignature> DocumentSignatures { get; set; }

        // Документы клиента
        public DbSet<ClientDocument> ClientDocuments { get; set; }

        // Системное сообщение для клиентского приложения
        public DbSet<SystemMessage> SystemMessages { get; set; }

        // Журнал подписания
        public DbSet<SignatureJournalEntry> SignatureJournal { get; set; }

        // Справочники и расписание подразделения (специалисты / кабинеты / процедуры / пациенты)
        public DbSet<SlotSpecialist> SlotSpecialists { get; set; }
        public DbSet<SlotRoom> SlotRooms { get; set; }
        public DbSet<SlotProcedure> SlotProcedures { get; set; }
        public DbSet<SlotPatient> SlotPatients { get; set; }
        public DbSet<SlotScheduleEntry> SlotScheduleEntries { get; set; }
        public DbSet<SlotBlockedSlot> SlotBlockedSlots { get; set; }
        public DbSet<SlotSpecialistProcedure> SlotSpecialistProcedures { get; set; }
        public DbSet<SlotWaitlistEntry> SlotWaitlistEntries { get; set; }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // The converter is registered as a convention, so it reaches DateTime properties on
            // every entity without per-property configuration; a new DateTime field picks it up
            // automatically.
            configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base call runs before the custom configuration, so the rules below are added on
            // top of EF Core's defaults.
            base.OnModelCreating(modelBuilder);

            // Права ролей — уникальный набор на роль
            modelBuilder.Entity<RolePermissions>()
                .HasIndex(rp => rp.Role)
                .IsUnique();

            // Логин пользователя уникален
            modelBuilder.Entity<User>()
                .HasIndex(u => u.Username)
                .IsUnique();

            // Индекс для быстрого поиска клиента по ФИО и дате рождения
            modelBuilder.Entity<Client>()
                .HasIndex(c => new { c.LastName, c.FirstName, c.MiddleName, c.BirthDate });

            // The plain indexes here and below speed up lookups but add no constraint, so
            // duplicate names or keys remain allowed.
            modelBuilder.Entity<Department>()
                .HasIndex(d => d.Name);

            modelBuilder.Entity<Signer>()
                .HasIndex(s => new { s.DepartmentId, s.FullName });

            modelBuilder.Entity<DocumentTemplate>()
                .HasIndex(t => new { t.DepartmentId, t.Name });

            // A contract is looked up by client, while a registry extra is unique per contract, so
            // each contract has at most one extra row; a second insert for the same ContractId
            // fails on SaveChanges.
            modelBuilder.Entity<Contract>()
                .HasIndex(c => c.ClientId);
            modelBuilder.Entity<ContractRegistryExtra>()
                .HasIndex(e => e.ContractId)
                .IsUnique();

            // Composite indexes serve queries on their leading columns, so (DepartmentId, Name)
            // helps a filter on DepartmentId alone but not one on Name alone.
            modelBuilder.Entity<Procedure>()
                .HasIndex(p => new { p.DepartmentId, p.Name });

            modelBuilder.Entity<RouteSheet>()
                .HasIndex(r => r.ContractId);
            // A route sheet can hold only one entry per procedure per date, so recording the same
            // procedure twice on one day for one sheet is rejected by the database.
            modelBuilder.Entity<RouteSheetEntry>()
                .HasIndex(e => new { e.RouteSheetId, e.ProcedureId, e.Date })
                .IsUnique();
            // The relationship is declared without navigation properties and without a delete
            // behaviour, so EF Core's default for the key's nullability decides what happens to
            // entries when a sheet is deleted.
            modelBuilder.Entity<RouteSheetEntry>()
                .HasOne<RouteSheet>().WithMany().HasForeignKey(e => e.RouteSheetId);
            // Signing tokens must be unique, so a token identifies exactly one signing record.
            modelBuilder.Entity<ContractSigning>()
                .HasIndex(s => s.Token).IsUnique();
            modelBuilder.Entity<ContractSigning>()
                .HasIndex(s => s.ContractId);

            // The unique ContractId allows at most one mobile service record per contract.
            modelBuilder.Entity<MobileServiceRecord>()
                .HasIndex(m => m.ContractId).IsUnique();
            modelBuilder.Entity<CommissionSlot>()
                .HasIndex(s => s.DepartmentId);
            modelBuilder.Entity<CommissionEntry>()
                .HasIndex(e => new { e.DepartmentId, e.Stage });
            modelBuilder.Entity<CommissionEntryHistory>()
                .HasIndex(h => h.EntryId);
            // A commission slot can be blocked only once for a given date and time; the same slot
            // at another time or date is a separate row.
            modelBuilder.Entity<CommissionBlockedSlot>()
                .HasIndex(b => new { b.SlotId, b.Date, b.Time }).IsUnique();
            modelBuilder.Entity<WaitingListEntry>()
                .HasIndex(w => w.DepartmentId);
            modelBuilder.Entity<BlacklistEntry>()
                .HasIndex(b => b.DepartmentId);
            modelBuilder.Entity<ScanDocument>()
                .HasIndex(s => s.ContractId);
            modelBuilder.Entity<ScanDocument>()
                .HasIndex(s => s.RouteSheetId);
            modelBuilder.Entity<ScanDocument>()
                .HasIndex(s => new { s.DepartmentId, s.CreatedAt });

            // Signatures point to their subject by type name and id rather than by a foreign key,
            // so this index is what makes lookups by subject fast.
            modelBuilder.Entity<DocumentSignature>()
                .HasIndex(s => new { s.EntityType, s.EntityId });

            modelBuilder.Entity<ClientDocument>()
                .HasIndex(d => d.ClientId);
            modelBuilder.Entity<ClientDocument>()
                .HasIndex(d => new { d.ClientId, d.Subject, d.Category });

            modelBuilder.Entity<SystemMessage>()
                .HasIndex(m => m.IsPublished);

            // The journal is indexed for filtering by time, by signature type and event, by
            // subject and by actor.
            modelBuilder.Entity<SignatureJournalEntry>()
                .HasIndex(j => j.EventAt);
            modelBuilder.Entity<SignatureJournalEntry>()
                .HasIndex(j => new { j.SignatureType, j.Event });
            modelBuilder.Entity<SignatureJournalEntry>()
                .HasIndex(j => new { j.EntityType, j.EntityId });
            modelBuilder.Entity<SignatureJournalEntry>()
                .HasIndex(j => j.ActorUserId);
            // SetNull keeps journal rows when their user is deleted and only clears ActorUserId,
            // which therefore has to be nullable.
            modelBuilder.Entity<SignatureJournalEntry>()
                .HasOne(j => j.Actor).WithMany().HasForeignKey(j => j.ActorUserId).OnDelete(DeleteBehavior.SetNull);

            modelBuilder.Entity<SlotSpecialist>()
                .HasIndex(s => s.DepartmentId);
            modelBuilder.Entity<SlotRoom>()
                .HasIndex(r => r.DepartmentId);
            modelBuilder.Entity<SlotProcedure>()
                .HasIndex(p => p.DepartmentId);
            modelBuilder.Entity<SlotPatient>()
                .HasIndex(p => p.DepartmentId);
            // Schedule entries are indexed twice, once for a department's day and once for a
            // specialist's day.
            modelBuilder.Entity<SlotScheduleEntry>()
                .HasIndex(e => new { e.DepartmentId, e.Date });
            modelBuilder.Entity<SlotScheduleEntry>()
                .HasIndex(e => new { e.SpecialistId, e.Date });
            modelBuilder.Entity<SlotBlockedSlot>()
                .HasIndex(b => new { b.DepartmentId, b.Date });
            // Unlike CommissionBlockedSlot, this index is not unique, so the database accepts two
            // blocks for the same specialist, date and start time.
            modelBuilder.Entity<SlotBlockedSlot>()
                .HasIndex(b => new { b.SpecialistId, b.Date, b.StartTime });
            modelBuilder.Entity<SlotWaitlistEntry>()
                .HasIndex(w => w.DepartmentId);
            // The unique pair allows each specialist to be linked to a given procedure only once.
            modelBuilder.Entity<SlotSpecialistProcedure>()
                .HasIndex(sp => new { sp.SpecialistId, sp.ProcedureId })
                .IsUnique();

        }
    }
}
