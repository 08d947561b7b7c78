namespace Ixdezo.Api.DTOs;

public record CommissionEntryDto(
    int Id, int DepartmentId, int? SlotId, string Stage, int? ClientId,
    string Date, string Time, string? FullName, string? BirthDate,
    string? DisabilityGroup, string? Phone, string? RegistrationAddress,
    string? PrimaryOrRepeat, string? Diagnosis, string? EmployeeFullName,
    string? CrmBitrixStatus, string? GbuApprovalStatus, string? IpraStatus,
    string? CommissionStatus, string? Comment, bool Confirmed,
    string Status, string? StatusComment, DateTime? StatusChangedAt,
    int? PromotedFromId, int? PromotedToId, DateTime CreatedAt, DateTime UpdatedAt);
