/*
 * Immutable records for reading, creating and updating departments.
 */
namespace Ixdezo.Api.DTOs;

/// <summary>
/// Signers may be null, which is distinct from an empty list.
/// </summary>
public record DepartmentDto(
    int Id,
    string Name,
    string Code,
    DateTime CreatedAt,
    IReadOnlyList<SignerDto>? Signers);

public record CreateDepartmentDto(string Name, string Code);

public record UpdateDepartmentDto(string Name, string Code);
