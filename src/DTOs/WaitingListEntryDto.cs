/*
 * Waiting list entry with Id and CreatedAt added to the creation fields; BirthDate stays a string.
 */
namespace Ixdezo.Api.DTOs;

public record WaitingListEntryDto(
    int Id,
    int DepartmentId,
    int? ClientId,
    string FullName,
    string? BirthDate,
    string? Phone,
    string? DisabilityGroup,
    string? Diagnosis,
    string? Comment,
    DateTime CreatedAt);
