/*
 * A client card holding identity, contacts, identity document, addresses, insurance numbers,
 * vehicle, rehabilitation card and legal representative fields. Only LastName and FirstName are
 * non-null, both defaulting to empty; everything else is optional. FullName joins the non-blank
 * parts of the name with single spaces, so LastName "A", FirstName "B" and a null or whitespace
 * MiddleName give "A B". Because FullName has no setter, it cannot be assigned and always reflects
 * the current parts.
 */
namespace Ixdezo.Api.Models;

public class Client
{
    public int Id { get; set; }
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string? MiddleName { get; set; }

    /// <summary>Фамилия Имя Отчество (вычисляемое, не хранится).</summary>
    public string FullName => string.Join(" ", new[] { LastName, FirstName, MiddleName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Nullable, so a client without a known birth date is allowed.
    /// </summary>
    public DateTime? BirthDate { get; set; }
    public bool IsIncapacitated { get; set; }
    public string? CompanionFullName { get; set; }
    public string? Phone { get; set; }
    public string? Gender { get; set; }
    public string? Mobility { get; set; }

    // Документ, удостоверяющий личность
    public string? IdentityDocType { get; set; }
    public string? IdentitySeries { get; set; }
    public string? IdentityNumber { get; set; }
    public string? IdentityIssuedBy { get; set; }
    public DateTime? IdentityIssueDate { get; set; }
    public string? IdentityDeptCode { get; set; }

    // Адреса и идентификаторы
    public string? RegistrationAddress { get; set; }
    public string? ActualAddress { get; set; }
    /// <summary>
    /// Kept as a separate flag; setting it does not copy RegistrationAddress into ActualAddress,
    /// and ActualAddress keeps whatever value it had.
    /// </summary>
    public bool ActualAddressSameAsRegistration { get; set; }
    public string? Snils { get; set; }
    public string? OmsPolicy { get; set; }

    public string? ClientSignature { get; set; }
    public string? RelativeSignature { get; set; }
    public string? CarMake { get; set; }
    public string? CarPlate { get; set; }

    // Реабилитационная карта
    public string? RehabDiagnosisCode { get; set; }
    public string? RehabMainDiagnosis { get; set; }
    public string? RehabComorbidDiagnosis { get; set; }
    public string? RehabIcfDiagnosis { get; set; }
    public string? RehabDisabilityGroup { get; set; }
    public string? RehabRelativeFullName { get; set; }
    public string? RehabRelativeRelationship { get; set; }
    public string? RehabRelativePhone { get; set; }

    // Законный представитель
    public string? LegalRepLastName { get; set; }
    public string? LegalRepFirstName { get; set; }
    public string? LegalRepMiddleName { get; set; }
    /// <summary>
    /// The legal representative's fields are all optional and independent of IsIncapacitated; this
    /// class ties none of them to that flag.
    /// </summary>
    public DateTime? LegalRepBirthDate { get; set; }
    public string? LegalRepPhone { get; set; }
    public string? LegalRepIdentityDocType { get; set; }
    public string? LegalRepIdentitySeries { get; set; }
    public string? LegalRepIdentityNumber { get; set; }
    public string? LegalRepIdentityIssuedBy { get; set; }
    public DateTime? LegalRepIdentityIssueDate { get; set; }
    public string? LegalRepIdentityDeptCode { get; set; }
    public string? LegalRepRegistrationAddress { get; set; }
    public string? LegalRepSnils { get; set; }
    public string? LegalRepOmsPolicy { get; set; }

    /// <summary>
    /// Both timestamps take the construction time; changing other properties does not refresh
    /// UpdatedAt in this class.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
