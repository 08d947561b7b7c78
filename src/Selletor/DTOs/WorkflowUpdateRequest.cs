using System;

namespace Ixdezo.Api.Selletor.DTOs;

/// <summary>
/// Запрос на обновление workflow.
/// </summary>
public record WorkflowUpdateRequest(
    DateTime? PrintedAt,
    DateTime? SignedAt,
    DateTime? ScannedAt
);
