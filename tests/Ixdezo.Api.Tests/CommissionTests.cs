/*
 * Tests the commission module through the API: slots with their times, bookings and their history,
 * blocked times, promotion from selection to the medical stage and back, and moves between the
 * waiting list, the blacklist and the commission. All tests share the common ApiFactory databases,
 * so each creates its own department and reads only that department's lists. The small builders
 * send names and times padded with spaces, so several asserts also prove that the server trims
 * input. A missing or unknown stage or slot type comes back as "selection".
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;

namespace Ixdezo.Api.Tests;

[Collection("api")]
public class CommissionTests(ApiFactory api)
{
    /// <summary>
    /// The department code is the first two characters of the name, so "Комиссии" gets "Ко". A name
    /// shorter than two characters throws before any request is sent. Internal so other test
    /// classes can reuse it.
    /// </summary>
    internal static async Task<int> DepartmentAsync(HttpClient admin, string name) =>
        (await Ok(await admin.PostAsJsonAsync("/api/departments", new { name, code = name[..2] }))).GetProperty("id").GetInt32();

    /// <summary>
    /// intervalMinutes is sent as 0, and groupName and times carry outer spaces, so the create test
    /// can check the values the server stores. workStart is a parameter so an update can change it.
    /// </summary>
    private static object Slot(int departmentId, string name, string type, int sortOrder, string workStart = "09:00") =>
        new { departmentId, name, type, groupName = " Группа ", workStart, workEnd = "12:00", intervalMinutes = 0, times = " 09:00,09:30 ", isActive = true, sortOrder };

    /// <summary>
    /// slotId may be null for a booking outside any slot. The full name is padded with spaces, and
    /// stage defaults to null, which the server stores as "selection".
    /// </summary>
    private static object Entry(int departmentId, int? slotId, string date, string time, string fullName = "Иванов И.И.", string? stage = null, string? comment = null) =>
        new { departmentId, stage, slotId, date, time, fullName = $" {fullName} ", phone = "+79160000000", diagnosis = "Д", commissionStatus = "ждёт", comment };

    private static int Id(JsonElement e) => e.GetProperty("id").GetInt32();

    /// <summary>
    /// With a stage, the request adds ?stage=, and only entries of that stage are returned. Without
    /// one, the request has no filter.
    /// </summary>
    private static async Task<JsonElement[]> EntriesAsync(HttpClient admin, int dep, string? stage = null) =>
        (await Ok(await admin.GetAsync($"/api/commission-entries/department/{dep}" + (stage == null ? "" : $"?stage={stage}")))).EnumerateArray().ToArray();

    [Fact]
    public async Task Commission_slots_are_created_listed_updated_and_deleted()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Комиссии");
        var ok = await Ok(await admin.PostAsJsonAsync("/api/commission-slots", Slot(dep, " ОК 1 ", "selection", 2)));
        // The stored slot has its name, group and times trimmed, and intervalMinutes is 30
        // although 0 was sent.
        Assert.Equal(("ОК 1", "Группа", 30, "09:00,09:30"), (ok.GetProperty("name").GetString(), ok.GetProperty("groupName").GetString(),
            ok.GetProperty("intervalMinutes").GetInt32(), ok.GetProperty("times").GetString()));
        var vk = await Ok(await admin.PostAsJsonAsync("/api/commission-slots", Slot(dep, "ВК", "medical", 1)));
        Assert.Equal("medical", vk.GetProperty("type").GetString());

        // Type "other" is not kept: the slot comes back as "selection", while workStart does
        // change to 10:00.
        var updated = await Ok(await admin.PutAsJsonAsync($"/api/commission-slots/{Id(vk)}", Slot(dep, "ВК 2", "other", 3, "10:00")));
        Assert.Equal(("selection", "10:00"), (updated.GetProperty("type").GetString(), updated.GetProperty("workStart").GetString()));
        // The list is ordered by sortOrder. The first slot has 2 and the updated one now has 3, so
        // the order is [ok, vk], although vk started with 1.
        var list = (await Ok(await admin.GetAsync($"/api/commission-slots/department/{dep}"))).EnumerateArray().Select(Id);
        Assert.Equal([Id(ok), Id(vk)], list);

        // A slot without type or times is rejected. Deleting twice gives 204 and then 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/commission-slots", new { departmentId = dep, name = "Без времени" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/commission-slots/{Id(vk)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/commission-slots/{Id(vk)}")).StatusCode);
    }

    [Fact]
    public async Task A_head_books_entries_but_only_admins_edit_slots()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Заведующий комиссии");
        await Ok(await admin.PostAsJsonAsync("/api/users", new { username = "comm-head", password = "secret1", role = "head", fullName = "Заведующий", position = "Заведующий", departmentId = dep, phone = "+79160000077" }));
        var head = await api.LoginAsync("comm-head", "secret1");
        // A head may not create slots, but may book an entry without a slot in the department.
        Assert.Equal(HttpStatusCode.Forbidden, (await head.PostAsJsonAsync("/api/commission-slots", Slot(dep, "ОК", "selection", 1))).StatusCode);
        await Ok(await head.PostAsJsonAsync("/api/commission-entries", Entry(dep, null, "2026-05-14", "09:00")));
    }

    [Fact]
    public async Task An_entry_is_booked_updated_confirmed_refused_rescheduled_with_history_and_deleted()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Записи");
        var slot = Id(await Ok(await admin.PostAsJsonAsync("/api/commission-slots", Slot(dep, "ОК", "selection", 1))));
        // Stage "bogus" is stored as "selection", and the padded name comes back trimmed, with
        // status "pending".
        var e = await Ok(await admin.PostAsJsonAsync("/api/commission-entries", Entry(dep, slot, "2026-05-14", "09:00", stage: "bogus")));
        var id = Id(e);
        Assert.Equal(("selection", "Иванов И.И.", "pending"), (e.GetProperty("stage").GetString(), e.GetProperty("fullName").GetString(), e.GetProperty("status").GetString()));

        // The rename alone does not appear in the history asserted below; the time change on the
        // next line adds the oldest "rescheduled".
        await Ok(await admin.PutAsJsonAsync($"/api/commission-entries/{id}", Entry(dep, slot, "2026-05-14", "09:00", "Иванов Иван")));
        await Ok(await admin.PutAsJsonAsync($"/api/commission-entries/{id}", Entry(dep, slot, "2026-05-14", "09:30", "Иванов Иван")));
        // Confirming twice leaves one "confirmed" in the history, so a repeated confirm records
        // nothing.
        await Ok(await admin.PostAsync($"/api/commission-entries/{id}/confirm", null));
        var confirmed = await Ok(await admin.PostAsync($"/api/commission-entries/{id}/confirm", null));
        Assert.True(confirmed.GetProperty("confirmed").GetBoolean());

        // A refusal trims its comment and clears confirmed. Refusing again with no body sets
        // statusComment to null and adds a second "refused".
        var refused = await Ok(await admin.PostAsJsonAsync($"/api/commission-entries/{id}/refuse", new { comment = " доаттестация " }));
        Assert.Equal(("refused", "доаттестация", false), (refused.GetProperty("status").GetString(), refused.GetProperty("statusComment").GetString(), refused.GetProperty("confirmed").GetBoolean()));
        Assert.Equal(JsonValueKind.Null, (await Ok(await admin.PostAsync($"/api/commission-entries/{id}/refuse", null))).GetProperty("statusComment").ValueKind);

        // A reschedule with only a date and a stage keeps the time of 09:30 and puts the status
        // back to "pending".
        var moved = await Ok(await admin.PostAsJsonAsync($"/api/commission-entries/{id}/reschedule", new { date = "2026-05-16", stage = "medical" }));
        Assert.Equal(("2026-05-16", "09:30", "medical", "pending"), (moved.GetProperty("date").GetString(), moved.GetProperty("time").GetString(),
            moved.GetProperty("stage").GetString(), moved.GetProperty("status").GetString()));

        var history = (await Ok(await admin.GetAsync($"/api/commission-entries/{id}/history"))).EnumerateArray().ToArray();
        // History is returned newest first: six actions for the create, the time change, one
        // confirm, two refusals and the reschedule.
        Assert.Equal(["rescheduled", "refused", "refused", "confirmed", "rescheduled", "created"], history.Select(h => h.GetProperty("action").GetString()));
        // A description names the stage and the date as dd.MM.yyyy with the time, and shows the
        // move as old → new.
        Assert.Equal("ОК · 14.05.2026 09:30 → ВК · 16.05.2026 09:30", history[0].GetProperty("description").GetString());
        Assert.Equal("root", history[0].GetProperty("actorName").GetString());
        Assert.Equal("Записан на ОК · 14.05.2026 09:00", history[^1].GetProperty("description").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/commission-entries/{id}")).StatusCode);
        // Once the entry is deleted, confirming it answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/commission-entries/{id}/confirm", null)).StatusCode);
    }

    [Fact]
    public async Task Blocked_times_are_listed_by_period_and_refuse_booking_until_unblocked()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Закрытое время");
        var slot = Id(await Ok(await admin.PostAsJsonAsync("/api/commission-slots", Slot(dep, "ВК", "medical", 1))));
        var block = await Ok(await admin.PostAsJsonAsync("/api/commission-blocked-slots", new { departmentId = dep, slotId = slot, date = "2026-05-14", time = "10:00", reason = "lunch" }));
        // A second block of the same slot, date and time returns the existing row with the same
        // id. Its reason stays "lunch"; "vacation" is dropped.
        var again = await Ok(await admin.PostAsJsonAsync("/api/commission-blocked-slots", new { departmentId = dep, slotId = slot, date = "2026-05-14", time = "10:00", reason = "vacation" }));
        Assert.Equal((Id(block), "lunch"), (Id(again), again.GetProperty("reason").GetString()));
        // Without a reason the block is stored with reason "other". A slotId of 0 is rejected on
        // the next line.
        var later = await Ok(await admin.PostAsJsonAsync("/api/commission-blocked-slots", new { departmentId = dep, slotId = slot, date = "2026-05-20", time = "10:00" }));
        Assert.Equal("other", later.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/commission-blocked-slots", new { departmentId = dep, slotId = 0, date = "2026-05-14", time = "10:00" })).StatusCode);
        // The period from 15 to 31 May covers only the block on the 20th, not the one on the 14th.
        var inPeriod = await Ok(await admin.GetAsync($"/api/commission-blocked-slots/department/{dep}?from=2026-05-15&to=2026-05-31"));
        Assert.Equal([Id(later)], inPeriod.EnumerateArray().Select(Id));

        var refused = await admin.PostAsJsonAsync("/api/commission-entries", Entry(dep, slot, "2026-05-14", "10:00"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The error names the time and the date, and gives the reason "lunch" as "обед".
        Assert.Contains("Слот 10:00 на 14.05.2026 закрыт (обед)", await refused.Content.ReadAsStringAsync());
        // A block applies only to bookings in its slot: an entry with no slot at the same time is
        // accepted.
        await Ok(await admin.PostAsJsonAsync("/api/commission-entries", Entry(dep, null, "2026-05-14", "10:00", "Без слота")));

        var id = Id(await Ok(await admin.PostAsJsonAsync("/api/commission-entries", Entry(dep, slot, "2026-05-14", "11:00"))));
        // Moving an existing entry onto a blocked time is refused both by update (10:00 on the
        // 14th) and by reschedule (10:00 on the 20th). The time of 11:00 stays unchanged.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/commission-entries/{id}", Entry(dep, slot, "2026-05-14", "10:00"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/commission-entries/{id}/reschedule", new { date = "2026-05-20", time = "10:00" })).StatusCode);
        Assert.Equal("11:00", (await EntriesAsync(admin, dep)).Single(x => Id(x) == id).GetProperty("time").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/commission-blocked-slots/{Id(block)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/commission-blocked-slots/{Id(block)}")).StatusCode);
        // Once the block is removed, the booking refused earlier is accepted. A second delete of
        // the block gives 404.
        await Ok(await admin.PostAsJsonAsync("/api/commission-entries", Entry(dep, slot, "2026-05-14", "10:00")));
    }

    [Fact]
    public async Task An_entry_is_promoted_to_medical_and_demoted_back()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "ОК и ВК");
        var vkSlot = Id(await Ok(await admin.PostAsJsonAsync("/api/commission-slots", Slot(dep, "ВК", "medical", 1))));
        await Ok(await admin.PostAsJsonAsync("/api/commission-blocked-slots", new { departmentId = dep, slotId = vkSlot, date = "2026-05-16", time = "10:00" }));
        var ok = Id(await Ok(await admin.PostAsJsonAsync("/api/commission-entries", Entry(dep, null, "2026-05-14", "09:00"))));

        // Promotion checks the medical slot's blocks as well, so 10:00 on the 16th is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/commission-entries/{ok}/promote", new { slotId = vkSlot, date = "2026-05-16", time = "10:00" })).StatusCode);
        var promoted = await Ok(await admin.PostAsJsonAsync($"/api/commission-entries/{ok}/promote", new { slotId = vkSlot, date = "2026-05-16", time = "11:00" }));
        var vk = promoted.GetProperty("vk");
        // Promotion creates a new medical entry and links the two both ways: ok.promotedToId is
        // the new id and vk.promotedFromId is the old one.
        Assert.Equal((Id(vk), ok), (promoted.GetProperty("ok").GetProperty("promotedToId").GetInt32(), vk.GetProperty("promotedFromId").GetInt32()));
        Assert.Equal(("medical", "Иванов И.И.", "2026-05-16"), (vk.GetProperty("stage").GetString(), vk.GetProperty("fullName").GetString(), vk.GetProperty("date").GetString()));
        Assert.Equal([Id(vk)], (await EntriesAsync(admin, dep, "medical")).Select(Id));
        // An entry that is already promoted cannot be promoted again, and a medical entry cannot
        // be promoted at all.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/commission-entries/{ok}/promote", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/commission-entries/{Id(vk)}/promote", null)).StatusCode);
        Assert.Equal("promoted", (await Ok(await admin.GetAsync($"/api/commission-entries/{ok}/history")))[0].GetProperty("action").GetString());

        // Demote applies only to medical entries, so it fails on the selection entry. On the
        // promoted copy it deletes that copy, returns its id as removedId and clears
        // ok.promotedToId.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/commission-entries/{ok}/demote", null)).StatusCode);
        var demoted = await Ok(await admin.PostAsync($"/api/commission-entries/{Id(vk)}/demote", null));
        Assert.Equal(Id(vk), demoted.GetProperty("removedId").GetInt32());
        Assert.Equal(JsonValueKind.Null, demoted.GetProperty("ok").GetProperty("promotedToId").ValueKind);
        Assert.Equal([ok], (await EntriesAsync(admin, dep)).Select(Id));

        // Promotion with no body creates the medical entry with an empty date and no slot.
        var noDate = (await Ok(await admin.PostAsync($"/api/commission-entries/{ok}/promote", null))).GetProperty("vk");
        Assert.Equal(("", JsonValueKind.Null), (noDate.GetProperty("date").GetString(), noDate.GetProperty("slotId").ValueKind));

        // Here "Петров" is the full name and "medical" the stage, so the entry is medical from the
        // start and has no source entry.
        var direct = Id(await Ok(await admin.PostAsJsonAsync("/api/commission-entries", Entry(dep, vkSlot, "2026-05-17", "09:00", "Петров", "medical"))));
        var back = await Ok(await admin.PostAsync($"/api/commission-entries/{direct}/demote", null));
        // With no selection entry to return to, demote deletes nothing: removedId is null. The
        // entry itself turns into "selection", with slotId and commissionStatus cleared.
        Assert.Equal(JsonValueKind.Null, back.GetProperty("removedId").ValueKind);
        var e = back.GetProperty("ok");
        Assert.Equal(("selection", JsonValueKind.Null, JsonValueKind.Null), (e.GetProperty("stage").GetString(), e.GetProperty("slotId").ValueKind, e.GetProperty("commissionStatus").ValueKind));
    }

    [Fact]
    public async Task People_move_between_the_waiting_list_the_blacklist_and_the_commission()
    {
        var admin = await api.AdminAsync();
        var dep = await DepartmentAsync(admin, "Листы");
        // A waiting-list row takes a padded name, and the update on the next line replaces name,
        // phone and diagnosis.
        var w = Id(await Ok(await admin.PostAsJsonAsync("/api/waiting-list", new { departmentId = dep, fullName = " Сидоров ", phone = "1", diagnosis = "Д", comment = "ждёт" })));
        var wu = await Ok(await admin.PutAsJsonAsync($"/api/waiting-list/{w}", new { departmentId = dep, fullName = "Сидоров С.", phone = "2", diagnosis = "Д2", comment = "ждёт" }));
        Assert.Equal(("Сидоров С.", "2"), (wu.GetProperty("fullName").GetString(), wu.GetProperty("phone").GetString()));
        Assert.Equal([w], (await Ok(await admin.GetAsync($"/api/waiting-list/department/{dep}"))).EnumerateArray().Select(Id));

        // Moving to the commission creates a "selection" entry with the same name and diagnosis,
        // and removes the row from the waiting list.
        var fromWaiting = await Ok(await admin.PostAsync($"/api/waiting-list/{w}/to-commission", null));
        Assert.Equal(("selection", "Сидоров С.", "Д2"), (fromWaiting.GetProperty("stage").GetString(), fromWaiting.GetProperty("fullName").GetString(), fromWaiting.GetProperty("diagnosis").GetString()));
        Assert.Empty((await Ok(await admin.GetAsync($"/api/waiting-list/department/{dep}"))).EnumerateArray());

        await Ok(await admin.PostAsync($"/api/commission-entries/{Id(fromWaiting)}/to-blacklist", null));
        // The blacklist row gets reason "ждёт", the same text as the waiting-list comment, and the
        // commission list is left empty.
        var black = (await Ok(await admin.GetAsync($"/api/blacklist/department/{dep}"))).EnumerateArray().Single();
        Assert.Equal(("Сидоров С.", "ждёт"), (black.GetProperty("fullName").GetString(), black.GetProperty("reason").GetString()));
        Assert.Empty(await EntriesAsync(admin, dep));

        // The blacklist requires a reason; a padded name given with one is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/blacklist", new { departmentId = dep, fullName = "Без причины" })).StatusCode);
        var b = Id(await Ok(await admin.PostAsJsonAsync("/api/blacklist", new { departmentId = dep, fullName = " Кузнецов ", reason = "неявка" })));
        var bu = await Ok(await admin.PutAsJsonAsync($"/api/blacklist/{b}", new { departmentId = dep, fullName = "Кузнецов К.", reason = "неявки", comment = "дважды" }));
        Assert.Equal("неявки", bu.GetProperty("reason").GetString());
        // Moving from the blacklist carries the comment "дважды" into the new commission entry,
        // and moving that entry to the waiting list carries it again.
        var fromBlack = await Ok(await admin.PostAsync($"/api/blacklist/{b}/to-commission", null));
        Assert.Equal(("Кузнецов К.", "дважды"), (fromBlack.GetProperty("fullName").GetString(), fromBlack.GetProperty("comment").GetString()));

        await Ok(await admin.PostAsync($"/api/commission-entries/{Id(fromBlack)}/to-waiting", null));
        var waiting = (await Ok(await admin.GetAsync($"/api/waiting-list/department/{dep}"))).EnumerateArray().Single();
        Assert.Equal(("Кузнецов К.", "дважды"), (waiting.GetProperty("fullName").GetString(), waiting.GetProperty("comment").GetString()));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/waiting-list/{Id(waiting)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/blacklist/{Id(black)}")).StatusCode);
        // A second delete of the blacklist row answers 404, and so does moving the deleted
        // waiting-list row.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/blacklist/{Id(black)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/waiting-list/{Id(waiting)}/to-commission", null)).StatusCode);
    }
}
