/*
 * Positional record holding a client's personal, identity-document, address, vehicle and signature
 * data, with optional nested representative and rehabilitation-card records.
 */
using System;

namespace Ixdezo.Api.DTOs;

public record ClientDto(
    int Id,
    string LastName,
    string FirstName,
    string MiddleName,
    DateTime? BirthDate,
    bool IsIncapacitated,
    string CompanionFullName,
    string Gender,
    string Mobility,
    LegalRepresentativeDto? LegalRepresentative,
    string Phone,
    string IdentityDocType,
    string IdentitySeries,
    string IdentityNumber,
    string IdentityIssuedBy,
    DateTime? IdentityIssueDate,
    string IdentityDeptCode,
    string RegistrationAddress,
    string ActualAddress,
    bool ActualAddressSameAsRegistration,
    string Snils,
    string OmsPolicy,
    RehabilitationCardDto? RehabilitationCard,
    string? ClientSignature,
    string? RelativeSignature,
    string CarMake,
    string CarPlate,
    DateTime CreatedAt,
    DateTime UpdatedAt
)
{
    /// <summary>
    /// Not a constructor parameter, so it stays 0 unless set in an object initializer or with
    /// expression.
    /// </summary>
    public int ContractsCount { get; init; }
    /// <summary>
    /// Stays null unless assigned the same way.
    /// </summary>
    public string? ContractStatus { get; init; }
}
