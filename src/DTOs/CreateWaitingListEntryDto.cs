/*
 * Holds a new waiting list entry's fields, with no Id or CreatedAt.
 */
namespace Ixdezo.Api.DTOs;

public record CreateWaitingListEntryDto(
    int DepartmentId,
    int? ClientId,
    string FullName,
    string? BirthDate,
    string? Phone,
    string? DisabilityGroup,
    string? Diagnosis,
    string? Comment);
