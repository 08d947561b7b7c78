/*
 * Pairs one specialist id with one procedure id; there are no navigation properties.
 */
namespace Ixdezo.Api.Models;

/// <summary>Связь «специалист — процедура».</summary>
public class SlotSpecialistProcedure
{
    public int Id { get; set; }
    public int SpecialistId { get; set; }
    public int ProcedureId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
