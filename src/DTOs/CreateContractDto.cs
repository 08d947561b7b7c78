/*
 * Immutable record holding the input fields for creating a contract.
 */
namespace Ixdezo.Api.DTOs;

/// <summary>
/// ContractDate is nullable, so the date may be left out.
/// </summary>
public record CreateContractDto(
    int ClientId,
    int DepartmentId,
    int SignerId,
    int TemplateId,
    string ContractNumber,
    string HtmlContent,
    DateTime? ContractDate
);
