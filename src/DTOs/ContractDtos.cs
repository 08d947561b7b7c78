/*
 * Immutable record describing a contract, pairing each related id with a display name, plus its
 * HTML content.
 */
namespace Ixdezo.Api.DTOs;

public record ContractDto(int Id, int ClientId, string ClientFullName, int DepartmentId, string DepartmentName, int SignerId, string SignerFullName, int TemplateId, string TemplateName, string? ContractNumber, string HtmlContent, string Status, DateTime CreatedAt);
