/*
 * Exercises the backup endpoints and the background backup worker against a program started on its
 * own databases, through the BackupsFactory fixture. Data is set up through the public API, using
 * shared helpers from the contracts and route-sheet tests. The restore test works in a fixed
 * order: record data, take a backup, download it, change the data, upload the copy, then check
 * that only the recorded state remains. The worker test writes LastRunAt straight into the
 * database, so the next check finds a backup due.
 */
using System.Net;
using System.Net.Http.Json;
using Ixdezo.Api.Data;
using Ixdezo.Api.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;
using static Ixdezo.Api.Tests.ContractsTests;
using static Ixdezo.Api.Tests.RouteSheetsTests;

namespace Ixdezo.Api.Tests;

/// <summary>The program on databases of its own: a restore truncates the ГЗ tables, which must not touch the other tests' data.</summary>
public class BackupsFactory() : ApiFactory(Db + "_backups");

/// <summary>Issue 5: backups (settings, run, list, download, delete, restore) and the backup worker.</summary>
[Collection("api")]
public class BackupsTests(BackupsFactory api) : IClassFixture<BackupsFactory>
{
    /// <summary>
    /// Only the last name differs between clients, so after a restore the list of last names shows
    /// which records came back.
    /// </summary>
    private static object NewClient(string lastName) =>
        new { lastName, firstName = "Иван", birthDate = "1980-05-01", isIncapacitated = false, actualAddressSameAsRegistration = true };

    [Fact]
    public async Task Settings_read_and_update_clamped_to_their_bounds()
    {
        var root = await api.AdminAsync();
        Assert.True((await Ok(await root.GetAsync("/api/backups/settings"))).TryGetProperty("intervalMinutes", out _));
        // Values below the bounds come back raised to the minimum: an interval of 1 minute becomes
        // 5, and retention of 0 days becomes 1.
        var low = await Ok(await root.PutAsJsonAsync("/api/backups/settings", new { enabled = false, intervalMinutes = 1, retentionDays = 0 }));
        Assert.Equal((5, 1), (low.GetProperty("intervalMinutes").GetInt32(), low.GetProperty("retentionDays").GetInt32()));
        // Values above the bounds are capped: 100000 minutes becomes 43200 (30 × 24 × 60, thirty
        // days), and 10000 days becomes 3650.
        await Ok(await root.PutAsJsonAsync("/api/backups/settings", new { enabled = false, intervalMinutes = 100000, retentionDays = 10000 }));
        var read = await Ok(await root.GetAsync("/api/backups/settings"));
        Assert.Equal((43200, 3650), (read.GetProperty("intervalMinutes").GetInt32(), read.GetProperty("retentionDays").GetInt32()));

        // admin отделения видит копии (BackupsView), но не управляет ими (BackupsManage)
        var d = await DepartmentAsync(root, "Резервное", "РЗ");
        await Ok(await root.PostAsJsonAsync("/api/users", new { username = "backup_admin", password = "secret1", role = "admin", fullName = "Админ", position = "Админ", departmentId = d.Dep, phone = "+7 999 600-00-01" }));
        // LoginAsync passes any two-factor challenge, so the phone given above does not block the
        // login.
        var admin = await api.LoginAsync("backup_admin", "secret1");
        // A department admin may list backups; the two calls below prove that changing settings
        // and starting a run are refused.
        await Ok(await admin.GetAsync("/api/backups"));
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PutAsJsonAsync("/api/backups/settings", new { enabled = true, intervalMinutes = 60, retentionDays = 7 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsync("/api/backups/run", null)).StatusCode);
    }

