/*
 * Immutable records describing department blacklist entries: one shape for reading stored entries
 * and one for creating them.
 */
namespace Ixdezo.Api.DTOs;

public record BlacklistEntryDto(int Id, int DepartmentId, int? ClientId, string FullName, string? BirthDate, string? Phone, string? DisabilityGroup, string Reason, string? Comment, DateTime CreatedAt);

/// <summary>
/// Same fields minus Id and CreatedAt.
/// </summary>
public record CreateBlacklistEntryDto(int DepartmentId, int? ClientId, string FullName, string? BirthDate, string? Phone, string? DisabilityGroup, string Reason, string? Comment);
