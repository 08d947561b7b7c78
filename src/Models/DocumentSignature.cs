/*
 * A detached signature kept as Base64 text for any entity, addressed by an EntityType string plus
 * EntityId. It holds the hash, certificate details, signer data and an optional user id; Verified
 * defaults to false.
 */
namespace Ixdezo.Api.Models;

/// <summary>Откреплённая КЭП (CMS) документа.</summary>
public class DocumentSignature
{
    public int Id { get; set; }
    public string EntityType { get; set; } = "";
    public int EntityId { get; set; }
    public string SignatureBase64 { get; set; } = "";
    public string DocumentHash { get; set; } = "";
    public string? CertificateSubject { get; set; }
    public string? CertificateThumbprint { get; set; }
    public string? CertificateIssuer { get; set; }
    public string? SignerName { get; set; }
    public int? SignerUserId { get; set; }
    public string? Algorithm { get; set; }
    public bool Verified { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
