/*
 * Immutable records carry request and response data for editing document templates, backup
 * settings and file listings, audit log entries with actor and diff details, and sending documents
 * for e-signature with OTP verification.
 */
using System.ComponentModel.DataAnnotations;

namespace Ixdezo.Api.DTOs;

// Document Templates
public record UpdateDocumentTemplateDto(
    string Name,
    int? DepartmentId,
    string HtmlContent,
    string? Kind = null
);

// Backup
public record BackupSettingsDto(
    bool Enabled,
    int IntervalMinutes,
    int RetentionDays,
    DateTime? LastRunAt
);

/// <summary>
/// Describes one backup file by its name, size in bytes and UTC creation time.
/// </summary>
public record BackupFileDto(
    string FileName,
    long SizeBytes,
    DateTime CreatedAtUtc
);

// Audit Logs DTOs
public record AuditLogDto(
    int Id,
    DateTime CreatedAt,
    string Action,
    string Entity,
    int EntityId,
    int? ActorUserId,
    string? ActorUsername,
    string? ActorFullName,
    string? ActorRole,
    string? IpAddress,
    string? UserAgent,
    string? DiffJson
);

// E-Signatures DTOs
public record SendForSigningDto(
    string PatientPhone,
    bool IncludeLink = true
);

/// <summary>
/// Carries only the OTP code to be checked.
/// </summary>
public record VerifyOtpInlineDto(
    string OtpCode
);
