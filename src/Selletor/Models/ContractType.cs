/*
 * Contract type with an integer key, flags for children's and social contracts, and IsDeleted for
 * soft removal.
 */
namespace Ixdezo.Api.Selletor.Models;

/// <summary>Тип договора (ключ — целочисленный identity).</summary>
public class ContractType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsForChildren { get; set; }
    public bool IsSocial { get; set; }
    public bool IsDeleted { get; set; }
}
