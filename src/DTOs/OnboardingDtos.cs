/*
 * Immutable positional records that hold two-factor sign-in data and extra onboarding details,
 * namely a legal representative and a rehabilitation card; they carry values only, with no
 * behavior or validation.
 */
namespace Ixdezo.Api.DTOs;

// Два-фактор
public record TwoFactorRequiredDto(
    bool RequiresTwoFactor,
    string TwoFactorToken,
    string MaskedPhone,
    bool AllowSkip);

/// <summary>
/// Code defaults to null, so a caller may build this with only the token.
/// </summary>
public record TwoFactorVerifyDto(string TwoFactorToken, string? Code = null);

// Расширение онбординг-полей
public record LegalRepresentativeDto(
    string LastName,
    string FirstName,
    string? MiddleName,
    DateTime? BirthDate,
    string Phone,
    string? IdentityDocType,
    string? IdentitySeries,
    string? IdentityNumber,
    string? IdentityIssuedBy,
    DateTime? IdentityIssueDate,
    string? IdentityDeptCode,
    string? RegistrationAddress,
    string? Snils,
    string? OmsPolicy);

/// <summary>
/// Every field is nullable, so any part of the card may be absent.
/// </summary>
public record RehabilitationCardDto(
    string? DiagnosisCode,
    string? MainDiagnosis,
    string? ComorbidDiagnosis,
    string? IcfDiagnosis,
    string? DisabilityGroup,
    string? RelativeFullName,
    string? RelativeRelationship,
    string? RelativePhone);
