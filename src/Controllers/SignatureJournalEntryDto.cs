namespace Ixdezo.Api.Controllers;

/// <summary>
/// Одна запись журнала подписаний (<c>SignatureJournal</c>) в ответе <c>GET api/signature-journal</c>:
/// подпись КЭП (<c>SignatureType</c> "KEP") или SMS-код пациента ("PEP"); событие <c>Event</c>:
/// "otp_sent", "otp_failed", "pep_signed", "kep_signed" или "kep_deleted". Поля сертификата заполнены только для КЭП.
/// </summary>
public record SignatureJournalEntryDto(
    int Id,
    string SignatureType,
    string Event,
    string? EntityType,
    int EntityId,
    string? DocumentNumber,
    string? DocumentFileName,
    string? DocumentHash,
    string? SignerRole,
    string? SignerName,
    string? SignerPosition,
    int? ActorUserId,
    string ActorUsername,
    string ActorFullName,
    string? PatientPhoneMasked,
    int? SigningId,
    int FailedAttempts,
    bool IsLocked,
    string? SmsProvider,
    string? CertificateSubject,
    string? CertificateThumbprint,
    string? CertificateIssuer,
    string? CertificateSerialNumber,
    DateTime? CertificateValidFrom,
    DateTime? CertificateValidTo,
    string? Algorithm,
    bool? CryptoVerified,
    int? DocumentSignatureId,
    string? IpAddress,
    string? UserAgent,
    bool Success,
    string? ErrorMessage,
    DateTime EventAt,
    DateTime CreatedAt);
