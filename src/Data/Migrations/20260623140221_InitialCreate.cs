/*
 * Creates the application's whole PostgreSQL schema in Up and removes it again in Down. Up first
 * builds every table that has no foreign key, then the tables whose foreign keys point at tables
 * that already exist, and finally all indexes, so each constraint finds its target when it is
 * declared. Each table gets an integer identity primary key. Only some relations are enforced:
 * many *Id columns are plain integers the database never checks or cascades. Down drops
 * referencing tables before the tables they reference and ends with Departments, undoing
 * everything Up created.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Ixdezo.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL allows table and index creation inside a transaction, and the migrations
            // runner applies a migration in one by default, so a failure partway through Up leaves
            // none of these tables behind. ActorUserId and EntityId are plain integers with no
            // foreign key, so audit rows outlive the user or record they name, and the database
            // never checks that those ids exist. EntityId is required, so every row must carry
            // some integer there, zero included.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ActorUserId = table.Column<int>(type: "integer", nullable: true),
                    Action = table.Column<string>(type: "text", nullable: false),
                    Entity = table.Column<string>(type: "text", nullable: false),
                    EntityId = table.Column<int>(type: "integer", nullable: false),
                    DiffJson = table.Column<string>(type: "text", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The Id under this key is identity by default: PostgreSQL fills it from its
                    // own sequence when an insert leaves it out, but an explicit value is still
                    // accepted. An explicit value does not advance the sequence, so a later
                    // generated id can equal it and fail this key. The same pattern holds for
                    // every table below. As an integer it tops out at 2,147,483,647.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Nothing limits this table to a single row, and it has no index besides the key.
            // IntervalMinutes and RetentionDays are required integers with no check, so zero or
            // negative values are stored as given. LastRunAt is the only nullable column, so a row
            // can be written without it.
            migrationBuilder.CreateTable(
                name: "BackupSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    IntervalMinutes = table.Column<int>(type: "integer", nullable: false),
                    RetentionDays = table.Column<int>(type: "integer", nullable: false),
                    LastRunAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BackupSettings", x => x.Id);
                });

            // BirthDate here is text, unlike the timestamp in Clients, so the database neither
            // validates it nor orders it as a date; string comparison puts a value starting with
            // '9' after one starting with '10'. ClientId is optional and carries no foreign key.
            // An entry can therefore stand on FullName alone, or keep the id of a client that no
            // longer exists.
            migrationBuilder.CreateTable(
                name: "BlacklistEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    ClientId = table.Column<int>(type: "integer", nullable: true),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    BirthDate = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    DisabilityGroup = table.Column<string>(type: "text", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlacklistEntries", x => x.Id);
                });

            // Only metadata is stored: there is no binary column, and StoredPath and
            // OriginalFileName are text. FileSize is bigint, so sizes above the integer limit of
            // 2,147,483,647 bytes (about 2 GiB) still fit. ClientId has no foreign key, so
            // deleting a client leaves these rows and their paths in place.
            migrationBuilder.CreateTable(
                name: "ClientDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ClientId = table.Column<int>(type: "integer", nullable: false),
                    Category = table.Column<string>(type: "text", nullable: false),
                    Subject = table.Column<string>(type: "text", nullable: false),
                    OriginalFileName = table.Column<string>(type: "text", nullable: false),
                    StoredPath = table.Column<string>(type: "text", nullable: false),
                    ContentType = table.Column<string>(type: "text", nullable: false),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    UploadedBy = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientDocuments", x => x.Id);
                });

            // Clients is the principal for Contracts through a cascading key, so deleting a client
            // deletes its contracts, then their signings, route sheets, service acts and entries
            // further down. Only LastName, FirstName, the two boolean flags and the two timestamps
            // are required. Every identity, address, rehabilitation and legal representative
            // column is nullable, so a client row can start with just a first and last name.
            migrationBuilder.CreateTable(
                name: "Clients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LastName = table.Column<string>(type: "text", nullable: false),
                    FirstName = table.Column<string>(type: "text", nullable: false),
                    MiddleName = table.Column<string>(type: "text", nullable: true),
                    BirthDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsIncapacitated = table.Column<bool>(type: "boolean", nullable: false),
                    CompanionFullName = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Gender = table.Column<string>(type: "text", nullable: true),
                    Mobility = table.Column<string>(type: "text", nullable: true),
                    IdentityDocType = table.Column<string>(type: "text", nullable: true),
                    IdentitySeries = table.Column<string>(type: "text", nullable: true),
                    IdentityNumber = table.Column<string>(type: "text", nullable: true),
                    IdentityIssuedBy = table.Column<string>(type: "text", nullable: true),
                    IdentityIssueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IdentityDeptCode = table.Column<string>(type: "text", nullable: true),
                    RegistrationAddress = table.Column<string>(type: "text", nullable: true),
                    ActualAddress = table.Column<string>(type: "text", nullable: true),
                    ActualAddressSameAsRegistration = table.Column<bool>(type: "boolean", nullable: false),
                    Snils = table.Column<string>(type: "text", nullable: true),
                    OmsPolicy = table.Column<string>(type: "text", nullable: true),
                    ClientSignature = table.Column<string>(type: "text", nullable: true),
                    RelativeSignature = table.Column<string>(type: "text", nullable: true),
                    CarMake = table.Column<string>(type: "text", nullable: true),
                    CarPlate = table.Column<string>(type: "text", nullable: true),
                    RehabDiagnosisCode = table.Column<string>(type: "text", nullable: true),
                    RehabMainDiagnosis = table.Column<string>(type: "text", nullable: true),
                    RehabComorbidDiagnosis = table.Column<string>(type: "text", nullable: true),
                    RehabIcfDiagnosis = table.Column<string>(type: "text", nullable: true),
                    RehabDisabilityGroup = table.Column<string>(type: "text", nullable: true),
                    RehabRelativeFullName = table.Column<string>(type: "text", nullable: true),
                    RehabRelativeRelationship = table.Column<string>(type: "text", nullable: true),
                    RehabRelativePhone = table.Column<string>(type: "text", nullable: true),
                    LegalRepLastName = table.Column<string>(type: "text", nullable: true),
                    LegalRepFirstName = table.Column<string>(type: "text", nullable: true),
                    LegalRepMiddleName = table.Column<string>(type: "text", nullable: true),
                    LegalRepBirthDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LegalRepPhone = table.Column<string>(type: "text", nullable: true),
                    LegalRepIdentityDocType = table.Column<string>(type: "text", nullable: true),
                    LegalRepIdentitySeries = table.Column<string>(type: "text", nullable: true),
                    LegalRepIdentityNumber = table.Column<string>(type: "text", nullable: true),
                    LegalRepIdentityIssuedBy = table.Column<string>(type: "text", nullable: true),
                    LegalRepIdentityIssueDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LegalRepIdentityDeptCode = table.Column<string>(type: "text", nullable: true),
                    LegalRepRegistrationAddress = table.Column<string>(type: "text", nullable: true),
                    LegalRepSnils = table.Column<string>(type: "text", nullable: true),
                    LegalRepOmsPolicy = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // BirthDate and the other DateTime columns here are timestamp with time zone,
                    // which PostgreSQL keeps as a UTC instant without the original offset. For
                    // example, local midnight at +03:00 is stored as 21:00 UTC on the previous
                    // day. Neither CreatedAt nor UpdatedAt has a database default, so every insert
                    // must supply both, and nothing in the schema refreshes UpdatedAt when a row
                    // changes.
                    table.PrimaryKey("PK_Clients", x => x.Id);
                });

            // A block is keyed by SlotId, Date and Time, and the unique index created later allows
            // one row per combination. Date and Time are text, so that match is exact character by
            // character, and two spellings of the same moment count as separate keys. Neither
            // SlotId nor DepartmentId is a foreign key, so removing a commission slot leaves its
            // blocks behind.
            migrationBuilder.CreateTable(
                name: "CommissionBlockedSlots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    SlotId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<string>(type: "text", nullable: false),
                    Time = table.Column<string>(type: "text", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: false),
                    Note = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommissionBlockedSlots", x => x.Id);
                });

            // SlotId and ClientId are optional. Date, Time, FullName, Stage and Status are
            // required text, so an entry can exist without any slot or client record.
            // PromotedFromId and PromotedToId are nullable integers with no constraint, so the
            // database checks neither that they name rows of this table nor that the two sides of
            // a promotion agree.
            migrationBuilder.CreateTable(
                name: "CommissionEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    SlotId = table.Column<int>(type: "integer", nullable: true),
                    Stage = table.Column<string>(type: "text", nullable: false),
                    ClientId = table.Column<int>(type: "integer", nullable: true),
                    Date = table.Column<string>(type: "text", nullable: false),
                    Time = table.Column<string>(type: "text", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    BirthDate = table.Column<string>(type: "text", nullable: true),
                    DisabilityGroup = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    RegistrationAddress = table.Column<string>(type: "text", nullable: true),
                    PrimaryOrRepeat = table.Column<string>(type: "text", nullable: true),
                    Diagnosis = table.Column<string>(type: "text", nullable: true),
                    EmployeeFullName = table.Column<string>(type: "text", nullable: true),
                    CrmBitrixStatus = table.Column<string>(type: "text", nullable: true),
                    GbuApprovalStatus = table.Column<string>(type: "text", nullable: true),
                    IpraStatus = table.Column<string>(type: "text", nullable: true),
                    CommissionStatus = table.Column<string>(type: "text", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    Confirmed = table.Column<bool>(type: "boolean", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    StatusComment = table.Column<string>(type: "text", nullable: true),
                    StatusChangedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    PromotedFromId = table.Column<int>(type: "integer", nullable: true),
                    PromotedToId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Confirmed has no database default, so inserts must set it. Status is
                    // required text with no check, so any string is accepted. StatusChangedAt is
                    // nullable, and the schema does not tie it to changes of Status.
                    table.PrimaryKey("PK_CommissionEntries", x => x.Id);
                });

            // Each old/new pair (stage, date, time, slot) is nullable, so a history row may fill
            // any subset of the pairs. EntryId is indexed later but is not a foreign key, so
            // history stays when its entry is deleted and is never removed along with it.
            migrationBuilder.CreateTable(
                name: "CommissionEntryHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EntryId = table.Column<int>(type: "integer", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    OldStage = table.Column<string>(type: "text", nullable: true),
                    NewStage = table.Column<string>(type: "text", nullable: true),
                    OldDate = table.Column<string>(type: "text", nullable: true),
                    NewDate = table.Column<string>(type: "text", nullable: true),
                    OldTime = table.Column<string>(type: "text", nullable: true),
                    NewTime = table.Column<string>(type: "text", nullable: true),
                    OldSlotId = table.Column<int>(type: "integer", nullable: true),
                    NewSlotId = table.Column<int>(type: "integer", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    ActorName = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommissionEntryHistory", x => x.Id);
                });

            // WorkStart and WorkEnd are required text, and IntervalMinutes is a required integer.
            // The schema checks neither that start comes before end nor that the interval is
            // positive. Times is a separate nullable text column. SortOrder is not unique, so two
            // slots can share a position, and their relative order then depends on any further
            // sort key a query adds.
            migrationBuilder.CreateTable(
                name: "CommissionSlots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    GroupName = table.Column<string>(type: "text", nullable: true),
                    WorkStart = table.Column<string>(type: "text", nullable: false),
                    WorkEnd = table.Column<string>(type: "text", nullable: false),
                    IntervalMinutes = table.Column<int>(type: "integer", nullable: false),
                    Times = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommissionSlots", x => x.Id);
                });

            // ContractId is limited to one row per contract by the unique index below, but it is
            // not a foreign key. The row therefore stays when its contract is deleted, and an id
            // for a contract that does not exist is still accepted. IsRepeatCourse and
            // DisabilityExpiry are text, not boolean or date, so their values are not
            // type-checked.
            migrationBuilder.CreateTable(
                name: "ContractRegistryExtras",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ContractId = table.Column<int>(type: "integer", nullable: false),
                    ReferredBy = table.Column<string>(type: "text", nullable: true),
                    IsRepeatCourse = table.Column<string>(type: "text", nullable: true),
                    District = table.Column<string>(type: "text", nullable: true),
                    Region = table.Column<string>(type: "text", nullable: true),
                    DisabilityGroup = table.Column<string>(type: "text", nullable: true),
                    IcdCode = table.Column<string>(type: "text", nullable: true),
                    DiagnosisMain = table.Column<string>(type: "text", nullable: true),
                    DiagnosisConcomitant = table.Column<string>(type: "text", nullable: true),
                    Shrm = table.Column<string>(type: "text", nullable: true),
                    DisabilityExpiry = table.Column<string>(type: "text", nullable: true),
                    ServiceActDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ClosingMonth = table.Column<string>(type: "text", nullable: true),
                    PersonDays = table.Column<int>(type: "integer", nullable: true),
                    CloseDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ManualSnils = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContractRegistryExtras", x => x.Id);
                });

            // Departments is the root of most foreign keys. Signers, Contracts, RouteSheets and
            // ScanDocuments cascade from it, while DocumentTemplates and Users reference it with
            // no action. Deleting a department therefore removes its signers and contracts, with
            // everything that cascades under them, but fails while any template or user still
            // points to it.
            migrationBuilder.CreateTable(
                name: "Departments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Name gets a non-unique index later, so two departments may share a name.
                    // Code is optional and not indexed.
                    table.PrimaryKey("PK_Departments", x => x.Id);
                });

            // A signature attaches to any kind of record through the EntityType and EntityId pair
            // rather than a foreign key. The database cannot check that the target exists, and
            // nothing is removed when the target is deleted. SignerUserId is unconstrained as
            // well. Verified is required and has no default, so every insert states it.
            migrationBuilder.CreateTable(
                name: "DocumentSignatures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EntityType = table.Column<string>(type: "text", nullable: false),
                    EntityId = table.Column<int>(type: "integer", nullable: false),
                    SignatureBase64 = table.Column<string>(type: "text", nullable: false),
                    DocumentHash = table.Column<string>(type: "text", nullable: false),
                    CertificateSubject = table.Column<string>(type: "text", nullable: true),
                    CertificateThumbprint = table.Column<string>(type: "text", nullable: true),
                    CertificateIssuer = table.Column<string>(type: "text", nullable: true),
                    SignerName = table.Column<string>(type: "text", nullable: true),
                    SignerUserId = table.Column<int>(type: "integer", nullable: true),
                    Algorithm = table.Column<string>(type: "text", nullable: true),
                    Verified = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentSignatures", x => x.Id);
                });

            // ContractId is unique by the index below but is not a foreign key, so one record per
            // contract is enforced while the contract's existence is not. The five text columns at
            // the top are required. Every service count is a required integer with no default, so
            // an insert must give each one, zero included.
            migrationBuilder.CreateTable(
                name: "MobileServiceRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ContractId = table.Column<int>(type: "integer", nullable: false),
                    RehabType = table.Column<string>(type: "text", nullable: false),
                    MobilityRestrictionDegree = table.Column<string>(type: "text", nullable: false),
                    MovesUsing = table.Column<string>(type: "text", nullable: false),
                    ClinicAttachment = table.Column<string>(type: "text", nullable: false),
                    ServicesLast2Years = table.Column<string>(type: "text", nullable: false),
                    Physiotherapy = table.Column<int>(type: "integer", nullable: false),
                    LaserTherapy = table.Column<int>(type: "integer", nullable: false),
                    MagnetoTherapy = table.Column<int>(type: "integer", nullable: false),
                    LightTherapy = table.Column<int>(type: "integer", nullable: false),
                    ElectroTherapy = table.Column<int>(type: "integer", nullable: false),
                    Darsonvalization = table.Column<int>(type: "integer", nullable: false),
                    Phonophoresis = table.Column<int>(type: "integer", nullable: false),
                    MechanoTherapy = table.Column<int>(type: "integer", nullable: false),
                    KinesoTherapy = table.Column<int>(type: "integer", nullable: false),
                    HydrokinesoTherapy = table.Column<int>(type: "integer", nullable: false),
                    PsychoTherapy = table.Column<int>(type: "integer", nullable: false),
                    KinesioTaping = table.Column<int>(type: "integer", nullable: false),
                    BiofeedbackTherapy = table.Column<int>(type: "integer", nullable: false),
                    TherapeuticExercise = table.Column<int>(type: "integer", nullable: false),
                    TherapeuticMassage = table.Column<int>(type: "integer", nullable: false),
                    ManualMassage = table.Column<int>(type: "integer", nullable: false),
                    LymphaticDrainageMassage = table.Column<int>(type: "integer", nullable: false),
                    Reflexotherapy = table.Column<int>(type: "integer", nullable: false),
                    SpeechTherapyTotal = table.Column<int>(type: "integer", nullable: false),
                    SpeechTherapyExam = table.Column<int>(type: "integer", nullable: false),
                    SpeechTherapyLesson = table.Column<int>(type: "integer", nullable: false),
                    SpeechTherapyMassage = table.Column<int>(type: "integer", nullable: false),
                    Observation = table.Column<int>(type: "integer", nullable: false),
                    HealthChangeAssessment = table.Column<int>(type: "integer", nullable: false),
                    LeisureSkillsTraining = table.Column<int>(type: "integer", nullable: false),
                    SocioculturalParticipation = table.Column<int>(type: "integer", nullable: false),
                    LiteratureProvision = table.Column<int>(type: "integer", nullable: false),
                    CultureVisitAssistance = table.Column<int>(type: "integer", nullable: false),
                    LeisureProgramsDevelopment = table.Column<int>(type: "integer", nullable: false),
                    CapabilitiesDiagnosticsEcg = table.Column<int>(type: "integer", nullable: false),
                    CapabilitiesDiagnostics = table.Column<int>(type: "integer", nullable: false),
                    SocioPedagogicalDiagnostics = table.Column<int>(type: "integer", nullable: false),
                    SelfCareSkillsRestoration = table.Column<int>(type: "integer", nullable: false),
                    SocialEnvironmentConsulting = table.Column<int>(type: "integer", nullable: false),
                    PedagogicalEducation = table.Column<int>(type: "integer", nullable: false),
                    SocioPedagogicalPatronage = table.Column<int>(type: "integer", nullable: false),
                    PsychologicalConsulting = table.Column<int>(type: "integer", nullable: false),
                    PsychologicalDiagnostics = table.Column<int>(type: "integer", nullable: false),
                    PsychologicalCorrection = table.Column<int>(type: "integer", nullable: false),
                    PsychotherapeuticHelp = table.Column<int>(type: "integer", nullable: false),
                    PsychologicalPrevention = table.Column<int>(type: "integer", nullable: false),
                    SocioPsychologicalTraining = table.Column<int>(type: "integer", nullable: false),
                    SocioPsychologicalPatronage = table.Column<int>(type: "integer", nullable: false),
                    ServicesIntroduction = table.Column<int>(type: "integer", nullable: false),
                    ClothingRepair = table.Column<int>(type: "integer", nullable: false),
                    Macrame = table.Column<int>(type: "integer", nullable: false),
                    Knitting = table.Column<int>(type: "integer", nullable: false),
                    Embroidery = table.Column<int>(type: "integer", nullable: false),
                    DrawingBasics = table.Column<int>(type: "integer", nullable: false),
                    PaintingBasics = table.Column<int>(type: "integer", nullable: false),
                    Plasticineography = table.Column<int>(type: "integer", nullable: false),
                    Applique = table.Column<int>(type: "integer", nullable: false),
                    Sewing = table.Column<int>(type: "integer", nullable: false),
                    Beadwork = table.Column<int>(type: "integer", nullable: false),
                    FeltingWool = table.Column<int>(type: "integer", nullable: false),
                    LaborTherapy = table.Column<int>(type: "integer", nullable: false),
                    PedagogicalCorrection = table.Column<int>(type: "integer", nullable: false),
                    CorrectionalEducation = table.Column<int>(type: "integer", nullable: false),
                    VocationalInforming = table.Column<int>(type: "integer", nullable: false),
                    VocationalConsulting = table.Column<int>(type: "integer", nullable: false),
                    VocationalTraining = table.Column<int>(type: "integer", nullable: false),
                    IndustrialAdaptation = table.Column<int>(type: "integer", nullable: false),
                    GreenWorkshop = table.Column<int>(type: "integer", nullable: false),
                    SoapMaking = table.Column<int>(type: "integer", nullable: false),
                    CreativeWorkshop = table.Column<int>(type: "integer", nullable: false),
                    ComputerLiteracy = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // None of the service count columns has a check constraint, so negative counts
                    // are stored as given. Any change to the list of services is a change to this
                    // table's columns.
                    table.PrimaryKey("PK_MobileServiceRecords", x => x.Id);
                });

            // RouteSheetEntries.ProcedureId points here with a cascading key, so deleting a
            // procedure deletes every route sheet entry that used it. This table's own
            // DepartmentId is a plain integer, so a procedure is not removed with its department.
            migrationBuilder.CreateTable(
                name: "Procedures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The index created later on DepartmentId and Name is not unique, so the same
                    // procedure name may appear twice within one department.
                    table.PrimaryKey("PK_Procedures", x => x.Id);
                });

            // The unique index on Role holds this table to one row per role. Role is compared as
            // exact, case-sensitive text, so 'Admin' and 'admin' would be two rows, and no key
            // ties Role to Users.Role. Each permission is a separate required boolean with no
            // default, so a new row must state every flag.
            migrationBuilder.CreateTable(
                name: "RolePermissionsSet",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Role = table.Column<string>(type: "text", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: true),
                    ClientsView = table.Column<bool>(type: "boolean", nullable: false),
                    ClientsCreate = table.Column<bool>(type: "boolean", nullable: false),
                    ClientsEdit = table.Column<bool>(type: "boolean", nullable: false),
                    ClientsDelete = table.Column<bool>(type: "boolean", nullable: false),
                    ContractsView = table.Column<bool>(type: "boolean", nullable: false),
                    ContractsCreate = table.Column<bool>(type: "boolean", nullable: false),
                    ContractsEdit = table.Column<bool>(type: "boolean", nullable: false),
                    ContractsDelete = table.Column<bool>(type: "boolean", nullable: false),
                    RouteSheetsView = table.Column<bool>(type: "boolean", nullable: false),
                    RouteSheetsCreate = table.Column<bool>(type: "boolean", nullable: false),
                    RouteSheetsEdit = table.Column<bool>(type: "boolean", nullable: false),
                    RouteSheetsDelete = table.Column<bool>(type: "boolean", nullable: false),
                    SelletorView = table.Column<bool>(type: "boolean", nullable: false),
                    SelletorCreate = table.Column<bool>(type: "boolean", nullable: false),
                    SelletorEdit = table.Column<bool>(type: "boolean", nullable: false),
                    SelletorDelete = table.Column<bool>(type: "boolean", nullable: false),
                    TemplatesView = table.Column<bool>(type: "boolean", nullable: false),
                    TemplatesEdit = table.Column<bool>(type: "boolean", nullable: false),
                    SettingsView = table.Column<bool>(type: "boolean", nullable: false),
                    UsersView = table.Column<bool>(type: "boolean", nullable: false),
                    UsersEdit = table.Column<bool>(type: "boolean", nullable: false),
                    AuditView = table.Column<bool>(type: "boolean", nullable: false),
                    BackupsView = table.Column<bool>(type: "boolean", nullable: false),
                    BackupsManage = table.Column<bool>(type: "boolean", nullable: false),
                    PermissionsEdit = table.Column<bool>(type: "boolean", nullable: false),
                    DataCorrection = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissionsSet", x => x.Id);
                });

            // Blocks here are keyed by SpecialistId, Date and StartTime, but that index is not
            // unique, so the same specialist time can be blocked twice. A second index on
            // DepartmentId and Date supports lookups by department and day. Date and StartTime are
            // text and are not validated as times.
            migrationBuilder.CreateTable(
                name: "SlotBlockedSlots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    SpecialistId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<string>(type: "text", nullable: false),
                    StartTime = table.Column<string>(type: "text", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: false),
                    Note = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SlotBlockedSlots", x => x.Id);
                });

            // These patients form a list of their own, with no column or key linking them to
            // Clients. BirthDate is text, and Status is required with no default or check.
            // SlotScheduleEntries and SlotWaitlistEntries hold PatientId as plain integers, so no
            // constraint points at this table.
            migrationBuilder.CreateTable(
                name: "SlotPatients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    BirthDate = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SlotPatients", x => x.Id);
                });

            // DefaultDuration and MaxParticipants are required integers with no check, so zero or
            // negative values are accepted. BackgroundColor is required text stored exactly as
            // given. IsActive has no default, and inactive rows stay in the table, so any
            // filtering of them is up to queries.
            migrationBuilder.CreateTable(
                name: "SlotProcedures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ShortName = table.Column<string>(type: "text", nullable: true),
                    Category = table.Column<string>(type: "text", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    DefaultDuration = table.Column<int>(type: "integer", nullable: false),
                    PaymentType = table.Column<string>(type: "text", nullable: false),
                    MaxParticipants = table.Column<int>(type: "integer", nullable: false),
                    BackgroundColor = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SlotProcedures", x => x.Id);
                });

            // Floor is the only optional number, while Capacity is required. Number is text, so a
            // value with leading zeros is kept as typed. RoomType, Status and Color are required
            // strings without checks.
            migrationBuilder.CreateTable(
                name: "SlotRooms",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Number = table.Column<string>(type: "text", nullable: true),
                    RoomType = table.Column<string>(type: "text", nullable: false),
                    Floor = table.Column<int>(type: "integer", nullable: true),
                    Capacity = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Color = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SlotRooms", x => x.Id);
                });

            // SpecialistId, ProcedureId and PatientId are required and RoomId is optional, but
            // none of them is a foreign key. The database checks neither that they exist nor that
            // bookings do not overlap, so two rows for the same specialist, date and start time
            // are both accepted. Date, StartTime and EndTime are text, so EndTime coming after
            // StartTime is not enforced either.
            migrationBuilder.CreateTable(
                name: "SlotScheduleEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<string>(type: "text", nullable: false),
                    StartTime = table.Column<string>(type: "text", nullable: false),
                    EndTime = table.Column<string>(type: "text", nullable: false),
                    SpecialistId = table.Column<int>(type: "integer", nullable: false),
                    ProcedureId = table.Column<int>(type: "integer", nullable: false),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    RoomId = table.Column<int>(type: "integer", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PaymentType = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CopyBatch = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The two indexes created later lead with DepartmentId and with SpecialistId,
                    // each followed by Date, so day lookups for one department or one specialist
                    // are index scans. A query by PatientId or RoomId gets no index. CopyBatch is
                    // free text that is neither indexed nor checked.
                    table.PrimaryKey("PK_SlotScheduleEntries", x => x.Id);
                });

            // The unique index on the pair stops the same specialist and procedure link from being
            // stored twice. Because the pair leads with SpecialistId, lookups by specialist use
            // it, while lookups by ProcedureId alone get no efficient prefix match.
            migrationBuilder.CreateTable(
                name: "SlotSpecialistProcedures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SpecialistId = table.Column<int>(type: "integer", nullable: false),
                    ProcedureId = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SlotSpecialistProcedures", x => x.Id);
                });

            // MaxDailyLoad is nullable and unchecked, and nothing in the schema compares it with
            // the number of schedule entries. Color and Status are required text, and SortOrder is
            // not unique.
            migrationBuilder.CreateTable(
                name: "SlotSpecialists",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    ShortName = table.Column<string>(type: "text", nullable: true),
                    Position = table.Column<string>(type: "text", nullable: true),
                    Specialization = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    GroupName = table.Column<string>(type: "text", nullable: true),
                    Color = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    MaxDailyLoad = table.Column<int>(type: "integer", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SlotSpecialists", x => x.Id);
                });

            // Priority is a required integer with no default and no uniqueness, so ties are
            // possible, and the order among equal priorities depends on the query. ProcedureId is
            // optional, so an entry may name no procedure.
            migrationBuilder.CreateTable(
                name: "SlotWaitlistEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    ProcedureId = table.Column<int>(type: "integer", nullable: true),
                    Priority = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SlotWaitlistEntries", x => x.Id);
                });

            // Same shape as BlacklistEntries, with Diagnosis in place of Reason: FullName is
            // required, ClientId is optional and unconstrained, and BirthDate is kept as text. It
            // shares no key with SlotWaitlistEntries.
            migrationBuilder.CreateTable(
                name: "WaitingListEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    ClientId = table.Column<int>(type: "integer", nullable: true),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    BirthDate = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    DisabilityGroup = table.Column<string>(type: "text", nullable: true),
                    Diagnosis = table.Column<string>(type: "text", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WaitingListEntries", x => x.Id);
                });

            // All tables without a foreign key come before this one, so Departments already exists
            // when the constraint below names it. DepartmentId is nullable, so a template may
            // belong to no department. HtmlContent is required, while DocxFilePath may be null.
            migrationBuilder.CreateTable(
                name: "DocumentTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    DepartmentId = table.Column<int>(type: "integer", nullable: true),
                    HtmlContent = table.Column<string>(type: "text", nullable: false),
                    DocxFilePath = table.Column<string>(type: "text", nullable: true),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentTemplates", x => x.Id);
                    // No onDelete is given, so the key uses no action: deleting a department fails
                    // while any template still points to it, and a null DepartmentId is never
                    // checked. Foreign key, primary key and index names are stored in the
                    // database, so any later change that drops or renames one must use these exact
                    // names.
                    table.ForeignKey(
                        name: "FK_DocumentTemplates_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id");
                });

            // Each signer needs a department. PowerOfAttorneyDate is a DateOnly mapped to a plain
            // date column, so it keeps only the calendar day, with no time or zone, unlike the
            // timestamp columns elsewhere.
            migrationBuilder.CreateTable(
                name: "Signers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Position = table.Column<string>(type: "text", nullable: false),
                    PowerOfAttorneyNumber = table.Column<string>(type: "text", nullable: true),
                    PowerOfAttorneyDate = table.Column<DateOnly>(type: "date", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Signers", x => x.Id);
                    // Cascade: deleting a department deletes its signers. Contracts also cascade
                    // from Signers, so the contracts those signers appear on go with them.
                    table.ForeignKey(
                        name: "FK_Signers_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Username is held unique by an index created later. PostgreSQL text comparison is
            // case-sensitive, so 'Admin' and 'admin' are two distinct users to that index.
            // PasswordHash, Role, FullName and Position are required, and SelletorRole is an
            // optional integer.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Username = table.Column<string>(type: "text", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false),
                    Role = table.Column<string>(type: "text", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Position = table.Column<string>(type: "text", nullable: false),
                    DepartmentId = table.Column<int>(type: "integer", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    SelletorRole = table.Column<int>(type: "integer", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    // The department is optional and has no action on delete, so a department that
                    // still has users cannot be deleted until those users are moved or their
                    // DepartmentId is cleared.
                    table.ForeignKey(
                        name: "FK_Users_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id");
                });

            // A contract requires a client, department, signer and template, and each is a
            // cascading foreign key, so removing any one of those four deletes the contract and
            // its cascading dependants. ContractNumber is required but neither indexed nor unique,
            // so duplicate numbers are possible.
            migrationBuilder.CreateTable(
                name: "Contracts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ClientId = table.Column<int>(type: "integer", nullable: false),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    SignerId = table.Column<int>(type: "integer", nullable: false),
                    TemplateId = table.Column<int>(type: "integer", nullable: false),
                    ContractNumber = table.Column<string>(type: "text", nullable: false),
                    HtmlContent = table.Column<string>(type: "text", nullable: false),
                    DocxFilePath = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // HtmlContent is a column of its own here, separate from the template's, so
                    // the database keeps no link between the two texts.
                    table.PrimaryKey("PK_Contracts", x => x.Id);
                    // Four cascade paths meet in this table: Clients, Departments,
                    // DocumentTemplates and Signers. PostgreSQL allows this, and a department
                    // delete can reach the same contract both through this table's own
                    // DepartmentId and through its signers.
                    table.ForeignKey(
                        name: "FK_Contracts_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Contracts_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a template deletes every contract made from it, not only the
                    // template row.
                    table.ForeignKey(
                        name: "FK_Contracts_DocumentTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "DocumentTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a signer likewise removes every contract that names that signer.
                    table.ForeignKey(
                        name: "FK_Contracts_Signers_SignerId",
                        column: x => x.SignerId,
                        principalTable: "Signers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Signer, certificate and document details are held in the journal's own columns. Only
            // ActorUserId is a foreign key, while DocumentSignatureId, SigningId and EntityId are
            // plain integers, so journal rows do not depend on those records still existing.
            // EventAt and CreatedAt are separate required timestamps.
            migrationBuilder.CreateTable(
                name: "SignatureJournal",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SignatureType = table.Column<string>(type: "text", nullable: false),
                    Event = table.Column<string>(type: "text", nullable: false),
                    EntityType = table.Column<string>(type: "text", nullable: true),
                    EntityId = table.Column<int>(type: "integer", nullable: false),
                    DocumentNumber = table.Column<string>(type: "text", nullable: true),
                    DocumentFileName = table.Column<string>(type: "text", nullable: true),
                    DocumentHash = table.Column<string>(type: "text", nullable: true),
                    SignerRole = table.Column<string>(type: "text", nullable: true),
                    SignerName = table.Column<string>(type: "text", nullable: true),
                    SignerPosition = table.Column<string>(type: "text", nullable: true),
                    ActorUserId = table.Column<int>(type: "integer", nullable: true),
                    PatientPhoneMasked = table.Column<string>(type: "text", nullable: true),
                    SigningId = table.Column<int>(type: "integer", nullable: true),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    IsLocked = table.Column<bool>(type: "boolean", nullable: false),
                    SmsProvider = table.Column<string>(type: "text", nullable: true),
                    CertificateSubject = table.Column<string>(type: "text", nullable: true),
                    CertificateThumbprint = table.Column<string>(type: "text", nullable: true),
                    CertificateIssuer = table.Column<string>(type: "text", nullable: true),
                    CertificateSerialNumber = table.Column<string>(type: "text", nullable: true),
                    CertificateValidFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CertificateValidTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Algorithm = table.Column<string>(type: "text", nullable: true),
                    CryptoVerified = table.Column<bool>(type: "boolean", nullable: true),
                    DocumentSignatureId = table.Column<int>(type: "integer", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    Success = table.Column<bool>(type: "boolean", nullable: false),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true),
                    EventAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // CryptoVerified is a nullable boolean with three states: true, false and
                    // null. A filter such as CryptoVerified = false does not return the null rows
                    // in SQL. FailedAttempts and IsLocked are required with no default.
                    table.PrimaryKey("PK_SignatureJournal", x => x.Id);
                    // Set null on delete: removing a user keeps their journal rows and clears
                    // ActorUserId. This action needs the column to be nullable, since PostgreSQL
                    // cannot set a not-null column to null.
                    table.ForeignKey(
                        name: "FK_SignatureJournal_Users_ActorUserId",
                        column: x => x.ActorUserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Two author columns exist. Only AuthorId is a foreign key and indexed, so
            // AuthorUserId is never checked against Users. IsPublished gets its own index later,
            // while IsPinned does not.
            migrationBuilder.CreateTable(
                name: "SystemMessages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: false),
                    IsPublished = table.Column<bool>(type: "boolean", nullable: false),
                    IsPinned = table.Column<bool>(type: "boolean", nullable: false),
                    AuthorUserId = table.Column<int>(type: "integer", nullable: true),
                    AuthorId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PublishedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemMessages", x => x.Id);
                    // No action on delete: a user who authored a message cannot be deleted while
                    // AuthorId still names them. This differs from the journal's set-null key.
                    table.ForeignKey(
                        name: "FK_SystemMessages_Users_AuthorId",
                        column: x => x.AuthorId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // Token is made unique by a later index, so a lookup by token finds at most one row.
            // ContractId has only a plain index, so one contract may have many signings. OtpCode
            // and PatientPhone are required. ExpiresAt is required, but the database never
            // compares it with the clock.
            migrationBuilder.CreateTable(
                name: "ContractSignings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ContractId = table.Column<int>(type: "integer", nullable: false),
                    Token = table.Column<string>(type: "text", nullable: false),
                    OtpCode = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PatientPhone = table.Column<string>(type: "text", nullable: false),
                    SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ViewedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SignedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    DocumentHash = table.Column<string>(type: "text", nullable: true),
                    SignedHtml = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // FailedAttempts and LockedUntil are plain stored columns: the schema neither
                    // increments the count nor sets the lock, and nothing bounds the count.
                    // SignedHtml and DocumentHash are nullable.
                    table.PrimaryKey("PK_ContractSignings", x => x.Id);
                    // Cascade: deleting a contract deletes its signings, and their tokens with
                    // them.
                    table.ForeignKey(
                        name: "FK_ContractSignings_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A contract may have several route sheets, since the ContractId index is not unique.
            // PersonDays is required, with no check against the number of entries. SpecialistNames
            // and DayComments are free text. StartDate is a timestamp with time zone, not a plain
            // date.
            migrationBuilder.CreateTable(
                name: "RouteSheets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ContractId = table.Column<int>(type: "integer", nullable: false),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PersonDays = table.Column<int>(type: "integer", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SpecialistNames = table.Column<string>(type: "text", nullable: true),
                    DayComments = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RouteSheets", x => x.Id);
                    // Route sheets cascade from both their contract and their department, so
                    // either delete removes them and, through the entries' own cascade, their
                    // RouteSheetEntries as well.
                    table.ForeignKey(
                        name: "FK_RouteSheets_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RouteSheets_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An act needs a contract, while its template is optional. DocxFilePath is required
            // here, unlike on Contracts and DocumentTemplates where it may be null.
            // EmployeeSignedAt and PatientSignedAt are separate nullable timestamps, with no rule
            // on which comes first.
            migrationBuilder.CreateTable(
                name: "ServiceActs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ContractId = table.Column<int>(type: "integer", nullable: false),
                    TemplateId = table.Column<int>(type: "integer", nullable: true),
                    ActNumber = table.Column<string>(type: "text", nullable: false),
                    DocxFilePath = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    EmployeeSignedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    PatientSignedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    PatientPhone = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceActs", x => x.Id);
                    // Cascade: deleting a contract deletes its acts, and through ActSignings'
                    // cascade, their signings too.
                    table.ForeignKey(
                        name: "FK_ServiceActs_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action: deleting a template fails if, after its cascades have run, any
                    // act still names it. A null TemplateId is never checked.
                    table.ForeignKey(
                        name: "FK_ServiceActs_DocumentTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "DocumentTemplates",
                        principalColumn: "Id");
                });

            // The unique index below allows one entry per route sheet, procedure and Date. Date is
            // a full timestamp with time zone, so two entries on the same calendar day at
            // different instants, for example 00:00 and 12:00 UTC, are distinct keys. Completed is
            // required with no default.
            migrationBuilder.CreateTable(
                name: "RouteSheetEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RouteSheetId = table.Column<int>(type: "integer", nullable: false),
                    ProcedureId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Completed = table.Column<bool>(type: "boolean", nullable: false),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RouteSheetEntries", x => x.Id);
                    // Cascade from Procedures: deleting a procedure removes its entries across all
                    // route sheets.
                    table.ForeignKey(
                        name: "FK_RouteSheetEntries_Procedures_ProcedureId",
                        column: x => x.ProcedureId,
                        principalTable: "Procedures",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from RouteSheets: deleting a sheet removes all of its entries.
                    table.ForeignKey(
                        name: "FK_RouteSheetEntries_RouteSheets_RouteSheetId",
                        column: x => x.RouteSheetId,
                        principalTable: "RouteSheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both ContractId and RouteSheetId are nullable and no check requires either, so a
            // scan can point to a contract, a route sheet, both or neither; only DepartmentId is
            // required. Kind is required text, and nothing ties it to which id is set.
            migrationBuilder.CreateTable(
                name: "ScanDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    ContractId = table.Column<int>(type: "integer", nullable: true),
                    RouteSheetId = table.Column<int>(type: "integer", nullable: true),
                    DepartmentId = table.Column<int>(type: "integer", nullable: false),
                    OriginalFileName = table.Column<string>(type: "text", nullable: false),
                    StoredPath = table.Column<string>(type: "text", nullable: false),
                    ContentType = table.Column<string>(type: "text", nullable: false),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    UploadedBy = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScanDocuments", x => x.Id);
                    // No action: a contract, whether deleted directly or through a cascade from
                    // its client, department, template or signer, is blocked while a scan still
                    // names it after that statement's cascades. A scan in the same department is
                    // cascaded in the same statement and so does not block.
                    table.ForeignKey(
                        name: "FK_ScanDocuments_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalTable: "Contracts",
                        principalColumn: "Id");
                    // Cascade: deleting a department removes its scans.
                    table.ForeignKey(
                        name: "FK_ScanDocuments_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action, as for contracts: a route sheet, even one removed by its
                    // contract's cascade, is blocked while a scan still names it, unless that scan
                    // is removed in the same statement.
                    table.ForeignKey(
                        name: "FK_ScanDocuments_RouteSheets_RouteSheetId",
                        column: x => x.RouteSheetId,
                        principalTable: "RouteSheets",
                        principalColumn: "Id");
                });

            // Holds the same signing columns as ContractSignings, minus ViewedAt and SignedHtml.
            // ActId is required and cascades from ServiceActs. OtpCode and PatientPhone are
            // required here too.
            migrationBuilder.CreateTable(
                name: "ActSignings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ActId = table.Column<int>(type: "integer", nullable: false),
                    Token = table.Column<string>(type: "text", nullable: false),
                    OtpCode = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PatientPhone = table.Column<string>(type: "text", nullable: false),
                    SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SignedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    DocumentHash = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActSignings", x => x.Id);
                    // Cascade from ServiceActs completes the chain: a contract delete removes its
                    // acts, and then their signings.
                    table.ForeignKey(
                        name: "FK_ActSignings_ServiceActs_ActId",
                        column: x => x.ActId,
                        principalTable: "ServiceActs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes come after all the tables they use. In PostgreSQL a unique index also
            // enforces uniqueness, rejecting any insert or update that would duplicate its key.
            // Only ActId is indexed on this table, so a lookup by Token has no index to use and
            // scans the table, and the same token may appear twice.
            migrationBuilder.CreateIndex(
                name: "IX_ActSignings_ActId",
                table: "ActSignings",
                column: "ActId");

            // BlacklistEntries, CommissionSlots, SlotPatients, SlotProcedures, SlotRooms,
            // SlotSpecialists, SlotWaitlistEntries and WaitingListEntries each get a single-column
            // DepartmentId index. Filtering a department's rows therefore uses an index, even
            // though none of those DepartmentId columns is a foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_BlacklistEntries_DepartmentId",
                table: "BlacklistEntries",
                column: "DepartmentId");

            // ClientId leads both this index and the next one, so a lookup by client alone can use
            // either.
            migrationBuilder.CreateIndex(
                name: "IX_ClientDocuments_ClientId",
                table: "ClientDocuments",
                column: "ClientId");

            // Not unique, so the same client, subject and category can repeat. A lookup by client
            // and subject uses its first two columns.
            migrationBuilder.CreateIndex(
                name: "IX_ClientDocuments_ClientId_Subject_Category",
                table: "ClientDocuments",
                columns: new[] { "ClientId", "Subject", "Category" });

            // B-tree prefix rule: a search by LastName, or by LastName and FirstName, can use this
            // index, but one by FirstName or BirthDate alone cannot start from it. It is not
            // unique, so two clients with the same name and birth date are both stored.
            migrationBuilder.CreateIndex(
                name: "IX_Clients_LastName_FirstName_MiddleName_BirthDate",
                table: "Clients",
                columns: new[] { "LastName", "FirstName", "MiddleName", "BirthDate" });

            // Unique: a second block for the same slot, date string and time string fails with a
            // unique violation instead of creating a duplicate, so writers must expect that error.
            migrationBuilder.CreateIndex(
                name: "IX_CommissionBlockedSlots_SlotId_Date_Time",
                table: "CommissionBlockedSlots",
                columns: new[] { "SlotId", "Date", "Time" },
                unique: true);

            // Leads with DepartmentId, so a department's entries filtered by Stage form one index
            // range. Filtering by Stage alone is not served by it.
            migrationBuilder.CreateIndex(
                name: "IX_CommissionEntries_DepartmentId_Stage",
                table: "CommissionEntries",
                columns: new[] { "DepartmentId", "Stage" });

            // Lets an entry's history be read without a table scan, even though EntryId is not a
            // foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_CommissionEntryHistory_EntryId",
                table: "CommissionEntryHistory",
                column: "EntryId");

            migrationBuilder.CreateIndex(
                name: "IX_CommissionSlots_DepartmentId",
                table: "CommissionSlots",
                column: "DepartmentId");

            // Unique and not null: inserting a second extras row for the same contract fails, so
            // changes must find and update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_ContractRegistryExtras_ContractId",
                table: "ContractRegistryExtras",
                column: "ContractId",
                unique: true);

            // PostgreSQL does not index foreign key columns on its own. This index and the next
            // three let a delete on Clients, Departments, Signers or DocumentTemplates find the
            // contracts to cascade to without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Contracts_ClientId",
                table: "Contracts",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_DepartmentId",
                table: "Contracts",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_SignerId",
                table: "Contracts",
                column: "SignerId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_TemplateId",
                table: "Contracts",
                column: "TemplateId");

            // Supports the cascade from Contracts and listing a contract's signings. It is not
            // unique, so several signings per contract are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_ContractSignings_ContractId",
                table: "ContractSignings",
                column: "ContractId");

            // Unique across all signings rather than per contract, so no two rows anywhere may
            // share a token, and a duplicate insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_ContractSignings_Token",
                table: "ContractSignings",
                column: "Token",
                unique: true);

            // Not unique, so duplicate department names are allowed. The index only speeds up
            // lookups and sorting by name.
            migrationBuilder.CreateIndex(
                name: "IX_Departments_Name",
                table: "Departments",
                column: "Name");

            // EntityType leads, so the index serves lookups by type, or by type and id, but not by
            // id alone. It is not unique, so one record may have many signatures.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentSignatures_EntityType_EntityId",
                table: "DocumentSignatures",
                columns: new[] { "EntityType", "EntityId" });

            // Also covers the foreign key column. It is not unique, so a department may hold two
            // templates with the same name, and PostgreSQL b-tree indexes include the rows with a
            // null DepartmentId.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentTemplates_DepartmentId_Name",
                table: "DocumentTemplates",
                columns: new[] { "DepartmentId", "Name" });

            // Unique: at most one service record per contract id.
            migrationBuilder.CreateIndex(
                name: "IX_MobileServiceRecords_ContractId",
                table: "MobileServiceRecords",
                column: "ContractId",
                unique: true);

            // Also speeds up listing a department's procedures by name. It is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_Procedures_DepartmentId_Name",
                table: "Procedures",
                columns: new[] { "DepartmentId", "Name" });

            // Unique, so a second row for an existing role string fails. Case differences make
            // separate rows.
            migrationBuilder.CreateIndex(
                name: "IX_RolePermissionsSet_Role",
                table: "RolePermissionsSet",
                column: "Role",
                unique: true);

            // Supports the cascade from Procedures, which would otherwise scan every entry to find
            // the ones to delete.
            migrationBuilder.CreateIndex(
                name: "IX_RouteSheetEntries_ProcedureId",
                table: "RouteSheetEntries",
                column: "ProcedureId");

            // Unique per route sheet, procedure and exact timestamp. RouteSheetId leads, so
            // reading one sheet's entries also uses this index.
            migrationBuilder.CreateIndex(
                name: "IX_RouteSheetEntries_RouteSheetId_ProcedureId_Date",
                table: "RouteSheetEntries",
                columns: new[] { "RouteSheetId", "ProcedureId", "Date" },
                unique: true);

            // This index and the next support the two cascades into RouteSheets and listing by
            // contract or department.
            migrationBuilder.CreateIndex(
                name: "IX_RouteSheets_ContractId",
                table: "RouteSheets",
                column: "ContractId");

            migrationBuilder.CreateIndex(
                name: "IX_RouteSheets_DepartmentId",
                table: "RouteSheets",
                column: "DepartmentId");

            // Supports the no-action check when a contract is deleted, which must look for scans
            // still naming it.
            migrationBuilder.CreateIndex(
                name: "IX_ScanDocuments_ContractId",
                table: "ScanDocuments",
                column: "ContractId");

            // DepartmentId then CreatedAt, so a department's scans ordered by time, newest first
            // included, can be read straight from the index without a separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_ScanDocuments_DepartmentId_CreatedAt",
                table: "ScanDocuments",
                columns: new[] { "DepartmentId", "CreatedAt" });

            // Supports the no-action check on route sheet deletes and listing a sheet's scans.
            migrationBuilder.CreateIndex(
                name: "IX_ScanDocuments_RouteSheetId",
                table: "ScanDocuments",
                column: "RouteSheetId");

            // Supports the cascade from Contracts and listing a contract's acts.
            migrationBuilder.CreateIndex(
                name: "IX_ServiceActs_ContractId",
                table: "ServiceActs",
                column: "ContractId");

            // Supports the no-action check on template deletes.
            migrationBuilder.CreateIndex(
                name: "IX_ServiceActs_TemplateId",
                table: "ServiceActs",
                column: "TemplateId");

            // Lets the set-null action on user deletes find that user's journal rows without a
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_SignatureJournal_ActorUserId",
                table: "SignatureJournal",
                column: "ActorUserId");

            // EntityType leads, matching the pairing used in DocumentSignatures, so lookups by
            // type, or by type and id, are served.
            migrationBuilder.CreateIndex(
                name: "IX_SignatureJournal_EntityType_EntityId",
                table: "SignatureJournal",
                columns: new[] { "EntityType", "EntityId" });

            // Supports time-range queries and ordering on EventAt.
            migrationBuilder.CreateIndex(
                name: "IX_SignatureJournal_EventAt",
                table: "SignatureJournal",
                column: "EventAt");

            // Supports filtering by signature type, or by type and event together.
            migrationBuilder.CreateIndex(
                name: "IX_SignatureJournal_SignatureType_Event",
                table: "SignatureJournal",
                columns: new[] { "SignatureType", "Event" });

            // Covers the cascading DepartmentId key and ordering a department's signers by name.
            // It is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_Signers_DepartmentId_FullName",
                table: "Signers",
                columns: new[] { "DepartmentId", "FullName" });

            // By department and date. Date is text, so a range over several days uses this index
            // in date order only if the stored strings sort that way.
            migrationBuilder.CreateIndex(
                name: "IX_SlotBlockedSlots_DepartmentId_Date",
                table: "SlotBlockedSlots",
                columns: new[] { "DepartmentId", "Date" });

            // Not unique, so it speeds up checking one specialist's blocks at a time without
            // preventing duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_SlotBlockedSlots_SpecialistId_Date_StartTime",
                table: "SlotBlockedSlots",
                columns: new[] { "SpecialistId", "Date", "StartTime" });

            migrationBuilder.CreateIndex(
                name: "IX_SlotPatients_DepartmentId",
                table: "SlotPatients",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_SlotProcedures_DepartmentId",
                table: "SlotProcedures",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_SlotRooms_DepartmentId",
                table: "SlotRooms",
                column: "DepartmentId");

            // Same text caveat as the blocked slots: range scans on Date follow string order.
            migrationBuilder.CreateIndex(
                name: "IX_SlotScheduleEntries_DepartmentId_Date",
                table: "SlotScheduleEntries",
                columns: new[] { "DepartmentId", "Date" });

            // Specialist and date lookups. This index does not stop two bookings at the same time.
            migrationBuilder.CreateIndex(
                name: "IX_SlotScheduleEntries_SpecialistId_Date",
                table: "SlotScheduleEntries",
                columns: new[] { "SpecialistId", "Date" });

            // Unique, so inserting an existing specialist and procedure pair fails rather than
            // duplicating the link.
            migrationBuilder.CreateIndex(
                name: "IX_SlotSpecialistProcedures_SpecialistId_ProcedureId",
                table: "SlotSpecialistProcedures",
                columns: new[] { "SpecialistId", "ProcedureId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SlotSpecialists_DepartmentId",
                table: "SlotSpecialists",
                column: "DepartmentId");

            migrationBuilder.CreateIndex(
                name: "IX_SlotWaitlistEntries_DepartmentId",
                table: "SlotWaitlistEntries",
                column: "DepartmentId");

            // Supports the no-action check on user deletes and listing messages by author.
            migrationBuilder.CreateIndex(
                name: "IX_SystemMessages_AuthorId",
                table: "SystemMessages",
                column: "AuthorId");

            // An index on a boolean has only two keys, so it helps mainly when one value is rare
            // among the rows.
            migrationBuilder.CreateIndex(
                name: "IX_SystemMessages_IsPublished",
                table: "SystemMessages",
                column: "IsPublished");

            // Supports the no-action check when a department is deleted and listing a department's
            // users.
            migrationBuilder.CreateIndex(
                name: "IX_Users_DepartmentId",
                table: "Users",
                column: "DepartmentId");

            // Unique, so a second user with the exact same username fails on insert or rename.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);

            // Last index of Up. WaitingListEntries is otherwise reachable only by its key.
            migrationBuilder.CreateIndex(
                name: "IX_WaitingListEntries_DepartmentId",
                table: "WaitingListEntries",
                column: "DepartmentId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped dependants first, because a plain DROP TABLE fails while another
            // table's foreign key still references it. Dropping a table also drops its indexes and
            // its own constraints, so no separate index drops are needed. Every row in these
            // tables is lost.
            migrationBuilder.DropTable(
                name: "ActSignings");

            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "BackupSettings");

            migrationBuilder.DropTable(
                name: "BlacklistEntries");

            migrationBuilder.DropTable(
                name: "ClientDocuments");

            migrationBuilder.DropTable(
                name: "CommissionBlockedSlots");

            migrationBuilder.DropTable(
                name: "CommissionEntries");

            migrationBuilder.DropTable(
                name: "CommissionEntryHistory");

            migrationBuilder.DropTable(
                name: "CommissionSlots");

            migrationBuilder.DropTable(
                name: "ContractRegistryExtras");

            // ContractSignings goes before Contracts, which it references.
            migrationBuilder.DropTable(
                name: "ContractSignings");

            migrationBuilder.DropTable(
                name: "DocumentSignatures");

            migrationBuilder.DropTable(
                name: "MobileServiceRecords");

            migrationBuilder.DropTable(
                name: "RolePermissionsSet");

            // RouteSheetEntries goes before both Procedures and RouteSheets, which it references.
            migrationBuilder.DropTable(
                name: "RouteSheetEntries");

            // ScanDocuments goes before Contracts, RouteSheets and Departments, all three of which
            // it references.
            migrationBuilder.DropTable(
                name: "ScanDocuments");

            // SignatureJournal and SystemMessages both go before Users, which they reference.
            migrationBuilder.DropTable(
                name: "SignatureJournal");

            migrationBuilder.DropTable(
                name: "SlotBlockedSlots");

            migrationBuilder.DropTable(
                name: "SlotPatients");

            migrationBuilder.DropTable(
                name: "SlotProcedures");

            migrationBuilder.DropTable(
                name: "SlotRooms");

            migrationBuilder.DropTable(
                name: "SlotScheduleEntries");

            migrationBuilder.DropTable(
                name: "SlotSpecialistProcedures");

            migrationBuilder.DropTable(
                name: "SlotSpecialists");

            migrationBuilder.DropTable(
                name: "SlotWaitlistEntries");

            migrationBuilder.DropTable(
                name: "SystemMessages");

            migrationBuilder.DropTable(
                name: "WaitingListEntries");

            // ServiceActs can go only now that ActSignings, its one dependant, is gone. It in turn
            // references Contracts and DocumentTemplates.
            migrationBuilder.DropTable(
                name: "ServiceActs");

            // Procedures is free to go once RouteSheetEntries has been dropped.
            migrationBuilder.DropTable(
                name: "Procedures");

            // RouteSheets goes after its entries and the scans that referenced it, and before its
            // principals Contracts and Departments.
            migrationBuilder.DropTable(
                name: "RouteSheets");

            // Users has no remaining dependants here, and it goes before Departments, which it
            // references.
            migrationBuilder.DropTable(
                name: "Users");

            // Contracts goes after its signings, route sheets, acts and scans, and before the four
            // tables it references.
            migrationBuilder.DropTable(
                name: "Contracts");

            // Clients was referenced only by Contracts, which is now gone.
            migrationBuilder.DropTable(
                name: "Clients");

            // DocumentTemplates goes after Contracts and ServiceActs, both of which referenced it.
            migrationBuilder.DropTable(
                name: "DocumentTemplates");

            // Signers goes after Contracts and before Departments, the table it references.
            migrationBuilder.DropTable(
                name: "Signers");

            // Departments is last because templates, signers, users, contracts, route sheets and
            // scans all referenced it.
            migrationBuilder.DropTable(
                name: "Departments");
        }
    }
}
