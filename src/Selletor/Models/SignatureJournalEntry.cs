/*
 * One event in the electronic signature journal; EntityType defaults to "contract". It records the
 * document number, file and hash, the signer and acting user, the signing session id, the attempt
 * count and lock flag, and the SMS provider or certificate details and algorithm. It also records
 * IP and user agent.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Событие журнала электронной подписи (таблица SignatureJournal).</summary>
public class SignatureJournalEntry
{
    public Guid Id { get; set; }
    public string SignatureType { get; set; } = "PEP";
    public string Event { get; set; } = "";
    public string EntityType { get; set; } = "contract";
    public Guid? EntityId { get; set; }
    public string? DocumentNumber { get; set; }
    public string? FileName { get; set; }
    public string? DocumentHash { get; set; }
    public string? SignerRole { get; set; }
    public string? SignerName { get; set; }
    public int? ActorUserId { get; set; }
    public string? ActorName { get; set; }
    public string? PatientPhoneMasked { get; set; }
    public Guid? SigningId { get; set; }
    public int? FailedAttempts { get; set; }
    public bool IsLocked { get; set; }
    public string? SmsProvider { get; set; }
    public string? CertificateSubject { get; set; }
    public string? CertificateThumbprint { get; set; }
    public string? CertificateIssuer { get; set; }
    public string? Algorithm { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>
    /// Defaults to true, so an entry describing a failure must set this to false itself, together
    /// with ErrorMessage.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public string? Details { get; set; }
    /// <summary>
    /// EventAt and CreatedAt are both stamped at construction and differ only if code assigns one
    /// of them.
    /// </summary>
    public DateTime EventAt { get; set; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
