/*
 * Immutable positional records carry request data for creating and updating acts and their line
 * items, for recording act corrections with actual quantities, and for creating services.
 */
using System.ComponentModel.DataAnnotations;

namespace Ixdezo.Api.Selletor.DTOs;

public record CreateActRequest(Guid ClientId, Guid? ContractId, string? Notes, List<ActItemDto> Items);

public record UpdateActRequest(DateTime? ClosingDate, List<ActItemDto>? Items);

/// <summary>
/// OriginalUnitPrice and DiscountPercentage default to null, so an item can be built from the first
/// four values alone.
/// </summary>
public record ActItemDto(
    Guid? ServiceId,
    string ServiceName,
    int Quantity,
    decimal UnitPrice,
    decimal? OriginalUnitPrice = null,
    decimal? DiscountPercentage = null);

public record CreateActCorrectionRequest(DateTime ClosingDate, List<ActCorrectionItemDto> Items);

public record ActCorrectionItemDto(
    Guid? ActItemId,
    Guid? ServiceId,
    string ServiceName,
    int ActualQuantity,
    decimal UnitPrice);

public record CreateServiceRequest(
    string? Code,
    string Name,
    decimal? Price,
    int DurationMinutes,
    string? Category);
