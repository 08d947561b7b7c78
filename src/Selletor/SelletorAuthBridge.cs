/*
 * Middleware that, for an authenticated request under the selletor API prefix, reloads the user by
 * the numeric NameIdentifier claim and swaps in a principal whose Role claim comes from the stored
 * SelletorRole. Every request, changed or not, then goes on to the next delegate.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor;

// ------------------------------------------------------------------
// SELLETOR ⇄ ОРБИТА auth bridge.
//
//  * Срабатывает ТОЛЬКО на путях /api/selletor/*. На всех остальных запросах
//    ничего не делает.
//  * Для аутентифицированного пользователя Орбиты подставляет в context.User
//    личность с ролью Платно, прочитанной из БД; неактивные пользователи
//    не затрагиваются.
// ------------------------------------------------------------------
public sealed class SelletorAuthBridge
{
    private readonly RequestDelegate _next;
    public SelletorAuthBridge(RequestDelegate next) { _next = next; }

    /// <summary>
    /// The database context is an InvokeAsync parameter rather than a constructor argument, so a
    /// scoped context is resolved per request while the middleware instance itself is created once.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, AppDbContext db)
    {
        var path = context.Request.Path.Value ?? "";

        // This is a case-insensitive prefix test, so "/API/Selletor/x" and also "/api/selletorx"
        // match.
        if (path.StartsWith("/api/selletor", StringComparison.OrdinalIgnoreCase))
        {
            if (context.User.Identity?.IsAuthenticated == true)
            {
                var idClaim = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
                // A missing or non-numeric id claim, such as "abc", leaves the incoming principal
                // untouched.
                if (int.TryParse(idClaim, out var userId))
                {
                    var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId);
                    if (user != null && user.IsActive)
                    {
                        // With no SelletorRole stored, the Role claim is still added, with an
                        // empty value.
                        var role = user.SelletorRole.HasValue ? ((UserRole)user.SelletorRole.Value).ToString() : "";
                        var claims = new List<Claim>
                        {
                            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                            new Claim(ClaimTypes.Name, user.FullName),
                            new Claim(ClaimTypes.Role, role),
                            new Claim("gz_login", user.Username),
                            new Claim("gz_role", user.Role),
                        };
                        // The new identity replaces the old principal entirely, so claims from the
                        // original sign-in are dropped. Passing an authentication type keeps
                        // IsAuthenticated true.
                        context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "SelletorBridge"));
                    }
                }
            }
        }
        await _next(context);
    }
}
