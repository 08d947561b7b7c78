/*
 * Client consent of a given type and method. IsActive starts true, and RevokedAt and RevokeReason
 * remain null until something sets them.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Согласие клиента (ПД, ИДС, медкарта и т. п.).</summary>
public class Consent
{
    public Guid Id { get; set; }
    public Guid ClientId { get; set; }
    public string ConsentType { get; set; } = "";
    public string Method { get; set; } = "";
    public DateTime ConsentDate { get; set; } = DateTime.UtcNow;
    public bool IsActive { get; set; } = true;
    public DateTime? RevokedAt { get; set; }
    public string? RevokeReason { get; set; }
    public int? CreatedByUserId { get; set; }
}
