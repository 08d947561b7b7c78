/*
 * Immutable record types carry data between the API and its callers: login credentials, the login
 * result, and the fields for creating a client. Positional records give constructor parameters,
 * read-only properties and value equality.
 */
using System.ComponentModel.DataAnnotations;

namespace Ixdezo.Api.DTOs;

// ===== AUTH =====
public record LoginRequest(string Username, string Password);
/// <summary>
/// LinkedEntityId is optional and defaults to null, so a response can be built from the token,
/// display name and role alone.
/// </summary>
public record LoginResponse(string Token, string DisplayName, string Role, Guid? LinkedEntityId = null);

// ===== CLIENTS =====
public record CreateClientDto(
    string LastName, string FirstName, string? MiddleName,
    DateTime? BirthDate, bool IsIncapacitated,
    string? CompanionFullName,
    string? Gender,
    string? Mobility,
    LegalRepresentativeDto? LegalRepresentative,
    string? Phone,
    string? IdentityDocType, string? IdentitySeries, string? IdentityNumber,
    string? IdentityIssuedBy, DateTime? IdentityIssueDate, string? IdentityDeptCode,
    string? RegistrationAddress, string? ActualAddress, bool ActualAddressSameAsRegistration,
    string? Snils, string? OmsPolicy,
    RehabilitationCardDto? RehabilitationCard,
    string? ClientSignature,
    string? RelativeSignature,
    string? CarMake, string? CarPlate
);
