/*
 * Request bodies for creating a route sheet and batch-updating its entries; the controller keeps
 * or defaults each nullable optional field left null.
 */
namespace Ixdezo.Api.Controllers;

public record CreateRouteSheetDto(int ContractId, int DepartmentId, DateTime? StartDate);

public record BatchUpdateEntriesDto(
    int RouteSheetId,
    List<EntryUpdateDto> Entries,
    string? SpecialistNames = null,
    string? DayComments = null);

public record EntryUpdateDto(int EntryId, bool Completed, string? Comment = null);
