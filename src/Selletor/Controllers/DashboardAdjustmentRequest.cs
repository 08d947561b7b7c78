/*
 * Request body for a per-department dashboard adjustment: a kind label, a money amount, signed
 * deltas for revenue, contracts, acts and procedures, and a free-text reason.
 */
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace Ixdezo.Api.Selletor.Controllers;

public class DashboardAdjustmentRequest
{
    public Guid DepartmentId { get; set; }
    public string? AdjustmentType { get; set; }
    public decimal Amount { get; set; }
    public decimal RevenueDelta { get; set; }
    public int ContractsDelta { get; set; }
    public int ActsDelta { get; set; }
    public int ProceduresDelta { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Defaults to the UTC time when the object is built, so a body with no date gets the moment it
    /// was bound.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;
}