    [Fact]
    public async Task Run_list_download_then_restore_brings_the_data_back_and_delete()
    {
        var root = await api.AdminAsync();
        var kept = (await Ok(await root.PostAsJsonAsync("/api/clients", NewClient("Сохранёнов")))).GetProperty("id").GetInt32();
        var d = await DepartmentAsync(root, "Маршрутное", "МР");
        await ProcedureAsync(root, d.Dep, "ЛФК", 1);
        var contract = await ContractAsync(root, d, "Листов", "МР-1");
        var sheet = await Ok(await root.GetAsync($"/api/routesheets/{await SheetAsync(root, contract)}/detail"));
        await Ok(await root.PutAsync($"/api/routesheets/entries/{sheet.GetProperty("entries")[0].GetProperty("id")}/toggle", null));
        var file = (await Ok(await root.PostAsync("/api/backups/run", null))).GetProperty("fileName").GetString();
        Assert.Contains((await Ok(await root.GetAsync("/api/backups"))).EnumerateArray(), f => f.GetProperty("fileName").GetString() == file);
        // The raw bytes are kept to upload again later, so the restore does not depend on the
        // server keeping the file.
        var bytes = await root.GetByteArrayAsync($"/api/backups/{file}");

        // Both changes come after the backup: one new client and one rename of the kept client. A
        // correct restore must undo both.
        await Ok(await root.PostAsJsonAsync("/api/clients", NewClient("Потерянов")));
        await Ok(await root.PutAsJsonAsync($"/api/clients/{kept}", NewClient("Изменёнов")));
        // The restore endpoint takes a multipart form whose part is named "file", carrying the
        // original file name.
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", file! } };
        Assert.Equal(HttpStatusCode.NoContent, (await root.PostAsync("/api/backups/restore", form)).StatusCode);

        var names = (await Ok(await root.GetAsync("/api/clients"))).EnumerateArray().Select(c => c.GetProperty("lastName").GetString()).ToList();
        Assert.Contains("Сохранёнов", names);
        Assert.DoesNotContain("Потерянов", names);
        Assert.DoesNotContain("Изменёнов", names);
        // Single holds because this class has its own database, and only this test restores.
        Assert.Single((await Ok(await root.GetAsync("/api/audit-log?entity=backup&action=restore"))).EnumerateArray());
        // листов в копии нет: их отметки уходят вместе с ними, и новый лист (id снова 1) начинается пустым
        var fresh = await Ok(await root.GetAsync($"/api/routesheets/{await SheetAsync(root, contract)}/detail"));
        Assert.DoesNotContain(fresh.GetProperty("entries").EnumerateArray(), e => e.GetProperty("completed").GetBoolean());

        // After the delete, downloading the same name must answer 404. This proves the file itself
        // is gone, not just its list entry.
        Assert.Equal(HttpStatusCode.NoContent, (await root.DeleteAsync($"/api/backups/{file}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await root.GetAsync($"/api/backups/{file}")).StatusCode);
    }

    [Fact]
    public async Task The_worker_runs_a_backup_when_enabled_and_due()
    {
        var root = await api.AdminAsync();
        // Enabled with a 5-minute interval, so a LastRunAt ten minutes old is overdue.
        await Ok(await root.PutAsJsonAsync("/api/backups/settings", new { enabled = true, intervalMinutes = 5, retentionDays = 30 }));
        // Последняя копия — 10 минут назад, интервал 5 минут: пора
        var lastRun = DateTime.UtcNow.AddMinutes(-10);
        // AppDbContext is scoped, so it is taken from a fresh scope. ExecuteUpdateAsync sets
        // LastRunAt on the settings rows in SQL without loading them.
        using (var scope = api.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().BackupSettings.ExecuteUpdateAsync(s => s.SetProperty(x => x.LastRunAt, lastRun));

        // Работающий экземпляр ждёт 30 с между проверками; новый проверяет сразу при запуске
        var worker = new BackupWorker(api.Services.GetRequiredService<IServiceScopeFactory>(), NullLogger<BackupWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        var ranAt = lastRun;
        // Polls every 100 ms for at most 100 rounds, about ten seconds. It stops as soon as
        // lastRunAt passes lastRun + 5 minutes, a point only a new run can reach, since the run
        // sets it to about now.
        for (var i = 0; i < 100 && ranAt < lastRun.AddMinutes(5); i++)
        {
            await Task.Delay(100);
            ranAt = (await Ok(await root.GetAsync("/api/backups/settings"))).GetProperty("lastRunAt").GetDateTime();
        }
        // The worker is stopped before the asserts, so it cannot keep running after the test
        // fails.
        await worker.StopAsync(CancellationToken.None);

        Assert.True(ranAt > lastRun.AddMinutes(5));
        // The five-second allowance covers the gap between the file's creation time and the
        // LastRunAt the worker stores.
        Assert.Contains((await Ok(await root.GetAsync("/api/backups"))).EnumerateArray(), f => f.GetProperty("createdAtUtc").GetDateTime() >= ranAt.AddSeconds(-5));
    }
}
