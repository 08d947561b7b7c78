/*
 * Holds one row of permissions per Role string, with an optional Label. Each action has a bool
 * flag, and all flags default to false, so a new row grants nothing until flags are set.
 * PermissionService.Can takes a selector such as p => p.AuditView.
 */
namespace Ixdezo.Api.Models;

public class RolePermissions
{
    public int Id { get; set; }
    public string Role { get; set; } = "";
    public string? Label { get; set; }

    public bool ClientsView { get; set; }
    public bool ClientsCreate { get; set; }
    public bool ClientsEdit { get; set; }
    public bool ClientsDelete { get; set; }
    public bool ContractsView { get; set; }
    public bool ContractsCreate { get; set; }
    public bool ContractsEdit { get; set; }
    public bool ContractsDelete { get; set; }
    public bool RouteSheetsView { get; set; }
    public bool RouteSheetsCreate { get; set; }
    public bool RouteSheetsEdit { get; set; }
    public bool RouteSheetsDelete { get; set; }
    public bool SelletorView { get; set; }
    public bool SelletorCreate { get; set; }
    public bool SelletorEdit { get; set; }
    public bool SelletorDelete { get; set; }
    public bool TemplatesView { get; set; }
    public bool TemplatesEdit { get; set; }
    public bool SettingsView { get; set; }
    public bool UsersView { get; set; }
    public bool UsersEdit { get; set; }
    /// <summary>
    /// AuditView alone gates GET api/audit-log; without it that endpoint returns Forbid.
    /// </summary>
    public bool AuditView { get; set; }
    public bool BackupsView { get; set; }
    public bool BackupsManage { get; set; }
    public bool PermissionsEdit { get; set; }
    public bool DataCorrection { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
