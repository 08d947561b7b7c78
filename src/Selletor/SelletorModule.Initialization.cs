/*
 * Prepares the module's PostgreSQL database at startup and then seeds baseline reference data.
 * InitializeAsync first applies EF Core migrations, then runs a long series of raw SQL statements
 * that create or extend tables, columns and indexes. Each of these statements is guarded by IF NOT
 * EXISTS or wrapped in its own try/catch, and the whole schema sequence sits inside a retry loop
 * that starts again from the top when something escapes. Once a schema attempt succeeds, the same
 * scoped DbContext seeds permissions, removes one role permission, cleans up or seeds contract
 * types, fills department prefixes or creates three departments, and seeds signers and services.
 * Each seeding step shown checks existing rows first, so the method can run on every start.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor;

/// <summary>
/// Инициализация модуля «Платные услуги».
/// Накатывает миграции и сидит дефолтные данные (направления/подписанты/услуги).
/// </summary>
public static partial class SelletorModule
{
    /// <summary>
    /// Runs once per application start with the built app. All schema statements run synchronously.
    /// All seeding uses async EF calls. Both phases share one DbContext taken from a single scope,
    /// which is disposed when the method returns.
    /// </summary>
    public static async Task InitializeAsync(WebApplication app)
    {
        // SelletorDbContext is resolved from a created scope rather than from the root provider,
        // because a scoped service should not outlive a scope; the `using` keeps that scope alive
        // for the whole method.
        using var scope = app.Services.CreateScope();
        // This one context instance serves every retry attempt and all later seeding, so its
        // change tracker carries over between steps.
        var db = scope.ServiceProvider.GetRequiredService<SelletorDbContext>();

        // With 10 attempts and a 3-second delay, the loop sleeps at most nine times, about 27
        // seconds, before the last attempt. A failure on that last attempt is not caught and
        // propagates to the caller.
        const int maxRetries = 10;
        // Passed to Thread.Sleep and printed in the retry message as TotalSeconds, which gives
        // "3".
        var retryDelay = TimeSpan.FromSeconds(3);

        // One iteration is one full schema attempt. Any exception not swallowed by an inner catch
        // restarts everything from Migrate. Re-running is harmless because migrations skip applied
        // steps and the raw statements use IF NOT EXISTS.
        for (var i = 0; i < maxRetries; i++)
        {
            // Only exceptions from Migrate and the awaited user-migration call reach the outer
            // catch. Every raw SQL statement has its own catch, so its failures never trigger a
            // retry.
            try
            {
                // Later statements alter or reference tables such as Clients, Departments,
                // Services, Contracts, WorkCompletionActs and Users, and this method never creates
                // those tables itself. So this call has to come first. An exception here, such as
                // a failed connection, goes to the retry catch.
                db.Database.Migrate();

                // Удаляем дублирующиеся шаблоны
                try
                {
                    // Keeps one row per FileName. For every pair sharing a FileName, the row with
                    // the smaller ctid (physical row address) is deleted, so only the one with the
                    // largest ctid survives. For example, three rows for "a.docx" at ctids (0,1),
                    // (0,5) and (0,9) lose the first two. This runs before the CREATE TABLE for
                    // DocumentTemplates further down, so on a fresh database the table is missing
                    // and the error is ignored.
                    db.Database.ExecuteSqlRaw(@"
                        DELETE FROM ""DocumentTemplates"" a USING ""DocumentTemplates"" b
                        WHERE a.ctid < b.ctid AND a.""FileName"" = b.""FileName""");
                }
                catch { /* таблица уже пуста или новая */ }
                // Rebuilds the table's indexes after rows may have been removed. Any error is
                // discarded, including the one raised when the table does not exist yet.
                try { db.Database.ExecuteSqlRaw("REINDEX TABLE \"DocumentTemplates\""); } catch { }

                // Таблица авто-бэкапов
                try
                {
                    // Only the table is created here, and no settings row is inserted. A row
                    // inserted without explicit values gets Enabled false, ScheduleHour 2,
                    // ScheduleMinute 0, KeepLastN 10 and the folder /app/backups. CreatedAt and
                    // UpdatedAt have no defaults and must be supplied.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""AutoBackupSettings"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""Enabled"" boolean NOT NULL DEFAULT FALSE,
                            ""ScheduleHour"" integer NOT NULL DEFAULT 2,
                            ""ScheduleMinute"" integer NOT NULL DEFAULT 0,
                            ""BackupFolder"" character varying(500) NOT NULL DEFAULT '/app/backups',
                            ""KeepLastN"" integer NOT NULL DEFAULT 10,
                            ""LastRunAt"" timestamp with time zone NULL,
                            ""LastError"" character varying(1000) NULL,
                            ""CreatedAt"" timestamp with time zone NOT NULL,
                            ""UpdatedAt"" timestamp with time zone NOT NULL
                        )");
                }
                catch { /* уже создана */ }

                // Таблица журнала аудита
                try
                {
                    // UserId is nullable and has no foreign key, so audit rows are not bound to
                    // any users table. Text columns default to '' and CreatedAt defaults to now(),
                    // so a minimal insert needs only Id.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""AuditLogs"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""UserId"" uuid NULL,
                            ""UserName"" character varying(200) NOT NULL DEFAULT '',
                            ""Action"" character varying(50) NOT NULL DEFAULT '',
                            ""EntityType"" character varying(50) NOT NULL DEFAULT '',
                            ""EntityId"" character varying(100) NULL,
                            ""EntityName"" character varying(500) NULL,
                            ""Details"" text NULL,
                            ""IpAddress"" character varying(50) NULL,
                            ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now()
                        )");
                }
                catch { /* уже создана */ }
                // The index is created in a separate try, so it is still attempted when the table
                // already existed and the CREATE TABLE was a no-op.
                try
                {
                    // An index on CreatedAt alone supports time-ordered or time-ranged reads over
                    // the whole log.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_AuditLogs_CreatedAt""
                        ON ""AuditLogs"" (""CreatedAt"")");
                }
                catch { /* уже создан */ }

                // Таблица бухгалтерских отчётов
                try
                {
                    // Holds file metadata and a FilePath for uploaded reports, not the file bytes.
                    // DepartmentId is NOT NULL but has no foreign key constraint. FileSize is
                    // bigint and defaults to 0.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""AccountingReports"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""DepartmentId"" uuid NOT NULL,
                            ""ReportDate"" timestamp with time zone NOT NULL,
                            ""FileName"" character varying(300) NOT NULL DEFAULT '',
                            ""OriginalFileName"" character varying(300) NOT NULL DEFAULT '',
                            ""FilePath"" character varying(500) NOT NULL DEFAULT '',
                            ""FileSize"" bigint NOT NULL DEFAULT 0,
                            ""ContentType"" character varying(100) NULL,
                            ""UploadedById"" uuid NULL,
                            ""UploadedByName"" character varying(200) NULL,
                            ""UploadedAt"" timestamp with time zone NOT NULL DEFAULT now(),
                            ""Notes"" character varying(1000) NULL
                        )");
                }
                catch { /* уже создана */ }
                // Both indexes below are attempted even when the table already existed.
                try
                {
                    // The composite key (DepartmentId, ReportDate) serves lookups that filter by
                    // department and then by date.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_AccountingReports_DepartmentId_ReportDate""
                        ON ""AccountingReports"" (""DepartmentId"", ""ReportDate"")");
                }
                catch { /* уже создан */ }
                try
                {
                    // A query filtering by date across all departments cannot lead with the
                    // composite index, so ReportDate also gets its own index.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_AccountingReports_ReportDate""
                        ON ""AccountingReports"" (""ReportDate"")");
                }
                catch { /* уже создан */ }

                // Добавление новых колонок
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"BirthCertificateSeries\" character varying(20) NULL"); } catch { }
                // Every added column is either nullable or has a default, so each ADD COLUMN
                // succeeds on tables that already contain rows. A column that already exists is
                // skipped.
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"BirthCertificateNumber\" character varying(20) NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"BirthCertificateIssuedBy\" character varying(300) NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"BirthCertificateIssueDate\" timestamp with time zone NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"GuardianDateOfBirth\" timestamp with time zone NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"GuardianPassportIssuedBy\" character varying(300) NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"GuardianPassportIssueDate\" timestamp with time zone NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"GuardianPassportSubdivisionCode\" character varying(10) NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"GuardianAddress\" character varying(500) NULL"); } catch { }
                // These Departments columns are NOT NULL. Existing rows therefore receive the
                // defaults: an empty prefix, start number 1, 4 digits and position 'Start'. The
                // empty prefix is what the department seeding step further down looks for when it
                // assigns prefixes by name.
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Departments\" ADD COLUMN IF NOT EXISTS \"NumberPrefix\" character varying(10) NOT NULL DEFAULT ''"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Departments\" ADD COLUMN IF NOT EXISTS \"ContractNumberStart\" integer NOT NULL DEFAULT 1"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Departments\" ADD COLUMN IF NOT EXISTS \"ContractNumberDigits\" integer NOT NULL DEFAULT 4"); } catch { }
                // NumberPrefixPosition is stored as text, and 'Start' is the value existing
                // departments receive.
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Departments\" ADD COLUMN IF NOT EXISTS \"NumberPrefixPosition\" character varying(10) NOT NULL DEFAULT 'Start'"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"ActualAddress\" character varying(500) NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ADD COLUMN IF NOT EXISTS \"OmsPolicy\" character varying(50) NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Signers\" ADD COLUMN IF NOT EXISTS \"AuthorityNumber\" character varying(50) NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Signers\" ADD COLUMN IF NOT EXISTS \"AuthorityDate\" timestamp with time zone NULL"); } catch { }
                // Both ActItems columns are nullable numeric without a stated precision, so
                // existing act items keep null in them.
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"ActItems\" ADD COLUMN IF NOT EXISTS \"OriginalUnitPrice\" numeric NULL"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"ActItems\" ADD COLUMN IF NOT EXISTS \"DiscountPercentage\" numeric NULL"); } catch { }
                // ClosingDate on WorkCompletionActs is nullable, so existing acts are unaffected.
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"WorkCompletionActs\" ADD COLUMN IF NOT EXISTS \"ClosingDate\" timestamp with time zone NULL"); } catch { }
                // Widens the column from the 20 characters it is added with above to 50. It has to
                // come after that ADD COLUMN so the column exists on a fresh database. Any error,
                // such as on a database without the column, is swallowed.
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ALTER COLUMN \"BirthCertificateSeries\" TYPE character varying(50)"); } catch { }
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ALTER COLUMN \"BirthCertificateNumber\" TYPE character varying(50)"); } catch { }
                // Snils is never added in this method, so this statement relies on the column
                // already existing. If it does not, the error is ignored.
                try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" ALTER COLUMN \"Snils\" TYPE character varying(30)"); } catch { }

                // Таблица связок комплексных услуг (явное указание компонентов)
                try
                {
                    // This table has a foreign key to Services, so it only succeeds when Services
                    // exists. It must also precede ServiceBundleItems, which references it.
                    // Deleting a service deletes its bundle row through ON DELETE CASCADE.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""ServiceBundles"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""BundleServiceId"" uuid NOT NULL,
                            ""BundleName"" character varying(300) NOT NULL DEFAULT '',
                            CONSTRAINT ""FK_ServiceBundles_Services_BundleServiceId""
                                FOREIGN KEY (""BundleServiceId"") REFERENCES ""Services"" (""Id"") ON DELETE CASCADE
                        )");
                }
                catch { /* уже создана */ }
                // The index is attempted even when the table already existed.
                try
                {
                    // Being unique, this index allows at most one bundle row per BundleServiceId.
                    // A second insert for the same service fails.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ServiceBundles_BundleServiceId""
                        ON ""ServiceBundles"" (""BundleServiceId"")");
                }
                catch { /* уже создан */ }

                // Таблица компонентов связки комплексной услуги
                try
                {
                    // Deleting either the bundle or a component service removes the item rows
                    // through cascade. Quantity defaults to 1 and SortOrder defaults to 0.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""ServiceBundleItems"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""ServiceBundleId"" uuid NOT NULL,
                            ""ServiceId"" uuid NOT NULL,
                            ""Quantity"" integer NOT NULL DEFAULT 1,
                            ""SortOrder"" integer NOT NULL DEFAULT 0,
                            CONSTRAINT ""FK_ServiceBundleItems_ServiceBundles_ServiceBundleId""
                                FOREIGN KEY (""ServiceBundleId"") REFERENCES ""ServiceBundles"" (""Id"") ON DELETE CASCADE,
                            CONSTRAINT ""FK_ServiceBundleItems_Services_ServiceId""
                                FOREIGN KEY (""ServiceId"") REFERENCES ""Services"" (""Id"") ON DELETE CASCADE
                        )");
                }
                catch { /* уже создана */ }
                // Attempted separately so it still runs when the table is already present.
                try
                {
                    // The unique pair (ServiceBundleId, ServiceId) lets a component appear only
                    // once per bundle. Repeats must be expressed through Quantity instead of extra
                    // rows.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ServiceBundleItems_ServiceBundleId_ServiceId""
                        ON ""ServiceBundleItems"" (""ServiceBundleId"", ""ServiceId"")");
                }
                catch { /* уже создан */ }
                // Also attempted on an already existing table.
                try
                {
                    // The index on (ServiceBundleId, SortOrder) supports reading one bundle's
                    // items in order.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_ServiceBundleItems_ServiceBundleId_SortOrder""
                        ON ""ServiceBundleItems"" (""ServiceBundleId"", ""SortOrder"")");
                }
                catch { /* уже создан */ }

                // Шаблоны документов, хранятся в БД (не на диске)
                try
                {
                    // FileName is the primary key, so each template name can occur only once in a
                    // table created by this statement. The DocxData and Title columns are added
                    // afterwards rather than declared here.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""DocumentTemplates"" (
                            ""FileName"" character varying(255) NOT NULL PRIMARY KEY,
                            ""Content"" text NOT NULL,
                            ""UpdatedAt"" timestamp with time zone NOT NULL
                        )");
                }
                catch { /* уже создана */ }
                // Attempted even when the CREATE TABLE above was a no-op.
                try
                {
                    // DocxData is nullable bytea, added for tables created before the column
                    // existed.
                    db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE ""DocumentTemplates"" ADD COLUMN IF NOT EXISTS ""DocxData"" bytea NULL");
                }
                catch { /* колонка уже есть */ }
                // Title is nullable, so existing templates get null.
                try { db.Database.ExecuteSqlRaw(@"ALTER TABLE ""DocumentTemplates"" ADD COLUMN IF NOT EXISTS ""Title"" text NULL"); } catch { }

                // Колонка Content становится опциональной.
                try { db.Database.ExecuteSqlRaw(@"ALTER TABLE ""DocumentTemplates"" ALTER COLUMN ""Content"" DROP NOT NULL"); } catch { }
                // Follows DROP NOT NULL. An insert that omits Content then stores '' rather than
                // null. Rows already stored keep their current value.
                try { db.Database.ExecuteSqlRaw(@"ALTER TABLE ""DocumentTemplates"" ALTER COLUMN ""Content"" SET DEFAULT ''"); } catch { }

                // Корректировки актов выполненных работ
                try
                {
                    // Each correction belongs to one act and is removed with it through cascade.
                    // The correction keeps three totals of its own: OriginalTotalAmount,
                    // CorrectedTotalAmount and RefundAmount, each defaulting to 0. CreatedByUserId
                    // has no foreign key.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""ActCorrections"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""ActId"" uuid NOT NULL,
                            ""CorrectionNumber"" character varying(50) NOT NULL DEFAULT '',
                            ""CorrectionDate"" timestamp with time zone NOT NULL,
                            ""ClosingDate"" timestamp with time zone NULL,
                            ""Reason"" character varying(500) NOT NULL DEFAULT '',
                            ""Notes"" character varying(1000) NULL,
                            ""OriginalTotalAmount"" numeric NOT NULL DEFAULT 0,
                            ""CorrectedTotalAmount"" numeric NOT NULL DEFAULT 0,
                            ""RefundAmount"" numeric NOT NULL DEFAULT 0,
                            ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
                            ""CreatedByUserId"" uuid NULL,
                            CONSTRAINT ""FK_ActCorrections_WorkCompletionActs_ActId""
                                FOREIGN KEY (""ActId"") REFERENCES ""WorkCompletionActs"" (""Id"") ON DELETE CASCADE
                        )");
                }
                catch { /* уже создана */ }
                // Created in its own try so it is attempted regardless of the table statement's
                // outcome.
                try
                {
                    // The index on (ActId, CorrectionDate) supports listing one act's corrections
                    // by date.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_ActCorrections_ActId_CorrectionDate""
                        ON ""ActCorrections"" (""ActId"", ""CorrectionDate"")");
                }
                catch { /* уже создан */ }

                // Must run after ActCorrections is created, because its foreign key references
                // that table.
                try
                {
                    // Deleting a correction deletes its items. Deleting the referenced act item
                    // only sets ActItemId to null, and the item row keeps its own ServiceName,
                    // UnitPrice, quantities and amounts. ServiceId has no foreign key.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""ActCorrectionItems"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""ActCorrectionId"" uuid NOT NULL,
                            ""ActItemId"" uuid NULL,
                            ""ServiceId"" uuid NULL,
                            ""ServiceName"" character varying(300) NOT NULL DEFAULT '',
                            ""PaidQuantity"" integer NOT NULL DEFAULT 0,
                            ""ActualQuantity"" integer NOT NULL DEFAULT 0,
                            ""ReturnQuantity"" integer NOT NULL DEFAULT 0,
                            ""UnitPrice"" numeric NOT NULL DEFAULT 0,
                            ""OriginalAmount"" numeric NOT NULL DEFAULT 0,
                            ""CorrectedAmount"" numeric NOT NULL DEFAULT 0,
                            ""RefundAmount"" numeric NOT NULL DEFAULT 0,
                            CONSTRAINT ""FK_ActCorrectionItems_ActCorrections_ActCorrectionId""
                                FOREIGN KEY (""ActCorrectionId"") REFERENCES ""ActCorrections"" (""Id"") ON DELETE CASCADE,
                            CONSTRAINT ""FK_ActCorrectionItems_ActItems_ActItemId""
                                FOREIGN KEY (""ActItemId"") REFERENCES ""ActItems"" (""Id"") ON DELETE SET NULL
                        )");
                }
                catch { /* уже создана */ }
                // Attempted whether or not the table already existed.
                try
                {
                    // The index on (ActCorrectionId, ActItemId) supports reading one correction's
                    // lines and matching them to act items.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_ActCorrectionItems_ActCorrectionId_ActItemId""
                        ON ""ActCorrectionItems"" (""ActCorrectionId"", ""ActItemId"")");
                }
                catch { /* уже создан */ }

                // Корректировки дашборда (добавленные/удалённые из учёта договоры/работы)
                try
                {
                    // Deleting a department cascades to its adjustments. The CreatedByUserId
                    // constraint has no ON DELETE clause, so PostgreSQL's default NO ACTION blocks
                    // deleting a user who is still referenced. If Users or Departments is missing,
                    // the whole CREATE fails and the error is ignored.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""DashboardAdjustments"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""DepartmentId"" uuid NOT NULL,
                            ""AdjustmentType"" character varying(10) NOT NULL DEFAULT 'add',
                            ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
                            ""RevenueDelta"" numeric(18,2) NOT NULL DEFAULT 0,
                            ""ContractsDelta"" integer NOT NULL DEFAULT 0,
                            ""ActsDelta"" integer NOT NULL DEFAULT 0,
                            ""ProceduresDelta"" integer NOT NULL DEFAULT 0,
                            ""Reason"" character varying(500) NOT NULL DEFAULT '',
                            ""Date"" timestamp with time zone NOT NULL DEFAULT now(),
                            ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
                            ""CreatedByUserId"" uuid NULL,
                            CONSTRAINT ""FK_DashboardAdjustments_Departments_DepartmentId""
                                FOREIGN KEY (""DepartmentId"") REFERENCES ""Departments"" (""Id"") ON DELETE CASCADE,
                            CONSTRAINT ""FK_DashboardAdjustments_Users_CreatedByUserId""
                                FOREIGN KEY (""CreatedByUserId"") REFERENCES ""Users"" (""Id"")
                        )");
                }
                catch { /* уже создана */ }
                // Attempted whether or not the table already existed.
                try
                {
                    // The index on (DepartmentId, Date) supports per-department period queries.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_DashboardAdjustments_DepartmentId_Date""
                        ON ""DashboardAdjustments"" (""DepartmentId"", ""Date"")");
                }
                catch { /* уже создана */ }
                try
                {
                    // Supports period queries across all departments.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_DashboardAdjustments_Date""
                        ON ""DashboardAdjustments"" (""Date"")");
                }
                catch { /* уже создана */ }

                try
                {
                    // Supports lookups by author. It also helps the check PostgreSQL runs on this
                    // foreign key when a user row is deleted.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_DashboardAdjustments_CreatedByUserId""
                        ON ""DashboardAdjustments"" (""CreatedByUserId"")");
                }
                catch { /* уже создана */ }

                // These four ADD COLUMN statements cover a DashboardAdjustments table created
                // before the delta columns existed. On a table just created above they change
                // nothing.
                try
                {
                    // NOT NULL DEFAULT 0 gives every existing adjustment a zero revenue delta, so
                    // the column can be added to a non-empty table.
                    db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE ""DashboardAdjustments""
                        ADD COLUMN IF NOT EXISTS ""RevenueDelta"" numeric(18,2) NOT NULL DEFAULT 0");
                }
                catch { /* колонка уже есть */ }

                try
                {
                    // Existing rows receive 0.
                    db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE ""DashboardAdjustments""
                        ADD COLUMN IF NOT EXISTS ""ContractsDelta"" integer NOT NULL DEFAULT 0");
                }
                catch { /* колонка уже есть */ }

                try
                {
                    // Existing rows receive 0.
                    db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE ""DashboardAdjustments""
                        ADD COLUMN IF NOT EXISTS ""ActsDelta"" integer NOT NULL DEFAULT 0");
                }
                catch { /* колонка уже есть */ }

                try
                {
                    // Existing rows receive 0.
                    db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE ""DashboardAdjustments""
                        ADD COLUMN IF NOT EXISTS ""ProceduresDelta"" integer NOT NULL DEFAULT 0");
                }
                catch { /* колонка уже есть */ }

                try
                {
                    // The contract type seeding further down sets IsSocial on two types. That
                    // seeding runs only after this loop has finished successfully, so the column
                    // is in place before those inserts.
                    db.Database.ExecuteSqlRaw(@"
                        ALTER TABLE ""ContractTypes""
                        ADD COLUMN IF NOT EXISTS ""IsSocial"" boolean NOT NULL DEFAULT FALSE");
                }
                catch { /* колонка уже есть */ }

                // Электронные подписи договоров
                try
                {
                    // New signing records start as SignatureType 'PEP' and Status 'pending', with
                    // FailedAttempts 0. The columns cover an OTP code hash, attempt counting, lock
                    // and expiry times, certificate details and the signed document's hash.
                    // Deleting a contract removes its signing records through cascade.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""ContractSignings"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""ContractId"" uuid NOT NULL,
                            ""SignatureType"" character varying(10) NOT NULL DEFAULT 'PEP',
                            ""Status"" character varying(30) NOT NULL DEFAULT 'pending',
                            ""PatientPhone"" character varying(30) NULL,
                            ""OtpCodeHash"" character varying(200) NULL,
                            ""FailedAttempts"" integer NOT NULL DEFAULT 0,
                            ""LockedUntil"" timestamp with time zone NULL,
                            ""ExpiresAt"" timestamp with time zone NULL,
                            ""CertificateSubject"" character varying(500) NULL,
                            ""CertificateThumbprint"" character varying(100) NULL,
                            ""CertificateIssuer"" character varying(500) NULL,
                            ""SignatureFilePath"" character varying(500) NULL,
                            ""DocumentHash"" character varying(128) NULL,
                            ""SignerName"" character varying(200) NULL,
                            ""SignedAt"" timestamp with time zone NULL,
                            ""IpAddress"" character varying(50) NULL,
                            ""CreatedByUserId"" uuid NULL,
                            ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
                            CONSTRAINT ""FK_ContractSignings_Contracts_ContractId""
                                FOREIGN KEY (""ContractId"") REFERENCES ""Contracts"" (""Id"") ON DELETE CASCADE
                        )");
                }
                catch { /* уже создана */ }
                // Attempted even when the table already existed.
                try
                {
                    // The index on (ContractId, Status) supports finding a contract's signing in a
                    // given status.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_ContractSignings_ContractId_Status""
                        ON ""ContractSignings"" (""ContractId"", ""Status"")");
                }
                catch { /* уже создан */ }

                // Электронные подписи актов выполненных работ
                try
                {
                    // Has the same column set and defaults as ContractSignings, but each row
                    // belongs to a work completion act and is removed with it through cascade.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""ActSignings"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""ActId"" uuid NOT NULL,
                            ""SignatureType"" character varying(10) NOT NULL DEFAULT 'PEP',
                            ""Status"" character varying(30) NOT NULL DEFAULT 'pending',
                            ""PatientPhone"" character varying(30) NULL,
                            ""OtpCodeHash"" character varying(200) NULL,
                            ""FailedAttempts"" integer NOT NULL DEFAULT 0,
                            ""LockedUntil"" timestamp with time zone NULL,
                            ""ExpiresAt"" timestamp with time zone NULL,
                            ""CertificateSubject"" character varying(500) NULL,
                            ""CertificateThumbprint"" character varying(100) NULL,
                            ""CertificateIssuer"" character varying(500) NULL,
                            ""SignatureFilePath"" character varying(500) NULL,
                            ""DocumentHash"" character varying(128) NULL,
                            ""SignerName"" character varying(200) NULL,
                            ""SignedAt"" timestamp with time zone NULL,
                            ""IpAddress"" character varying(50) NULL,
                            ""CreatedByUserId"" uuid NULL,
                            ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
                            CONSTRAINT ""FK_ActSignings_WorkCompletionActs_ActId""
                                FOREIGN KEY (""ActId"") REFERENCES ""WorkCompletionActs"" (""Id"") ON DELETE CASCADE
                        )");
                }
                catch { /* уже создана */ }
                // Attempted separately from the table statement.
                try
                {
                    // Mirrors the contract index, keyed by (ActId, Status).
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_ActSignings_ActId_Status""
                        ON ""ActSignings"" (""ActId"", ""Status"")");
                }
                catch { /* уже создан */ }

                // Журнал событий электронной подписи
                try
                {
                    // This table has no foreign keys. Journal rows are therefore not removed when
                    // the contract, act or signing they mention is deleted. EntityType plus
                    // EntityId identify the subject, with EntityType defaulting to 'contract'.
                    // Success defaults to TRUE and IsLocked to FALSE.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE TABLE IF NOT EXISTS ""SignatureJournal"" (
                            ""Id"" uuid NOT NULL PRIMARY KEY,
                            ""SignatureType"" character varying(10) NOT NULL DEFAULT 'PEP',
                            ""Event"" character varying(40) NOT NULL DEFAULT '',
                            ""EntityType"" character varying(30) NOT NULL DEFAULT 'contract',
                            ""EntityId"" uuid NULL,
                            ""DocumentNumber"" character varying(100) NULL,
                            ""FileName"" character varying(300) NULL,
                            ""DocumentHash"" character varying(128) NULL,
                            ""SignerRole"" character varying(20) NULL,
                            ""SignerName"" character varying(200) NULL,
                            ""ActorUserId"" uuid NULL,
                            ""ActorName"" character varying(200) NULL,
                            ""PatientPhoneMasked"" character varying(30) NULL,
                            ""SigningId"" uuid NULL,
                            ""FailedAttempts"" integer NULL,
                            ""IsLocked"" boolean NOT NULL DEFAULT FALSE,
                            ""SmsProvider"" character varying(30) NULL,
                            ""CertificateSubject"" character varying(500) NULL,
                            ""CertificateThumbprint"" character varying(100) NULL,
                            ""CertificateIssuer"" character varying(500) NULL,
                            ""Algorithm"" character varying(100) NULL,
                            ""IpAddress"" character varying(50) NULL,
                            ""UserAgent"" character varying(500) NULL,
                            ""Success"" boolean NOT NULL DEFAULT TRUE,
                            ""ErrorMessage"" character varying(1000) NULL,
                            ""Details"" character varying(1000) NULL,
                            ""EventAt"" timestamp with time zone NOT NULL DEFAULT now(),
                            ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now()
                        )");
                }
                catch { /* уже создана */ }
                // Attempted whether or not the table was just created.
                try
                {
                    // Supports reading the journal by event time.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_SignatureJournal_EventAt""
                        ON ""SignatureJournal"" (""EventAt"")");
                }
                catch { /* уже создан */ }
                try
                {
                    // Supports filtering by signature type and event name together.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_SignatureJournal_SignatureType_Event""
                        ON ""SignatureJournal"" (""SignatureType"", ""Event"")");
                }
                catch { /* уже создан */ }
                try
                {
                    // Supports pulling every event for one contract, act or other entity.
                    db.Database.ExecuteSqlRaw(@"
                        CREATE INDEX IF NOT EXISTS ""IX_SignatureJournal_EntityType_EntityId""
                        ON ""SignatureJournal"" (""EntityType"", ""EntityId"")");
                }
                catch { /* уже создан */ }

                // Перенос пользователей ПУ в единую таблицу пользователей ГЗ.
                await MigrateToUnifiedUsersAsync(scope.ServiceProvider, db);

                // Reached only when every step of the attempt, including the user migration,
                // completed without an uncaught exception. It ends the loop so the seeding below
                // runs.
                break;
            }
            catch (Exception ex) when (i < maxRetries - 1)
            {
                // Only the exception message is printed, not the stack trace. The attempt number
                // is shown 1-based, for example "attempt 3/10" on the third try.
                Console.WriteLine($"Database connection failed (attempt {i + 1}/{maxRetries}): {ex.Message}");
                Console.WriteLine($"Retrying in {retryDelay.TotalSeconds} seconds...");
                // Blocks the current thread for the full delay, then the next iteration repeats
                // the sequence from Migrate.
                Thread.Sleep(retryDelay);
            }
        }

        // Reached only after a successful schema attempt, because a final failure has already
        // thrown. Right after this seeding, every RolePermissions row with key 'manage_users' is
        // deleted on each start, and errors from that delete are ignored.
        var permService = scope.ServiceProvider.GetRequiredService<PermissionService>();
        await permService.SeedDefaultPermissionsAsync();

        // Удалить устаревшие разрешения ролей
        try { await db.Database.ExecuteSqlRawAsync("DELETE FROM \"RolePermissions\" WHERE \"PermissionKey\" = 'manage_users'"); } catch { }

        // Типы договоров — миграция: удаляем «мусорные» типы
        List<ContractType> existingCts = await db.ContractTypes.Where(ct => !ct.IsDeleted).ToListAsync();

        // No live (non-deleted) contract types exist. Any soft-deleted ones are removed for good,
        // and then the default set is inserted.
        if (!existingCts.Any())
        {
            // Loads soft-deleted types so their Ids can be used to find contracts that still point
            // at them.
            List<ContractType> deletedCts = await db.ContractTypes.Where(ct => ct.IsDeleted).ToListAsync();
            if (deletedCts.Any())
            {
                // Collected into a list so the Contains call below checks against these Ids.
                var ctIds = deletedCts.Select(ct => ct.Id).ToList();
                List<Contract> contractsToOrphan = await db.Contracts
                    .Where(c => c.ContractTypeId != null && ctIds.Contains(c.ContractTypeId.Value))
                    .ToListAsync();
                // Contracts are detached by setting ContractTypeId to null, and this change is
                // saved before the types are removed. As a result, no contract still references a
                // type at the moment that type is deleted.
                foreach (Contract c in contractsToOrphan) c.ContractTypeId = null;
                await db.SaveChangesAsync();

                // Removed in a second save, after the detached contracts have been persisted.
                db.ContractTypes.RemoveRange(deletedCts);
                await db.SaveChangesAsync();
            }
            // Five defaults are added. The two children's types have IsForChildren true, and the
            // two social types set IsSocial true; the other three leave IsSocial at its default.
            db.ContractTypes.AddRange(
                new ContractType { Name = "Платные мед. услуги (взрослые)",      Description = "Стандартный договор для взрослых",                   IsForChildren = false },
                new ContractType { Name = "Платные мед. услуги (дети)",          Description = "Договор для несовершеннолетних",                      IsForChildren = true  },
                new ContractType { Name = "Мобильная служба",                    Description = "Выездное обслуживание",                               IsForChildren = false },
                new ContractType { Name = "Платные соц. услуги (взрослые)",      Description = "Немедицинские (социальные) услуги для взрослых",      IsForChildren = false, IsSocial = true },
                new ContractType { Name = "Платные соц. услуги (дети)",          Description = "Немедицинские (социальные) услуги для детей",         IsForChildren = true,  IsSocial = true }
            );
            // All five types are inserted in a single save.
            await db.SaveChangesAsync();
        }
        else
        {
            // Миграция: типы со старыми именами — удаляем
            bool hasOldNames = existingCts.Any(ct => !ct.Name.Contains("Платные") && !ct.Name.Contains("Мобильн"));
            // A type survives only if its name contains "Платные" or "Мобильн", matched
            // case-sensitively in memory. For example, "Мобильная служба" and "Платные соц. услуги
            // (дети)" stay, while a type named "Стандартный" is removed. Soft-deleted types are
            // not in this list and are left alone.
            if (hasOldNames)
            {
                // Selects the same types that made hasOldNames true.
                List<ContractType> corruptedCts = existingCts
                    .Where(ct => !ct.Name.Contains("Платные") && !ct.Name.Contains("Мобильн"))
                    .ToList();

                var corruptedIds = corruptedCts.Select(ct => ct.Id).ToList();
                // Contracts of the removed types lose their type by having ContractTypeId set to
                // null.
                List<Contract> orphanedContracts = await db.Contracts
                    .Where(c => c.ContractTypeId != null && corruptedIds.Contains(c.ContractTypeId.Value))
                    .ToListAsync();
                foreach (Contract c in orphanedContracts) c.ContractTypeId = null;
                // The nulling is saved first so no contract points at a type when that type's
                // delete is saved.
                await db.SaveChangesAsync();

                db.ContractTypes.RemoveRange(corruptedCts);
                // Removes the old-named types for good.
                await db.SaveChangesAsync();

                // Пересоздаём актуальный набор, если после очистки типов не осталось
                List<ContractType> remainingCts = await db.ContractTypes.Where(ct => !ct.IsDeleted).ToListAsync();
                // Defaults are re-added only when nothing live is left. If even one type survived,
                // for example only "Мобильная служба", no other defaults are added.
                if (!remainingCts.Any())
                {
                    db.ContractTypes.AddRange(
                        new ContractType { Name = "Платные мед. услуги (взрослые)",  Description = "Стандартный договор для взрослых",       IsForChildren = false },
                        new ContractType { Name = "Платные мед. услуги (дети)",      Description = "Договор для несовершеннолетних",          IsForChildren = true  },
                        new ContractType { Name = "Мобильная служба",                 Description = "Выездное обслуживание",                  IsForChildren = false },
                        new ContractType { Name = "Платные соц. услуги (взрослые)",  Description = "Немедицинские (социальные) услуги для взрослых",  IsForChildren = false, IsSocial = true },
                        new ContractType { Name = "Платные соц. услуги (дети)",      Description = "Немедицинские (социальные) услуги для детей",     IsForChildren = true,  IsSocial = true }
                    );
                    // The recreated set is inserted in one save.
                    await db.SaveChangesAsync();
                }
            }
        }

        // Направления по умолчанию
        List<Department> existingDepts = await db.Departments.ToListAsync();

        // Проставить префиксы существующим направлениям без префикса (миграция)
        if (existingDepts.Any())
        {
            // Tracks whether any prefix was assigned, so the database is written only when
            // something changed.
            var anyUpdated = false;
            // Only departments with a null or empty prefix are touched, which includes rows that
            // got '' from the ADD COLUMN default above.
            foreach (Department d in existingDepts.Where(d => string.IsNullOrEmpty(d.NumberPrefix)))
            {
                // The first matching substring wins, checked case-sensitively in this order:
                // "взрослой" gives "ВР", "детской" gives "ДР", "Мобильн" gives "МС". For example,
                // "Отделение детской реабилитации" gets "ДР". A name matching none of these keeps
                // its empty prefix and is checked again on the next start.
                if (!string.IsNullOrEmpty(d.Name) && d.Name.Contains("взрослой")) { d.NumberPrefix = "ВР"; anyUpdated = true; }
                else if (!string.IsNullOrEmpty(d.Name) && d.Name.Contains("детской")) { d.NumberPrefix = "ДР"; anyUpdated = true; }
                else if (!string.IsNullOrEmpty(d.Name) && d.Name.Contains("Мобильн")) { d.NumberPrefix = "МС"; anyUpdated = true; }
            }
            // All assigned prefixes are saved in one call.
            if (anyUpdated) await db.SaveChangesAsync();
        }

        // Departments are created only when the table has no rows at all. Existing departments are
        // never supplemented.
        if (!existingDepts.Any())
        {
            // Each seeded department gets its prefix directly, so the signer lookup below can find
            // it without the name-based step.
            var d1 = new Department { Name = "Отделение взрослой реабилитации", Address = "г. Москва, Демонстрационная ул., д. 1", NumberPrefix = "ВР" };
            var d2 = new Department { Name = "Отделение детской реабилитации",  Address = "г. Москва, Демонстрационная ул., д. 2", NumberPrefix = "ДР" };
            var d3 = new Department { Name = "Мобильная служба",                Address = "г. Москва, Демонстрационная ул., д. 3", NumberPrefix = "МС" };
            // All three departments are added together and saved in one call.
            db.Departments.AddRange(d1, d2, d3);
            await db.SaveChangesAsync();
            // The list is replaced with the saved instances so the signer seeding below sees the
            // new departments.
            existingDepts = new() { d1, d2, d3 };
        }

        // Подписанты по умолчанию (только если нет ни одного)
        bool hasSigners = await db.Signers.AnyAsync();
        // Signers are seeded only when the table is completely empty.
        if (!hasSigners)
        {
            // Takes the first department in list order that carries this prefix. The same rule
            // applies to the two lookups below.
            var dVzr = existingDepts.FirstOrDefault(d => d.NumberPrefix == "ВР");
            var dDetsk = existingDepts.FirstOrDefault(d => d.NumberPrefix == "ДР");
            var dMob = existingDepts.FirstOrDefault(d => d.NumberPrefix == "МС");

            // All three prefixes must be present. If any is missing, for example because a
            // department's name matched none of the substrings, no signers are created. The check
            // then repeats on every start until one of the three prefixed departments exists.
            if (dVzr != null && dDetsk != null && dMob != null)
            {
                // Six signers are created: one for "ВР", four for "ДР" and one for "МС".
                db.Signers.AddRange(
                    new Signer { DepartmentId = dVzr.Id,   FullName = "Подписант Демонстрационный П.А.",   Position = "Заведующий отделением" },
                    new Signer { DepartmentId = dDetsk.Id,  FullName = "Подписантова Демонстрационная К.А.", Position = "Заведующая отделением" },
                    new Signer { DepartmentId = dDetsk.Id,  FullName = "Подписантова Демонстрационная А.А.", Position = "Подписант" },
                    new Signer { DepartmentId = dDetsk.Id,  FullName = "Подписантова Демонстрационная Ю.В.", Position = "Подписант" },
                    new Signer { DepartmentId = dDetsk.Id,  FullName = "Подписантова Демонстрационная З.Ф.", Position = "Подписант" },
                    new Signer { DepartmentId = dMob.Id,    FullName = "Подписантов Демонстрационный А.А.",  Position = "Руководитель службы" }
                );
                // All six signers are saved in one call.
                await db.SaveChangesAsync();
            }
        }

        // Услуги по умолчанию (только если нет услуг с кодом KPLX- и услуг нет вовсе)
        bool hasKplxServices = await db.Services.AnyAsync(s => s.Code != null && s.Code.StartsWith("KPLX-"));
        // Seeding goes ahead only when no service code starts with "KPLX-" and the Services table
        // is also completely empty. A table holding only other services therefore receives
        // nothing.
        if (!hasKplxServices)
        {
            int svcCount = await db.Services.CountAsync();
            // A count of 0 is the sole condition under which the seed list is inserted.
            if (svcCount == 0)
            {
                // The list returned by GetSeedServices is added as a whole.
                var services = GetSeedServices();
                db.Services.AddRange(services);
                // All seed services are saved in a single call.
                await db.SaveChangesAsync();
            }
        }
    }
}
