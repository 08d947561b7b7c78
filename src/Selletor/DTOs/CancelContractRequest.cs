/*
 * Immutable record carrying only the Reason text for cancelling a contract.
 */
namespace Ixdezo.Api.Selletor.DTOs;

public record CancelContractRequest(string Reason);
