/*
 * Immutable records that carry request input for updating a service, setting role permissions one
 * at a time or in bulk, and creating a contract with line items.
 */
using System;
using System.Collections.Generic;

namespace Ixdezo.Api.Selletor.DTOs
{
    /// <summary>
    /// Price, DurationMinutes and IsActive are nullable value types, so a request may leave them
    /// unset.
    /// </summary>
    public record UpdateServiceRequest(string Code, string Name, decimal? Price, int? DurationMinutes, string Category, bool? IsActive);
    public record PermissionUpdateRequest(string Role, string PermissionKey, bool IsAllowed);
    public record PermissionBulkUpdateRequest(List<PermissionUpdateRequest> Permissions);

    /// <summary>
    /// ClientId is the only member that cannot be null; Items may be null or empty.
    /// </summary>
    public record CreateContractRequest(
        Guid ClientId,
        string? ContractNumber,
        int? ContractTypeId,
        Guid? DepartmentId,
        Guid? SignerId,
        string? Notes,
        List<ContractItemDto>? Items,
        DateTime? ServiceStartDate,
        DateTime? ServiceEndDate
    );

    public record ContractItemDto(
        Guid? ServiceId,
        string? ServiceName,
        int Quantity,
        decimal UnitPrice
    );
}
