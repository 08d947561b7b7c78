/*
 * Carries the data needed to request a new client consent.
 */
namespace Ixdezo.Api.Selletor.DTOs;
using System;

/// <summary>
/// Method may be null; ConsentType accepts any string.
/// </summary>
public record CreateConsentRequest(Guid ClientId, string ConsentType, string? Method);
