/*
 * Creates the initial PostgreSQL schema and removes it again. Up first creates the tables that
 * have no foreign keys. It then creates each table whose constraints point at those, so a
 * principal table always exists before any constraint names it. After all tables exist, it adds
 * the indexes. Down drops each table only after every table whose foreign key points at it, so no
 * drop is blocked by a constraint. Some id columns that share a name with another table, such as
 * ClientId on Consents and Documents or ActId on ActSignings, get no foreign key here, so the
 * database neither checks nor cascades them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Ixdezo.Api.Selletor.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The tables from here through SignatureJournal have a primary key and no foreign
            // keys, so their order among themselves doesn't matter. They must come before the
            // later tables whose constraints name Departments, Services, Clients or ContractTypes,
            // because a CREATE TABLE that references a missing table fails. No Guid key in this
            // migration has a database default, so every insert must supply its Id value.
            migrationBuilder.CreateTable(
                name: "AccountingReports",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReportDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FileName = table.Column<string>(type: "text", nullable: false),
                    OriginalFileName = table.Column<string>(type: "text", nullable: false),
                    FilePath = table.Column<string>(type: "text", nullable: false),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    ContentType = table.Column<string>(type: "text", nullable: true),
                    UploadedById = table.Column<int>(type: "integer", nullable: true),
                    UploadedByName = table.Column<string>(type: "text", nullable: true),
                    UploadedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // AccountingReports has no foreign key on DepartmentId, so the database
                    // accepts any Guid there and keeps the row if that department is deleted.
                    // FileSize is bigint, so sizes above the 2,147,483,647 limit of integer still
                    // fit.
                    table.PrimaryKey("PK_AccountingReports", x => x.Id);
                });

            // ActId has no foreign key, so these rows stay after the row that id names is deleted.
            // Lookups by ActId go through the (ActId, Status) index added below. Only
            // SignatureType, Status, FailedAttempts and CreatedAt are required. The OTP hash,
            // lock, expiry and certificate columns are all nullable, so a row can leave either
            // group empty. FailedAttempts is non-null, so an insert that doesn't set it stores the
            // CLR default of zero.
            migrationBuilder.CreateTable(
                name: "ActSignings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActId = table.Column<Guid>(type: "uuid", nullable: false),
                    SignatureType = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PatientPhone = table.Column<string>(type: "text", nullable: true),
                    OtpCodeHash = table.Column<string>(type: "text", nullable: true),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CertificateSubject = table.Column<string>(type: "text", nullable: true),
                    CertificateThumbprint = table.Column<string>(type: "text", nullable: true),
                    CertificateIssuer = table.Column<string>(type: "text", nullable: true),
                    SignatureFilePath = table.Column<string>(type: "text", nullable: true),
                    DocumentHash = table.Column<string>(type: "text", nullable: true),
                    SignerName = table.Column<string>(type: "text", nullable: true),
                    SignedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActSignings", x => x.Id);
                });

            // UserId is nullable while UserName is required, so an entry can carry a name without
            // a user id. EntityId is text rather than a typed key, so values of any key type, such
            // as a Guid or an integer, can be stored in it without a constraint. The CreatedAt
            // index below serves time-ordered and time-range reads.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<int>(type: "integer", nullable: true),
                    UserName = table.Column<string>(type: "text", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    EntityType = table.Column<string>(type: "text", nullable: false),
                    EntityId = table.Column<string>(type: "text", nullable: true),
                    EntityName = table.Column<string>(type: "text", nullable: true),
                    Details = table.Column<string>(type: "text", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Nothing here limits ScheduleHour, ScheduleMinute or KeepLastN to a range, and
            // nothing limits the table to one row. The database accepts any integers and any
            // number of rows.
            migrationBuilder.CreateTable(
                name: "AutoBackupSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    ScheduleHour = table.Column<int>(type: "integer", nullable: false),
                    ScheduleMinute = table.Column<int>(type: "integer", nullable: false),
                    BackupFolder = table.Column<string>(type: "text", nullable: false),
                    KeepLastN = table.Column<int>(type: "integer", nullable: false),
                    LastRunAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastError = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AutoBackupSettings", x => x.Id);
                });

            // Only LastName, FirstName, LegalCapacityStatus, IsDeleted and CreatedAt are required.
            // Every passport, birth-certificate, contact, address and guardian column is nullable,
            // so a row can be saved with any of them missing. LegalCapacityStatus is stored as a
            // plain integer with no check constraint, so any integer value is accepted.
            migrationBuilder.CreateTable(
                name: "Clients",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LastName = table.Column<string>(type: "text", nullable: false),
                    FirstName = table.Column<string>(type: "text", nullable: false),
                    MiddleName = table.Column<string>(type: "text", nullable: true),
                    DateOfBirth = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    PassportSeries = table.Column<string>(type: "text", nullable: true),
                    PassportNumber = table.Column<string>(type: "text", nullable: true),
                    PassportIssuedBy = table.Column<string>(type: "text", nullable: true),
                    PassportIssueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    PassportSubdivisionCode = table.Column<string>(type: "text", nullable: true),
                    BirthCertificateSeries = table.Column<string>(type: "text", nullable: true),
                    BirthCertificateNumber = table.Column<string>(type: "text", nullable: true),
                    BirthCertificateIssuedBy = table.Column<string>(type: "text", nullable: true),
                    BirthCertificateIssueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Snils = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    ActualAddress = table.Column<string>(type: "text", nullable: true),
                    OmsPolicy = table.Column<string>(type: "text", nullable: true),
                    LegalCapacityStatus = table.Column<int>(type: "integer", nullable: false),
                    GuardianFullName = table.Column<string>(type: "text", nullable: true),
                    GuardianRelation = table.Column<string>(type: "text", nullable: true),
                    GuardianDateOfBirth = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    GuardianPhone = table.Column<string>(type: "text", nullable: true),
                    GuardianPassportSeries = table.Column<string>(type: "text", nullable: true),
                    GuardianPassportNumber = table.Column<string>(type: "text", nullable: true),
                    GuardianPassportIssuedBy = table.Column<string>(type: "text", nullable: true),
                    GuardianPassportIssueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    GuardianPassportSubdivisionCode = table.Column<string>(type: "text", nullable: true),
                    GuardianAddress = table.Column<string>(type: "text", nullable: true),
                    GuardianDocumentNumber = table.Column<string>(type: "text", nullable: true),
                    GuardianDecisionBasis = table.Column<string>(type: "text", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Physically deleting a client row, as opposed to setting IsDeleted, cascades
                    // through FK_Contracts_Clients_ClientId and
                    // FK_WorkCompletionActs_Clients_ClientId. One client delete removes that
                    // client's contracts together with their items and workflows. It also removes
                    // the client's acts together with their items, corrections and correction
                    // lines. Consents, Documents and signing rows that carry the client's or those
                    // rows' ids are left in place, because they have no constraint.
                    table.PrimaryKey("PK_Clients", x => x.Id);
                });

            // ClientId has no foreign key to Clients, so a consent row is neither checked against
            // nor removed with its client. IsActive, RevokedAt and RevokeReason are independent
            // columns with no check constraint tying them together.
            migrationBuilder.CreateTable(
                name: "Consents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ClientId = table.Column<Guid>(type: "uuid", nullable: false),
                    ConsentType = table.Column<string>(type: "text", nullable: false),
                    Method = table.Column<string>(type: "text", nullable: false),
                    ConsentDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    RevokedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    RevokeReason = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Consents", x => x.Id);
                });

            // ContractSignings has the same columns as ActSignings, with ContractId in place of
            // ActId. Like that table, it has no foreign key, and its (ContractId, Status) index
            // below serves lookups by contract. A change to one signing table's shape is not
            // carried over to the other by anything in this migration.
            migrationBuilder.CreateTable(
                name: "ContractSignings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ContractId = table.Column<Guid>(type: "uuid", nullable: false),
                    SignatureType = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PatientPhone = table.Column<string>(type: "text", nullable: true),
                    OtpCodeHash = table.Column<string>(type: "text", nullable: true),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CertificateSubject = table.Column<string>(type: "text", nullable: true),
                    CertificateThumbprint = table.Column<string>(type: "text", nullable: true),
                    CertificateIssuer = table.Column<string>(type: "text", nullable: true),
                    SignatureFilePath = table.Column<string>(type: "text", nullable: true),
                    DocumentHash = table.Column<string>(type: "text", nullable: true),
                    SignerName = table.Column<string>(type: "text", nullable: true),
                    SignedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContractSignings", x => x.Id);
                });

            // ContractTypes is the only table with an integer key. IdentityByDefaultColumn makes
            // PostgreSQL declare it GENERATED BY DEFAULT AS IDENTITY, so an insert may omit Id and
            // take the next sequence value, or supply one explicitly. An explicit value does not
            // advance the sequence, so inserting Id 5 by hand lets the sequence later produce 5
            // and fail on the primary key.
            migrationBuilder.CreateTable(
                name: "ContractTypes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsForChildren = table.Column<bool>(type: "boolean", nullable: false),
                    IsSocial = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Contracts.ContractTypeId references this key with no delete action, so
                    // PostgreSQL rejects deleting a type that any contract still uses.
                    table.PrimaryKey("PK_ContractTypes", x => x.Id);
                });

            // Deleting a department cascades to its DashboardAdjustments and Signers. Contracts
            // reference both Departments and Signers with no action, though, so the delete fails
            // if any contract names the department or one of its signers. ContractNumberStart and
            // ContractNumberDigits are required integers with no range check.
            migrationBuilder.CreateTable(
                name: "Departments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Address = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    NumberPrefix = table.Column<string>(type: "text", nullable: true),
                    NumberPrefixPosition = table.Column<string>(type: "text", nullable: true),
                    ContractNumberStart = table.Column<int>(type: "integer", nullable: false),
                    ContractNumberDigits = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Departments", x => x.Id);
                });

            // ClientId and ContractId have no foreign keys, so document rows are neither validated
            // against nor removed with the rows those ids name. FileSizeKB is numeric rather than
            // the bigint byte count used in AccountingReports, so fractional kilobyte values are
            // stored exactly.
            migrationBuilder.CreateTable(
                name: "Documents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ClientId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContractId = table.Column<Guid>(type: "uuid", nullable: true),
                    Category = table.Column<string>(type: "text", nullable: false),
                    FileName = table.Column<string>(type: "text", nullable: false),
                    OriginalFileName = table.Column<string>(type: "text", nullable: true),
                    FilePath = table.Column<string>(type: "text", nullable: false),
                    FileSizeKB = table.Column<decimal>(type: "numeric", nullable: false),
                    MimeType = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Documents", x => x.Id);
                });

            // DocumentTemplates is keyed by FileName itself. Each file name therefore has exactly
            // one row, inserting an existing name fails, and renaming a template means changing
            // its primary key. Content and DocxData are both nullable, so a row may hold text,
            // bytea data, both or neither.
            migrationBuilder.CreateTable(
                name: "DocumentTemplates",
                columns: table => new
                {
                    FileName = table.Column<string>(type: "text", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: true),
                    DocxData = table.Column<byte[]>(type: "bytea", nullable: true),
                    Title = table.Column<string>(type: "text", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentTemplates", x => x.FileName);
                });

            // Role is stored as an integer. The unique index on (Role, PermissionKey) added below
            // allows at most one row per role and key. A second row for the same pair is rejected
            // rather than stored beside the first, so an IsAllowed change has to update the
            // existing row.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    PermissionKey = table.Column<string>(type: "text", nullable: false),
                    IsAllowed = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissions", x => x.Id);
                });

            // Services must exist before ServiceBundles and ServiceBundleItems, whose foreign keys
            // point here. Price is nullable numeric, so a service can have no price at all, which
            // is distinct from a price of zero. Code is nullable and has no unique index.
            migrationBuilder.CreateTable(
                name: "Services",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Price = table.Column<decimal>(type: "numeric", nullable: true),
                    DurationMinutes = table.Column<int>(type: "integer", nullable: false),
                    Category = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Services", x => x.Id);
                });

            // SignatureJournal has no foreign keys at all. EntityId and SigningId are nullable
            // Guids that nothing checks, so journal rows remain after the rows those ids name are
            // deleted. The three indexes below cover lookups by entity, by event time, and by
            // signature type with event.
            migrationBuilder.CreateTable(
                name: "SignatureJournal",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SignatureType = table.Column<string>(type: "text", nullable: false),
                    Event = table.Column<string>(type: "text", nullable: false),
                    EntityType = table.Column<string>(type: "text", nullable: false),
                    EntityId = table.Column<Guid>(type: "uuid", nullable: true),
                    DocumentNumber = table.Column<string>(type: "text", nullable: true),
                    FileName = table.Column<string>(type: "text", nullable: true),
                    DocumentHash = table.Column<string>(type: "text", nullable: true),
                    SignerRole = table.Column<string>(type: "text", nullable: true),
                    SignerName = table.Column<string>(type: "text", nullable: true),
                    ActorUserId = table.Column<int>(type: "integer", nullable: true),
                    ActorName = table.Column<string>(type: "text", nullable: true),
                    PatientPhoneMasked = table.Column<string>(type: "text", nullable: true),
                    SigningId = table.Column<Guid>(type: "uuid", nullable: true),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: true),
                    IsLocked = table.Column<bool>(type: "boolean", nullable: false),
                    SmsProvider = table.Column<string>(type: "text", nullable: true),
                    CertificateSubject = table.Column<string>(type: "text", nullable: true),
                    CertificateThumbprint = table.Column<string>(type: "text", nullable: true),
                    CertificateIssuer = table.Column<string>(type: "text", nullable: true),
                    Algorithm = table.Column<string>(type: "text", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    Success = table.Column<bool>(type: "boolean", nullable: false),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true),
                    Details = table.Column<string>(type: "text", nullable: true),
                    EventAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SignatureJournal", x => x.Id);
                });

            // From here on each table has foreign keys, and the creation order follows them.
            // DashboardAdjustments and Signers need Departments, and ServiceBundles needs
            // Services. Contracts needs Clients, ContractTypes, Departments and Signers, and every
            // later table needs one created above it.
            migrationBuilder.CreateTable(
                name: "DashboardAdjustments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    AdjustmentType = table.Column<string>(type: "text", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    RevenueDelta = table.Column<decimal>(type: "numeric", nullable: false),
                    ContractsDelta = table.Column<int>(type: "integer", nullable: false),
                    ActsDelta = table.Column<int>(type: "integer", nullable: false),
                    ProceduresDelta = table.Column<int>(type: "integer", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardAdjustments", x => x.Id);
                    // Cascade means that deleting a department removes its adjustment rows. All
                    // four delta columns and Amount are required, so each row must state every
                    // delta, zero included.
                    table.ForeignKey(
                        name: "FK_DashboardAdjustments_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Signers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Position = table.Column<string>(type: "text", nullable: true),
                    AuthorityNumber = table.Column<string>(type: "text", nullable: true),
                    AuthorityDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Signers", x => x.Id);
                    // Signers cascade from Departments as well. The DepartmentId index added below
                    // lets that cascade find a department's signers without scanning the table.
                    table.ForeignKey(
                        name: "FK_Signers_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ServiceBundles ties each bundle row to exactly one Services row through the required
            // BundleServiceId. The unique index on that column below lets one service back at most
            // one bundle.
            migrationBuilder.CreateTable(
                name: "ServiceBundles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BundleServiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    BundleName = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceBundles", x => x.Id);
                    // Deleting the service a bundle is tied to deletes the bundle row. Through
                    // FK_ServiceBundleItems_ServiceBundles_ServiceBundleId, that also deletes the
                    // bundle's item rows.
                    table.ForeignKey(
                        name: "FK_ServiceBundles_Services_BundleServiceId",
                        column: x => x.BundleServiceId,
                        principalTable: "Services",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ClientId is required and cascades from Clients. ContractTypeId, DepartmentId and
            // SignerId are nullable, so a contract can be saved without any of them.
            // ContractNumber is nullable and has no unique index, so the database rejects neither
            // a missing number nor a duplicate one. TotalAmount is a stored column, and nothing in
            // the schema keeps it equal to the sum of quantity times unit price over
            // ContractItems.
            migrationBuilder.CreateTable(
                name: "Contracts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ClientId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContractNumber = table.Column<string>(type: "text", nullable: true),
                    ContractDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ContractTypeId = table.Column<int>(type: "integer", nullable: true),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SignerId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    ServiceStartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ServiceEndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CancelledAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CancellationReason = table.Column<string>(type: "text", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Contracts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Contracts_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Omitting onDelete gives ReferentialAction.NoAction. PostgreSQL then rejects
                    // deleting a contract type, department or signer while a contract still
                    // references it, and it checks this at the end of the statement.
                    table.ForeignKey(
                        name: "FK_Contracts_ContractTypes_ContractTypeId",
                        column: x => x.ContractTypeId,
                        principalTable: "ContractTypes",
                        principalColumn: "Id");
                    // This is the constraint that blocks a department delete while contracts name
                    // the department, even though the department's signers and adjustments would
                    // cascade.
                    table.ForeignKey(
                        name: "FK_Contracts_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Contracts_Signers_SignerId",
                        column: x => x.SignerId,
                        principalTable: "Signers",
                        principalColumn: "Id");
                });

            // Both ServiceBundleId and ServiceId cascade, so removing either the bundle or a
            // listed service removes the item row. The unique (ServiceBundleId, ServiceId) index
            // below stops a bundle from listing the same service in two rows.
            migrationBuilder.CreateTable(
                name: "ServiceBundleItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ServiceBundleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ServiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceBundleItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ServiceBundleItems_ServiceBundles_ServiceBundleId",
                        column: x => x.ServiceBundleId,
                        principalTable: "ServiceBundles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Services now sits at the top of two cascade paths. One service delete
                    // removes item rows that name it directly. If that service also backs a
                    // bundle, the delete removes the bundle and that bundle's items through
                    // ServiceBundles.
                    table.ForeignKey(
                        name: "FK_ServiceBundleItems_Services_ServiceId",
                        column: x => x.ServiceId,
                        principalTable: "Services",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ServiceName and UnitPrice are stored in the item row, and ServiceId is nullable with
            // no foreign key. A line's name and price therefore don't depend on a Services row
            // still existing, and a changed price isn't reflected here. Items cascade from
            // Contracts.
            migrationBuilder.CreateTable(
                name: "ContractItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ContractId = table.Column<Guid>(type: "uuid", nullable: false),
                    ServiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    ServiceName = table.Column<string>(type: "text", nullable: false),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContractItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ContractItems_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique ContractId index below makes this at most one row per contract. Each
            // stage is a nullable timestamp paired with a nullable user id, and no constraint
            // orders PrintedAt, SignedAt and ScannedAt.
            migrationBuilder.CreateTable(
                name: "ContractWorkflows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ContractId = table.Column<Guid>(type: "uuid", nullable: false),
                    PrintedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    PrintedByUserId = table.Column<int>(type: "integer", nullable: true),
                    SignedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SignedByUserId = table.Column<int>(type: "integer", nullable: true),
                    ScannedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ScannedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContractWorkflows", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ContractWorkflows_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ClientId cascades from Clients, while ContractId is nullable with no delete action.
            // An act can therefore exist without a contract, and deleting a contract directly is
            // rejected while any act still names it. ActNumber is required but not unique.
            migrationBuilder.CreateTable(
                name: "WorkCompletionActs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ClientId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContractId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActNumber = table.Column<string>(type: "text", nullable: false),
                    ActDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClosingDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsGenerated = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkCompletionActs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkCompletionActs_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_WorkCompletionActs_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalTable: "Contracts",
                        principalColumn: "Id");
                });

            // Corrections cascade from WorkCompletionActs. OriginalTotalAmount,
            // CorrectedTotalAmount and RefundAmount are independent required numeric columns, and
            // nothing at the database level derives one from the others.
            migrationBuilder.CreateTable(
                name: "ActCorrections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActId = table.Column<Guid>(type: "uuid", nullable: false),
                    CorrectionNumber = table.Column<string>(type: "text", nullable: false),
                    CorrectionDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClosingDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    OriginalTotalAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CorrectedTotalAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    RefundAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActCorrections", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ActCorrections_WorkCompletionActs_ActId",
                        column: x => x.ActId,
                        principalTable: "WorkCompletionActs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // OriginalUnitPrice and DiscountPercentage are nullable, so an item can carry just
            // UnitPrice with no discount data. As in ContractItems, ServiceId has no foreign key,
            // and only ActId cascades.
            migrationBuilder.CreateTable(
                name: "ActItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActId = table.Column<Guid>(type: "uuid", nullable: false),
                    ServiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    ServiceName = table.Column<string>(type: "text", nullable: false),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric", nullable: false),
                    OriginalUnitPrice = table.Column<decimal>(type: "numeric", nullable: true),
                    DiscountPercentage = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ActItems_WorkCompletionActs_ActId",
                        column: x => x.ActId,
                        principalTable: "WorkCompletionActs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ActItemId and ServiceId have no foreign keys, so a correction line can name an act
            // item or service that no longer exists. PaidQuantity, ActualQuantity and
            // ReturnQuantity are stored separately, with no check relating them.
            migrationBuilder.CreateTable(
                name: "ActCorrectionItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActCorrectionId = table.Column<Guid>(type: "uuid", nullable: false),
                    ActItemId = table.Column<Guid>(type: "uuid", nullable: true),
                    ServiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    ServiceName = table.Column<string>(type: "text", nullable: false),
                    PaidQuantity = table.Column<int>(type: "integer", nullable: false),
                    ActualQuantity = table.Column<int>(type: "integer", nullable: false),
                    ReturnQuantity = table.Column<int>(type: "integer", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric", nullable: false),
                    OriginalAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CorrectedAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    RefundAmount = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActCorrectionItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ActCorrectionItems_ActCorrections_ActCorrectionId",
                        column: x => x.ActCorrectionId,
                        principalTable: "ActCorrections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A B-tree on (DepartmentId, ReportDate) serves queries by department alone or by
            // department plus a date range. Because DepartmentId leads, it can't efficiently serve
            // a filter on ReportDate alone, which is why the single-column index follows.
            migrationBuilder.CreateIndex(
                name: "IX_AccountingReports_DepartmentId_ReportDate",
                table: "AccountingReports",
                columns: new[] { "DepartmentId", "ReportDate" });

            migrationBuilder.CreateIndex(
                name: "IX_AccountingReports_ReportDate",
                table: "AccountingReports",
                column: "ReportDate");

            // This index is not unique, so one correction can hold several lines for the same act
            // item or for a null ActItemId. Its leading ActCorrectionId column lets the cascade
            // from ActCorrections find the lines without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_ActCorrectionItems_ActCorrectionId_ActItemId",
                table: "ActCorrectionItems",
                columns: new[] { "ActCorrectionId", "ActItemId" });

            // The leading ActId column serves the cascade from WorkCompletionActs, and
            // CorrectionDate second lets an act's corrections be read in date order from the
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_ActCorrections_ActId_CorrectionDate",
                table: "ActCorrections",
                columns: new[] { "ActId", "CorrectionDate" });

            // PostgreSQL does not index a referencing column on its own. Indexes like this one on
            // ActId, and the ones on ContractId, ClientId, DepartmentId, SignerId and ServiceId
            // below, let cascades and NoAction checks find child rows without scanning the whole
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_ActItems_ActId",
                table: "ActItems",
                column: "ActId");

            // This serves lookups of an act's signing rows by status. It is not unique, so several
            // rows with the same ActId and Status can coexist.
            migrationBuilder.CreateIndex(
                name: "IX_ActSignings_ActId_Status",
                table: "ActSignings",
                columns: new[] { "ActId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_CreatedAt",
                table: "AuditLogs",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_ContractItems_ContractId",
                table: "ContractItems",
                column: "ContractId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_ClientId",
                table: "Contracts",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_ContractTypeId",
                table: "Contracts",
                column: "ContractTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_DepartmentId",
                table: "Contracts",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_SignerId",
                table: "Contracts",
                column: "SignerId");

            migrationBuilder.CreateIndex(
                name: "IX_ContractSignings_ContractId_Status",
                table: "ContractSignings",
                columns: new[] { "ContractId", "Status" });

            // Because this index is unique, a second workflow row for the same contract fails on
            // insert, which keeps workflows one-to-one with contracts.
            migrationBuilder.CreateIndex(
                name: "IX_ContractWorkflows_ContractId",
                table: "ContractWorkflows",
                column: "ContractId",
                unique: true);

            // Together with the (DepartmentId, Date) index below, this follows the same pattern as
            // AccountingReports: one index serves date-only filters and one serves
            // department-scoped ranges.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardAdjustments_Date",
                table: "DashboardAdjustments",
                column: "Date");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardAdjustments_DepartmentId_Date",
                table: "DashboardAdjustments",
                columns: new[] { "DepartmentId", "Date" });

            // The unique constraint is enforced here, so duplicate role and permission pairs are
            // rejected at insert time.
            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_Role_PermissionKey",
                table: "RolePermissions",
                columns: new[] { "Role", "PermissionKey" },
                unique: true);

            // Being unique, this index rejects a repeated service in the same bundle. Its
            // ServiceBundleId lead also serves the cascade from ServiceBundles.
            migrationBuilder.CreateIndex(
                name: "IX_ServiceBundleItems_ServiceBundleId_ServiceId",
                table: "ServiceBundleItems",
                columns: new[] { "ServiceBundleId", "ServiceId" },
                unique: true);

            // The composite index above leads with ServiceBundleId, so lookups and cascades by
            // ServiceId alone need this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_ServiceBundleItems_ServiceId",
                table: "ServiceBundleItems",
                column: "ServiceId");

            // Unique: a second bundle pointing at the same service fails. The same index serves
            // the cascade from Services.
            migrationBuilder.CreateIndex(
                name: "IX_ServiceBundles_BundleServiceId",
                table: "ServiceBundles",
                column: "BundleServiceId",
                unique: true);

            // Lets the journal be read per entity even without a foreign key. Because EntityId is
            // nullable, rows with no entity share the null part of the key.
            migrationBuilder.CreateIndex(
                name: "IX_SignatureJournal_EntityType_EntityId",
                table: "SignatureJournal",
                columns: new[] { "EntityType", "EntityId" });

            migrationBuilder.CreateIndex(
                name: "IX_SignatureJournal_EventAt",
                table: "SignatureJournal",
                column: "EventAt");

            migrationBuilder.CreateIndex(
                name: "IX_SignatureJournal_SignatureType_Event",
                table: "SignatureJournal",
                columns: new[] { "SignatureType", "Event" });

            migrationBuilder.CreateIndex(
                name: "IX_Signers_DepartmentId",
                table: "Signers",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkCompletionActs_ClientId",
                table: "WorkCompletionActs",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkCompletionActs_ContractId",
                table: "WorkCompletionActs",
                column: "ContractId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes and the foreign keys it declares, so Down
            // needs no DropIndex or DropForeignKey calls. Tables that no foreign key points at go
            // first. All data in these tables is lost.
            migrationBuilder.DropTable(
                name: "AccountingReports");

            migrationBuilder.DropTable(
                name: "ActCorrectionItems");

            migrationBuilder.DropTable(
                name: "ActItems");

            migrationBuilder.DropTable(
                name: "ActSignings");

            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "AutoBackupSettings");

            migrationBuilder.DropTable(
                name: "Consents");

            migrationBuilder.DropTable(
                name: "ContractItems");

            migrationBuilder.DropTable(
                name: "ContractSignings");

            migrationBuilder.DropTable(
                name: "ContractWorkflows");

            migrationBuilder.DropTable(
                name: "DashboardAdjustments");

            migrationBuilder.DropTable(
                name: "Documents");

            migrationBuilder.DropTable(
                name: "DocumentTemplates");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "ServiceBundleItems");

            migrationBuilder.DropTable(
                name: "SignatureJournal");

            // ActCorrections can go only after ActCorrectionItems, whose foreign key points at it.
            migrationBuilder.DropTable(
                name: "ActCorrections");

            // ServiceBundles follows ServiceBundleItems for the same reason.
            migrationBuilder.DropTable(
                name: "ServiceBundles");

            // WorkCompletionActs follows ActItems and ActCorrections, the tables that reference
            // it.
            migrationBuilder.DropTable(
                name: "WorkCompletionActs");

            // Services goes after both ServiceBundles and ServiceBundleItems, which each hold a
            // foreign key to it.
            migrationBuilder.DropTable(
                name: "Services");

            // Contracts follows ContractItems, ContractWorkflows and WorkCompletionActs.
            migrationBuilder.DropTable(
                name: "Contracts");

            // Clients follows Contracts and WorkCompletionActs, the two tables that cascade from
            // it.
            migrationBuilder.DropTable(
                name: "Clients");

            migrationBuilder.DropTable(
                name: "ContractTypes");

            // Signers can go only after Contracts is gone, because FK_Contracts_Signers_SignerId
            // points here.
            migrationBuilder.DropTable(
                name: "Signers");

            // Departments is dropped last, after Signers, DashboardAdjustments and Contracts, all
            // of which reference it.
            migrationBuilder.DropTable(
                name: "Departments");
        }
    }
}
