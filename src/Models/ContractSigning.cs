/*
 * Has the same shape as ActSigning, but for a contract. It adds ViewedAt for when the patient
 * opened the request, and SignedHtml, which keeps the signed HTML text next to DocumentHash.
 */
namespace Ixdezo.Api.Models;

public class ContractSigning
{
    public int Id { get; set; }
    public int ContractId { get; set; }
    public Contract Contract { get; set; } = null!;
    public string Token { get; set; } = "";
    /// <summary>BCrypt-хеш SMS-кода или "KEP".</summary>
    public string OtpCode { get; set; } = "";
    public string Status { get; set; } = "pending";
    public string PatientPhone { get; set; } = "";
    public DateTime SentAt { get; set; } = DateTime.UtcNow;
    public DateTime? ViewedAt { get; set; }
    public DateTime? SignedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? DocumentHash { get; set; }
    public string? SignedHtml { get; set; }
}
