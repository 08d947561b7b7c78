/*
 * Defines immutable positional records for commission entries and commission slots. Each has a
 * full read shape with ids, plus input shapes that omit them. Records compare by value, so two
 * instances with equal fields are equal.
 */
namespace Ixdezo.Api.DTOs;

/// <summary>
/// Date and Time are kept as strings, while StatusChangedAt, CreatedAt and UpdatedAt are DateTime
/// values.
/// </summary>
public record CommissionEntryDto(
    int Id, int DepartmentId, int? SlotId, string Stage, int? ClientId,
    string Date, string Time, string? FullName, string? BirthDate,
    string? DisabilityGroup, string? Phone, string? RegistrationAddress,
    string? PrimaryOrRepeat, string? Diagnosis, string? EmployeeFullName,
    string? CrmBitrixStatus, string? GbuApprovalStatus, string? IpraStatus,
    string? CommissionStatus, string? Comment, bool Confirmed,
    string Status, string? StatusComment, DateTime? StatusChangedAt,
    int? PromotedFromId, int? PromotedToId, DateTime CreatedAt, DateTime UpdatedAt);

/// <summary>
/// Omits Id, Confirmed, Status and timestamps, and Stage may be null here though the read shape
/// requires it.
/// </summary>
public record CreateCommissionEntryDto(
    int DepartmentId, string? Stage, int? SlotId, int? ClientId,
    string Date, string Time, string? FullName, string? BirthDate,
    string? DisabilityGroup, string? Phone, string? RegistrationAddress,
    string? PrimaryOrRepeat, string? Diagnosis, string? EmployeeFullName,
    string? CrmBitrixStatus, string? GbuApprovalStatus, string? IpraStatus,
    string? CommissionStatus, string? Comment);

public record RefuseCommissionEntryDto(string? Comment);

/// <summary>
/// Every member is nullable.
/// </summary>
public record RescheduleCommissionEntryDto(int? SlotId, string? Date, string? Time, string? Stage);

/// <summary>
/// Date and Time are required here, while SlotId stays optional.
/// </summary>
public record PromoteCommissionEntryDto(int? SlotId, string Date, string Time);

public record CommissionSlotDto(
    int Id, int DepartmentId, string Name, string Type, string? GroupName,
    string WorkStart, string WorkEnd, int IntervalMinutes, string? Times,
    bool IsActive, int SortOrder);

/// <summary>
/// Name and Type may be null here though CommissionSlotDto requires them.
/// </summary>
public record CreateCommissionSlotDto(
    int DepartmentId, string? Name, string? Type, string? GroupName,
    string WorkStart, string WorkEnd, int IntervalMinutes, string? Times,
    bool IsActive, int SortOrder);
