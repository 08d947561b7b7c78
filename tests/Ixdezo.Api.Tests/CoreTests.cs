/*
 * Integration tests that drive the API over HTTP through one ApiFactory, which xUnit shares across
 * the "api" collection. The areas covered are first-run setup and password login, SMS two-factor
 * login, custom roles and their permission flags, user management limited to an admin's
 * department, departments with their signers, and announcements. Each test gets the superadmin
 * client from AdminAsync and builds its own departments and users through the two private helpers.
 * It then checks status codes or fields of the JSON returned. Each test uses different department
 * names and usernames, because records made by one test stay in the shared factory.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;

namespace Ixdezo.Api.Tests;

/// <summary>
/// Every class marked with this collection receives the same ApiFactory instance, and xUnit does
/// not run tests of one collection in parallel.
/// </summary>
[Collection("api")]
public class CoreTests(ApiFactory api)
{
    /// <summary>
    /// Creates a department and returns its id. The code is the first two characters of the name,
    /// so "Подписанты" gets "По". A name shorter than two characters makes the range slice throw.
    /// </summary>
    private async Task<int> DepartmentAsync(HttpClient admin, string name) =>
        (await Ok(await admin.PostAsJsonAsync("/api/departments", new { name, code = name[..2] }))).GetProperty("id").GetInt32();

    /// <summary>
    /// Builds the user body for POST and PUT on /api/users. The password is always "secret1", which
    /// the LoginAsync calls below rely on, and fullName is the username with a prefix. A null
    /// departmentId is passed only for the extra superadmin in the role test.
    /// </summary>
    private static object NewUser(string username, string role, int? departmentId, string phone = "+7 999 000-00-01") =>
        new { username, password = "secret1", role, fullName = "ФИО " + username, position = "Сотрудник", departmentId, phone };

    [Fact]
    public async Task Setup_once_then_login_refuses_a_wrong_password()
    {
        var admin = await api.AdminAsync();
        var anon = api.CreateClient();
        // Setup is expected to fail once the admin client exists. A wrong password for "root"
        // gives 401 rather than a challenge.
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/api/auth/setup", new { username = "x", password = "y" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/auth/login", new { username = "root", password = "wrong" })).StatusCode);
        // The admin client's own permissions report the superadmin role.
        var me = await Ok(await admin.GetAsync("/api/permissions/mine"));
        Assert.Equal("superadmin", me.GetProperty("role").GetString());
    }

    [Fact]
    public async Task A_user_with_a_phone_logs_in_with_the_sms_code()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Вход");
        // The phone is given with spaces and dashes. The SMS lookup below uses the same digits in
        // "+7…" form without separators.
        await Ok(await admin.PostAsJsonAsync("/api/users", NewUser("twofactor", "head", dep, "+7 916 555-44-33")));
        var anon = api.CreateClient();

        // For a user with a phone, login returns a two-factor challenge instead of a session. The
        // challenge carries allowSkip, a masked phone that keeps the last four digits, and a token
        // for the verify and resend calls.
        var challenge = await Ok(await anon.PostAsJsonAsync("/api/auth/login", new { username = "twofactor", password = "secret1" }));
        Assert.True(challenge.GetProperty("allowSkip").GetBoolean());
        Assert.EndsWith("4433", challenge.GetProperty("maskedPhone").GetString());
        var token = challenge.GetProperty("twoFactorToken").GetString();
        var code = await api.LastSmsCodeAsync("+79165554433");
        // Picks whichever of two fixed six-digit strings differs from the real code, so the
        // wrong-code check cannot succeed by chance.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/api/auth/two-factor/verify", new { twoFactorToken = token, code = wrong })).StatusCode);

        // Resend issues a new code for the same token, and the verify that follows uses the code
        // read after the resend.
        await Ok(await anon.PostAsJsonAsync("/api/auth/two-factor/resend", new { twoFactorToken = token }));
        var resent = await api.LastSmsCodeAsync("+79165554433");
        var login = await Ok(await anon.PostAsJsonAsync("/api/auth/two-factor/verify", new { twoFactorToken = token, code = resent }));
        Assert.Equal("twofactor", login.GetProperty("user").GetProperty("username").GetString());
        // Once a verify has succeeded, the same token and code are refused, so the token works for
        // one login only.
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/api/auth/two-factor/verify", new { twoFactorToken = token, code = resent })).StatusCode);
    }

    [Fact]
    public async Task A_custom_role_flag_grants_and_denies()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Роли");
        // A new role appears in the roles list at once. Until flags are set it grants nothing, so
        // the auditor gets 403 on the user list.
        await Ok(await admin.PostAsJsonAsync("/api/permissions", new { role = "auditor", label = "Аудитор" }));
        Assert.Contains("auditor", (await Ok(await admin.GetAsync("/api/permissions/roles"))).EnumerateArray().Select(r => r.GetProperty("role").GetString()));
        var user = await Ok(await admin.PostAsJsonAsync("/api/users", NewUser("auditor1", "auditor", dep)));

        var auditor = await api.LoginAsync("auditor1", "secret1");
        Assert.Equal(HttpStatusCode.Forbidden, (await auditor.GetAsync("/api/users")).StatusCode);

        // Reflection reads the first constructor of RolePermissionsDto and sends every bool
        // parameter by name. All of them are false except UsersView and UsersEdit.
        var flags = typeof(Ixdezo.Api.Controllers.RolePermissionsDto).GetConstructors()[0].GetParameters()
            .Where(p => p.ParameterType == typeof(bool)).ToDictionary(p => p.Name!, p => p.Name is "UsersView" or "UsersEdit");
        var updated = await Ok(await admin.PutAsJsonAsync("/api/permissions/auditor", flags));
        // The response uses camelCase names, so UsersView comes back as usersView.
        Assert.True(updated.GetProperty("usersView").GetBoolean());
        await Ok(await auditor.GetAsync("/api/users"));
        // A superadmin with no department, used to show that the auditor's users permissions stop
        // short of superadmins.
        var root2 = (await Ok(await admin.PostAsJsonAsync("/api/users", NewUser("root2", "superadmin", null)))).GetProperty("id").GetInt32();
        // Even with UsersEdit, editing or deleting a superadmin is refused with 400 rather than
        // 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await auditor.PutAsJsonAsync($"/api/users/{root2}", NewUser("root2", "head", dep))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await auditor.DeleteAsync($"/api/users/{root2}")).StatusCode);

        // A role still assigned to a user cannot be deleted. After that user is removed the delete
        // succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("/api/permissions/auditor")).StatusCode);
        await Ok(await admin.DeleteAsync($"/api/users/{user.GetProperty("id").GetInt32()}"));
        await Ok(await admin.DeleteAsync("/api/permissions/auditor"));
        // Built-in roles can be neither deleted nor created again under the same name.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("/api/permissions/admin")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/permissions", new { role = "head", label = "x" })).StatusCode);
    }

    [Fact]
    public async Task Users_are_created_in_the_admins_department_with_a_normalised_phone()
    {
        var root = await api.AdminAsync();
        var dep = await DepartmentAsync(root, "Пользователи");
        var other = await DepartmentAsync(root, "Другое");
        // "8 (916) 123-45-67" is stored as "+79161234567": the leading 8 becomes +7 and the
        // brackets, spaces and dashes are dropped.
        var created = await Ok(await root.PostAsJsonAsync("/api/users", NewUser("depadmin", "admin", dep, "8 (916) 123-45-67")));
        Assert.Equal("+79161234567", created.GetProperty("phone").GetString());
        // Too few digits, or a role that does not exist, gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await root.PostAsJsonAsync("/api/users", NewUser("badphone", "head", dep, "12345"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await root.PostAsJsonAsync("/api/users", NewUser("norole", "nobody", dep))).StatusCode);

        var depAdmin = await api.LoginAsync("depadmin", "secret1");
        // A department admin cannot create users in another department, and every user they list
        // belongs to their own.
        Assert.Equal(HttpStatusCode.BadRequest, (await depAdmin.PostAsJsonAsync("/api/users", NewUser("elsewhere", "head", other))).StatusCode);
        var head = await Ok(await depAdmin.PostAsJsonAsync("/api/users", NewUser("head1", "head", dep)));
        var headId = head.GetProperty("id").GetInt32();
        Assert.All((await Ok(await depAdmin.GetAsync("/api/users"))).EnumerateArray(), u => Assert.Equal(dep, u.GetProperty("departmentId").GetInt32()));

        // The ten digits "9161112233" are stored with +7 in front, giving "+79161112233".
        var renamed = await Ok(await depAdmin.PutAsJsonAsync($"/api/users/{headId}", new
        {
            username = "head1", role = "head", fullName = "Новое ФИО", position = "Заведующий", departmentId = dep, phone = "9161112233"
        }));
        Assert.Equal("+79161112233", renamed.GetProperty("phone").GetString());
        // After the admin sets a new password, logging in with it must work.
        await Ok(await depAdmin.PostAsJsonAsync($"/api/users/{headId}/password", new { password = "changed1" }));
        await api.LoginAsync("head1", "changed1");
        await Ok(await depAdmin.DeleteAsync($"/api/users/{headId}"));
        // A second delete of the same user gives 404, so the first delete removed the record.
        Assert.Equal(HttpStatusCode.NotFound, (await depAdmin.DeleteAsync($"/api/users/{headId}")).StatusCode);
    }

    [Fact]
    public async Task Departments_and_their_signers()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Подписанты");
        // A signer carries a power of attorney number and date, and is posted under its
        // department's route.
        var signer = await Ok(await admin.PostAsJsonAsync($"/api/departments/{dep}/signers", new
        {
            departmentId = dep, fullName = "Петров П.П.", position = "Директор", powerOfAttorneyNumber = "7", powerOfAttorneyDate = "2026-02-01"
        }));
        var signerId = signer.GetProperty("id").GetInt32();
        var listed = (await Ok(await admin.GetAsync("/api/departments"))).EnumerateArray().Single(d => d.GetProperty("id").GetInt32() == dep);
        Assert.Equal("Петров П.П.", listed.GetProperty("signers")[0].GetProperty("fullName").GetString());
        // A department that still has a signer cannot be deleted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/departments/{dep}")).StatusCode);

        // A null date is accepted on update. The filtered signer list then shows the changed
        // position.
        await Ok(await admin.PutAsJsonAsync($"/api/signers/{signerId}", new
        {
            departmentId = dep, fullName = "Петров П.П.", position = "И.о. директора", powerOfAttorneyNumber = "8", powerOfAttorneyDate = (string?)null
        }));
        var signers = await Ok(await admin.GetAsync($"/api/signers?departmentId={dep}"));
        Assert.Equal("И.о. директора", signers[0].GetProperty("position").GetString());
        // With its signer removed, the department can be renamed and then deleted.
        await Ok(await admin.DeleteAsync($"/api/signers/{signerId}"));
        await Ok(await admin.PutAsJsonAsync($"/api/departments/{dep}", new { name = "Подписанты 2", code = "P2" }));
        await Ok(await admin.DeleteAsync($"/api/departments/{dep}"));
    }

    [Fact]
    public async Task Announcements_reach_the_anonymous_list_once_published()
    {
        var admin = await api.AdminAsync();
        var anon = api.CreateClient();
        // A new message is not published, so the anonymous active list does not contain it.
        var msg = await Ok(await admin.PostAsJsonAsync("/api/system-messages", new { title = "Плановые работы", content = "В субботу" }));
        var id = msg.GetProperty("id").GetInt32();
        // True when the given list holds the message created above, matched by id.
        bool Active(System.Text.Json.JsonElement list) => list.EnumerateArray().Any(m => m.GetProperty("id").GetInt32() == id);
        Assert.False(Active(await Ok(await anon.GetAsync("/api/system-messages/active"))));

        // Publishing makes the message visible to anonymous callers, and pinning puts it first in
        // the active list.
        await Ok(await admin.PatchAsync($"/api/system-messages/{id}/publish", null));
        var pinned = await Ok(await admin.PatchAsync($"/api/system-messages/{id}/pin", null));
        Assert.True(pinned.GetProperty("isPinned").GetBoolean());
        var active = await Ok(await anon.GetAsync("/api/system-messages/active"));
        Assert.True(Active(active));
        Assert.Equal(id, active[0].GetProperty("id").GetInt32());
        // The full message list, unlike the active one, requires login.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/system-messages")).StatusCode);
    }
}
