/*
 * Immutable record of one logged action on an entry, pairing old and new stage, date, time and
 * slot.
 */
namespace Ixdezo.Api.DTOs;

public record CommissionEntryHistoryDto(
    int Id,
    int EntryId,
    string Action,
    string? OldStage,
    string? NewStage,
    string? OldDate,
    string? NewDate,
    string? OldTime,
    string? NewTime,
    int? OldSlotId,
    int? NewSlotId,
    string? Description,
    string? Comment,
    string? ActorName,
    DateTime CreatedAt);
