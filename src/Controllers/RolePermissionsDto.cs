namespace Ixdezo.Api.Controllers;

/// <summary>
/// One role's permission flags on the wire. The same shape is used for reading and for
/// updating a role. DataCorrection is a standalone flag for the destructive data-correction
/// tool; Label is the role's display label.
/// </summary>
public record RolePermissionsDto(
    bool    ClientsView,
    bool    ClientsCreate,
    bool    ClientsEdit,
    bool    ClientsDelete,
    bool    ContractsView,
    bool    ContractsCreate,
    bool    ContractsEdit,
    bool    ContractsDelete,
    bool    RouteSheetsView,
    bool    RouteSheetsCreate,
    bool    RouteSheetsEdit,
    bool    RouteSheetsDelete,
    bool    SelletorView,
    bool    SelletorCreate,
    bool    SelletorEdit,
    bool    SelletorDelete,
    bool    TemplatesView,
    bool    TemplatesEdit,
    bool    SettingsView,
    bool    UsersView,
    bool    UsersEdit,
    bool    AuditView,
    bool    BackupsView,
    bool    BackupsManage,
    bool    PermissionsEdit,
    bool    DataCorrection,
    string? Label = null);
