/*
 * Record of contract update data; every member is nullable, so any one can be left unset.
 */
using System;

namespace Ixdezo.Api.Selletor.DTOs;

public record UpdateContractRequest(
    string? ContractNumber,
    int? ContractTypeId,
    Guid? DepartmentId,
    Guid? SignerId,
    string? Notes,
    int? Status,
    DateTime? ServiceStartDate,
    DateTime? ServiceEndDate
);
