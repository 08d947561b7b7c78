/*
 * Decides whether the current request's user holds a permission by reading the role claim and
 * applying a caller-supplied selector to that role's RolePermissions row.
 */
using System;
using System.Linq;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Services;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Ixdezo.Api.Services;

public class PermissionService
{
    private readonly AppDbContext _db;
    private readonly IHttpContextAccessor _http;

    public PermissionService(AppDbContext db, IHttpContextAccessor http)
    {
        _db = db;
        _http = http;
    }

    public async Task<bool> Can(Func<RolePermissions, bool> selector)
    {
        // A missing HTTP context or role claim still goes on to the lookup below.
        var role = _http.HttpContext?.User.FindFirst(ClaimTypes.Role)?.Value ?? "";

        // superadmin имеет все права — не требует записи в БД
        if (string.Equals(role, "superadmin", StringComparison.OrdinalIgnoreCase))
            return true;

        // Unlike the case-insensitive superadmin check, this match is left to the query; a missing
        // row denies every permission.
        var row = await _db.RolePermissionsSet.AsNoTracking().FirstOrDefaultAsync(r => r.Role == role);
        return row != null && selector(row);
    }
}
