/*
 * Immutable records for optional registry extras and contract status updates.
 */
namespace Ixdezo.Api.DTOs;

/// <summary>
/// Every field is nullable, so any of them may be omitted.
/// </summary>
public record SaveRegistryExtraDto(
    string? ReferredBy,
    string? IsRepeatCourse,
    string? District,
    string? Region,
    string? DisabilityGroup,
    string? IcdCode,
    string? DiagnosisMain,
    string? DiagnosisConcomitant,
    string? Shrm,
    string? DisabilityExpiry,
    DateTime? ServiceActDate,
    string? ClosingMonth,
    int? PersonDays,
    string? Snils,
    DateTime? CloseDate);

/// <summary>
/// Status is a free string, not an enum.
/// </summary>
public record UpdateContractStatusDto(string Status);
