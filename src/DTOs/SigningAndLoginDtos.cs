/*
 * Immutable records carrying signing-status, OTP, public signing page, employee signing and login
 * data; they hold values only, with value equality and no behavior.
 */
namespace Ixdezo.Api.DTOs;

/// <summary>
/// ViewedAt and SignedAt are nullable; Token is optional in construction.
/// </summary>
public record SigningStatusDto(int SigningId, int ContractId, string ContractNumber, string Status, string PatientPhone, DateTime SentAt, DateTime? ViewedAt, DateTime? SignedAt, DateTime ExpiresAt, int FailedAttempts, string Token = "");
public record VerifyOtpDto(string OtpCode);
public record SignDocumentDto(string OtpCode);
public record PublicSigningPageDto(int ContractId, string ContractNumber, string HtmlContent, string ClientFullName, string Status, DateTime ExpiresAt);
public record SignEmployeeDto(string? CertificateThumbprint);
public record LoginDto(string Username, string Password);
