/*
 * Integration tests that drive the scheduling HTTP API under /api/slot through an admin HttpClient
 * and check both status codes and JSON bodies. SetupAsync builds a separate department with two
 * specialists, a single and a group procedure and three patients, and most tests then work only
 * inside that department. Request bodies are anonymous objects with snake_case names, while most
 * responses are read back in camelCase. The Ok helper comes from ApiFactory and turns a response
 * into a JsonElement, and Id pulls the created entity's id out of it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;

namespace Ixdezo.Api.Tests;

/// <summary>
/// Tests in the "api" xUnit collection run one after another, and the ApiFactory injected through
/// the primary constructor is the collection's shared fixture, so every test here talks to the same
/// server and database.
/// </summary>
[Collection("api")]
public class SchedulerTests(ApiFactory api)
{
    /// <summary>
    /// GetProperty throws if "id" is absent, and GetInt32 throws if it is not a number, so a
    /// malformed response fails the test at this point.
    /// </summary>
    private static int Id(JsonElement e) => e.GetProperty("id").GetInt32();

    /// <summary>
    /// Creates an entity through a POST and returns only its new id, which is how SetupAsync and
    /// several tests make reference data.
    /// </summary>
    private static async Task<int> PostIdAsync(HttpClient admin, string url, object body) => Id(await Ok(await admin.PostAsJsonAsync(url, body)));

    /// <summary>
    /// The response root must be a JSON array, or EnumerateArray throws; the array is materialized
    /// so callers can index it, count it or call Single on it.
    /// </summary>
    private static async Task<JsonElement[]> ListAsync(HttpClient admin, string url) =>
        (await Ok(await admin.GetAsync(url))).EnumerateArray().ToArray();

    /// <summary>A department with specialists s1, s2, procedures single (1 participant) and group (3), patients p1..p3.</summary>
    private async Task<(HttpClient admin, int dep, int s1, int s2, int single, int group, int p1, int p2, int p3)> SetupAsync(string name)
    {
        var admin = await api.AdminAsync();
        // Each test passes its own department name, which keeps its bookings and lists apart from
        // the other tests.
        var dep = await CommissionTests.DepartmentAsync(admin, name);
        var s1 = await PostIdAsync(admin, "/api/slot/specialists", new { department_id = dep, full_name = "Специалист 1" });
        var s2 = await PostIdAsync(admin, "/api/slot/specialists", new { department_id = dep, full_name = "Специалист 2" });
        var single = await PostIdAsync(admin, "/api/slot/procedures", new { department_id = dep, name = "Массаж" });
        // Only this procedure sets max_participants; the booking test relies on the limit of 3
        // when it stacks overlapping group bookings.
        var group = await PostIdAsync(admin, "/api/slot/procedures", new { department_id = dep, name = "ЛФК групповая", max_participants = 3 });
        // Patient 1 is the only one created with a phone; the other two send just department and
        // name.
        var p1 = await PostIdAsync(admin, "/api/slot/patients", new { department_id = dep, full_name = "Пациент 1", phone = "1" });
        var p2 = await PostIdAsync(admin, "/api/slot/patients", new { department_id = dep, full_name = "Пациент 2" });
        var p3 = await PostIdAsync(admin, "/api/slot/patients", new { department_id = dep, full_name = "Пациент 3" });
        return (admin, dep, s1, s2, single, group, p1, p2, p3);
    }

    /// <summary>
    /// Builds a booking body in the API's snake_case shape; room and status are optional and are
    /// sent as JSON null when left out, and payment_type is always "paid".
    /// </summary>
    private static object Booking(int dep, string date, string start, string end, int specialist, int procedure, int patient, int? room = null, string? status = null) =>
        new { department_id = dep, date, start_time = start, end_time = end, specialist_id = specialist, procedure_id = procedure, patient_id = patient, room_id = room, status, payment_type = "paid" };

    /// <summary>
    /// Returns the raw status code without passing through Ok, so tests can assert 409 and other
    /// failures as well as 200.
    /// </summary>
    private static async Task<HttpStatusCode> BookAsync(HttpClient admin, object booking) => (await admin.PostAsJsonAsync("/api/slot/schedules", booking)).StatusCode;

    [Fact]
    public async Task Specialists_are_ordered_reordered_and_given_procedures()
    {
        // The patients are not needed here, so those tuple slots are discarded.
        var (admin, dep, s1, s2, single, group, _, _, _) = await SetupAsync("Специалисты");
        var first = await Ok(await admin.PostAsJsonAsync("/api/slot/specialists", new { department_id = dep, full_name = "Без группы" }));
        // The ungrouped specialist's sortOrder becomes the base that the grouped specialists'
        // orders are compared with.
        var order = first.GetProperty("sortOrder").GetInt32();
        Assert.Equal(("#0d9488", "active"), (first.GetProperty("color").GetString(), first.GetProperty("status").GetString()));
        var lfk1 = await Ok(await admin.PostAsJsonAsync("/api/slot/specialists", new { department_id = dep, full_name = " Инструктор 1 ", group_name = "ЛФК" }));
        var lfk2 = await Ok(await admin.PostAsJsonAsync("/api/slot/specialists", new { department_id = dep, full_name = "Инструктор 2", group_name = "ЛФК" }));
        // Specialists in a group are placed after the base: if the ungrouped one gets 5, the first
        // ЛФК instructor gets 15 and the second 16.
        Assert.Equal((order + 10, order + 11), (lfk1.GetProperty("sortOrder").GetInt32(), lfk2.GetProperty("sortOrder").GetInt32()));
        // A name of only whitespace is refused, although the padded " Инструктор 1 " above was
        // accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/slot/specialists", new { department_id = dep, full_name = " " })).StatusCode);

        var upd = await Ok(await admin.PutAsJsonAsync($"/api/slot/specialists/{Id(lfk1)}", new { department_id = dep, full_name = "Инструктор 1а", max_daily_load = 8 }));
        // The PUT sends no group_name and no sort order, yet sortOrder stays at base + 10, so an
        // update does not recompute placement.
        Assert.Equal(("Инструктор 1а", 8, order + 10), (upd.GetProperty("fullName").GetString(), upd.GetProperty("maxDailyLoad").GetInt32(), upd.GetProperty("sortOrder").GetInt32()));
        // Reorder takes an array of id/sort_order pairs and reports how many rows it changed;
        // negative orders are accepted.
        Assert.Equal(2, (await Ok(await admin.PutAsJsonAsync("/api/slot/specialists/reorder", new[] { new { id = s2, sort_order = -2 }, new { id = s1, sort_order = -1 } }))).GetProperty("updated").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/slot/specialists/reorder", Array.Empty<object>())).StatusCode);
        // With orders -2 and -1, s2 then s1 come first in the list, which shows specialists are
        // listed by ascending sortOrder.
        Assert.Equal([s2, s1], (await ListAsync(admin, $"/api/slot/specialists?department_id={dep}")).Take(2).Select(Id));

        // The list holds a duplicate and an id that does not exist; the response keeps each real
        // procedure once, in ascending order.
        var set = await Ok(await admin.PutAsJsonAsync($"/api/slot/specialists/{s1}/procedures", new { procedure_ids = new[] { group, single, group, 999999 } }));
        // Min and Max give the expected ascending order whichever of the two ids is smaller.
        Assert.Equal([Math.Min(single, group), Math.Max(single, group)], set.GetProperty("procedure_ids").EnumerateArray().Select(x => x.GetInt32()));
        await Ok(await admin.PutAsJsonAsync($"/api/slot/specialists/{s2}/procedures", new { procedure_ids = new[] { single } }));
        // A second PUT replaces s1's set instead of adding to it, so the map below shows only the
        // group procedure.
        await Ok(await admin.PutAsJsonAsync($"/api/slot/specialists/{s1}/procedures", new { procedure_ids = new[] { group } }));
        // The map is a JSON object keyed by specialist id as a string, which is why the lookups
        // use ToString.
        var map = await Ok(await admin.GetAsync($"/api/slot/specialist-procedures?department_id={dep}"));
        Assert.Equal([group], map.GetProperty(s1.ToString()).EnumerateArray().Select(x => x.GetInt32()));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/slot/specialists/{s2}")).StatusCode);
        // Deleting a specialist also removes its procedure links, so its key disappears from the
        // map.
        Assert.False((await Ok(await admin.GetAsync($"/api/slot/specialist-procedures?department_id={dep}"))).TryGetProperty(s2.ToString(), out _));
        // Setting procedures for a specialist that no longer exists gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"/api/slot/specialists/{s2}/procedures", new { procedure_ids = new[] { single } })).StatusCode);
    }

    [Fact]
    public async Task Rooms_procedures_and_patients_are_kept_and_deleted_with_their_links()
    {
        var (admin, dep, s1, _, single, group, p1, _, _) = await SetupAsync("Справочники");
        var room = await Ok(await admin.PostAsJsonAsync("/api/slot/rooms", new { department_id = dep, name = " Кабинет 1 ", number = "101" }));
        // The room name comes back trimmed, and roomType and capacity take the defaults "general"
        // and 1 when not sent.
        Assert.Equal(("Кабинет 1", "general", 1), (room.GetProperty("name").GetString(), room.GetProperty("roomType").GetString(), room.GetProperty("capacity").GetInt32()));
        var roomUpd = await Ok(await admin.PutAsJsonAsync($"/api/slot/rooms/{Id(room)}", new { department_id = dep, name = "Кабинет 1а", capacity = 2 }));
        Assert.Equal(("Кабинет 1а", 2), (roomUpd.GetProperty("name").GetString(), roomUpd.GetProperty("capacity").GetInt32()));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/slot/rooms", new { department_id = dep, name = "" })).StatusCode);
        // The list is filtered by department, so only the room made in this test appears.
        Assert.Equal([Id(room)], (await ListAsync(admin, $"/api/slot/rooms?department_id={dep}")).Select(Id));

        // A full PUT can turn a procedure inactive and set its duration and payment type in one
        // call.
        var proc = await Ok(await admin.PutAsJsonAsync($"/api/slot/procedures/{single}", new { department_id = dep, name = "Массаж 20", default_duration = 20, payment_type = "paid", is_active = false }));
        Assert.Equal((20, "paid", false), (proc.GetProperty("defaultDuration").GetInt32(), proc.GetProperty("paymentType").GetString(), proc.GetProperty("isActive").GetBoolean()));
        // The group procedure keeps the max_participants value of 3 it was created with.
        Assert.Equal(3, (await ListAsync(admin, $"/api/slot/procedures?department_id={dep}")).Single(p => Id(p) == group).GetProperty("maxParticipants").GetInt32());

        var gz = await Ok(await admin.PostAsJsonAsync("/api/slot/patients", new { department_id = dep, full_name = "Пациент ГЗ", notes = "gz:777" }));
        var same = await Ok(await admin.PostAsJsonAsync("/api/slot/patients", new { department_id = dep, full_name = "Другое имя", notes = "gz:777" }));
        // A second patient with the same "gz:" notes value returns the existing patient: same id
        // and the first name, not "Другое имя".
        Assert.Equal((Id(gz), "Пациент ГЗ"), (Id(same), same.GetProperty("fullName").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/slot/patients", new { department_id = dep, full_name = "" })).StatusCode);

        // This booking ties specialist, procedure, patient and room together so the deletions
        // below can show how each link is handled.
        var entry = Id(await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, "2026-07-01", "09:00", "09:30", s1, single, p1, Id(room)))));
        await Ok(await admin.PostAsJsonAsync("/api/slot/waitlist", new { department_id = dep, patient_id = p1 }));
        // A procedure that a booking still uses cannot be deleted; this must run before the
        // patient is deleted, or no booking would hold the link.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync($"/api/slot/procedures/{single}")).StatusCode);
        // Deleting a room is allowed while bookings use it; the booking stays and its roomId
        // becomes null.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/slot/rooms/{Id(room)}")).StatusCode);
        Assert.Equal(JsonValueKind.Null, (await ListAsync(admin, $"/api/slot/schedules?date=2026-07-01&department_id={dep}")).Single().GetProperty("roomId").ValueKind);

        // Deleting a patient removes that patient's bookings and waitlist entries along with them.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/slot/patients/{p1}")).StatusCode);
        Assert.Empty(await ListAsync(admin, $"/api/slot/schedules?date=2026-07-01&department_id={dep}"));
        Assert.Empty(await ListAsync(admin, $"/api/slot/waitlist?department_id={dep}"));
        // Once the only booking that used it is gone, the same procedure deletion now succeeds.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/slot/procedures/{single}")).StatusCode);
        // The booking id was removed with the patient, so deleting it again is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/slot/schedules/{entry}")).StatusCode);
        Assert.DoesNotContain(single, (await ListAsync(admin, $"/api/slot/procedures?department_id={dep}")).Select(Id));
    }

    [Fact]
    public async Task The_demo_seed_fills_departments_3_and_4_once()
    {
        var admin = await api.AdminAsync();
        // Counts the rows listed for one kind of entity in one department.
        async Task<int> Count(string what, int dep) => (await ListAsync(admin, $"/api/slot/{what}?department_id={dep}")).Length;
        // Departments 3 and 4 are shared with the rest of the database and may already hold seeded
        // data, so counts are taken before seeding and compared with the counts after.
        var before = new[] { await Count("specialists", 3), await Count("specialists", 4), await Count("procedures", 3), await Count("procedures", 4) };

        // The seed endpoint takes no body, hence the null content.
        var seeded = await Ok(await admin.PostAsync("/api/slot/seed", null));
        var after = new[] { await Count("specialists", 3), await Count("specialists", 4), await Count("procedures", 3), await Count("procedures", 4) };
        Assert.All(after, n => Assert.True(n > 0));
        // specialists_added must equal the growth across both departments; if they were already
        // seeded this is 0 on both sides.
        Assert.Equal(after[0] + after[1] - before[0] - before[1], seeded.GetProperty("specialists_added").GetInt32());
        Assert.Equal(after[2] + after[3] - before[2] - before[3], seeded.GetProperty("procedures_added").GetInt32());
        // The first specialist's name in department 4 is checked only when that department had no
        // specialists before this run.
        if (before[1] == 0)
            Assert.Equal("Сорокина Н.Н.", (await ListAsync(admin, "/api/slot/specialists?department_id=4"))[0].GetProperty("fullName").GetString());

        // A second call adds nothing, so seeding does not duplicate rows.
        var again = await Ok(await admin.PostAsync("/api/slot/seed", null));
        Assert.Equal((0, 0), (again.GetProperty("specialists_added").GetInt32(), again.GetProperty("procedures_added").GetInt32()));
    }

    [Fact]
    public async Task Booking_refuses_clashes_and_blocked_times_as_the_rules_say()
    {
        var (admin, dep, s1, s2, single, group, p1, p2, p3) = await SetupAsync("Расписание");
        const string d = "2026-06-01";
        // An unknown status is stored as "scheduled" instead of being rejected.
        var first = await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, d, "09:00", "09:30", s1, single, p1, status: "bogus")));
        Assert.Equal(("scheduled", "paid"), (first.GetProperty("status").GetString(), first.GetProperty("paymentType").GetString()));
        // A second booking with the same specialist and exactly the same start and end is
        // accepted.
        Assert.Equal(HttpStatusCode.OK, await BookAsync(admin, Booking(dep, d, "09:00", "09:30", s1, single, p2)));
        // Refused because patient 1 is already booked 09:00–09:30, even though the specialist
        // differs.
        Assert.Equal(HttpStatusCode.Conflict, await BookAsync(admin, Booking(dep, d, "09:15", "09:45", s2, single, p1)));
        // Refused because specialist 1 is busy 09:00–09:30 and this booking starts at a different
        // time.
        Assert.Equal(HttpStatusCode.Conflict, await BookAsync(admin, Booking(dep, d, "09:15", "09:45", s1, single, p3)));
        // A booking that ends at its start time is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await BookAsync(admin, Booking(dep, d, "10:00", "10:00", s2, single, p3)));
        // Starting at 09:30, exactly where the earlier bookings end, is accepted, so touching
        // intervals do not clash.
        Assert.Equal(HttpStatusCode.OK, await BookAsync(admin, Booking(dep, d, "09:30", "10:00", s1, single, p1)));

        // Группа до max_participants (3) может пересекаться с другим началом
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, d, "11:00", "11:30", s2, group, p1)));
        // Overlaps the 11:00 group booking with a different start and is accepted because both use
        // the group procedure.
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, d, "11:10", "11:40", s2, group, p2)));
        var clash = await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, d, "11:20", "11:50", s2, single, p3));
        Assert.Equal(HttpStatusCode.Conflict, clash.StatusCode);
        // The error body names the earliest clashing booking's times, here the 11:00–11:30 group
        // booking.
        Assert.Contains("Специалист уже занят в 11:00–11:30", await clash.Content.ReadAsStringAsync());
        // A third overlapping group booking fits within max_participants of 3.
        Assert.Equal(HttpStatusCode.OK, await BookAsync(admin, Booking(dep, d, "11:20", "11:50", s2, group, p3)));
        var p4 = await PostIdAsync(admin, "/api/slot/patients", new { department_id = dep, full_name = "Пациент 4" });
        // A fourth patient overlapping all three group bookings exceeds the limit of 3 and is
        // refused.
        Assert.Equal(HttpStatusCode.Conflict, await BookAsync(admin, Booking(dep, d, "11:25", "11:55", s2, group, p4)));
        var cancelled = Id(await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, d, "13:00", "13:30", s2, single, p3, status: "cancelled"))));
        // Overlaps the 13:00 booking with the same specialist and patient, but that one is
        // cancelled, so it does not count in clash checks.
        Assert.Equal(HttpStatusCode.OK, await BookAsync(admin, Booking(dep, d, "13:10", "13:40", s2, single, p3)));

        var created = await Ok(await admin.PostAsJsonAsync("/api/slot/blocked", new[]
        {
            new { department_id = dep, specialist_id = s1, date = d, start_time = "12:00", reason = (string?)null },
            new { department_id = dep, specialist_id = s1, date = "2026-06-02", start_time = "12:00", reason = (string?)"vacation" },
        }));
        // Blocks are created in a batch from an array, here one on each of two days.
        Assert.Equal(2, created.GetProperty("created").GetInt32());
        // A block with the same specialist, date and start is not created again; the call still
        // succeeds and reports 0.
        Assert.Equal(0, (await Ok(await admin.PostAsJsonAsync("/api/slot/blocked", new[] { new { department_id = dep, specialist_id = s1, date = d, start_time = "12:00" } }))).GetProperty("created").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/slot/blocked", Array.Empty<object>())).StatusCode);
        var blocked = (await ListAsync(admin, $"/api/slot/blocked?date={d}&department_id={dep}")).Single();
        // A block sent with a null reason is stored with the reason "lunch".
        Assert.Equal("lunch", blocked.GetProperty("reason").GetString());
        // The block request has no end time; 11:45–12:15 and 12:20–12:40 are refused and
        // 12:30–13:00 is accepted, so the block ends after 12:20 and no later than 12:30.
        Assert.Equal(HttpStatusCode.Conflict, await BookAsync(admin, Booking(dep, d, "11:45", "12:15", s1, single, p2)));
        Assert.Equal(HttpStatusCode.Conflict, await BookAsync(admin, Booking(dep, d, "12:20", "12:40", s1, single, p2)));
        Assert.Equal(HttpStatusCode.OK, await BookAsync(admin, Booking(dep, d, "12:30", "13:00", s1, single, p2)));

        // A PUT can move a booking and change its status; "confirmed" is kept, unlike the unknown
        // "bogus" above.
        var moved = await Ok(await admin.PutAsJsonAsync($"/api/slot/schedules/{Id(first)}", Booking(dep, d, "14:00", "14:30", s1, single, p1, status: "confirmed")));
        Assert.Equal(("14:00", "confirmed"), (moved.GetProperty("startTime").GetString(), moved.GetProperty("status").GetString()));
        // Moving the booking into the blocked 12:00 slot is refused, so updates are checked like
        // new bookings.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync($"/api/slot/schedules/{Id(first)}", Booking(dep, d, "12:00", "12:30", s1, single, p1))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/slot/blocked/{Id(blocked)}")).StatusCode);
        // After the block is deleted the same move succeeds.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/slot/schedules/{Id(first)}", Booking(dep, d, "12:00", "12:30", s1, single, p1))).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/slot/schedules/{cancelled}")).StatusCode);
        var range = await ListAsync(admin, $"/api/slot/schedules/range?date_from=2026-05-31&date_to=2026-06-30&department_id={dep}");
        // Results are in ascending start time: the moved booking now sits at 12:00, only one 09:00
        // remains, and neither the deleted cancelled 13:00 booking nor any refused attempt
        // appears.
        Assert.Equal(["09:00", "09:30", "11:00", "11:10", "11:20", "12:00", "12:30", "13:10"], range.Select(e => e.GetProperty("startTime").GetString()));
    }

    [Fact]
    public async Task The_waitlist_is_kept_by_priority()
    {
        var (admin, dep, _, _, single, _, p1, p2, _) = await SetupAsync("Лист ожидания");
        var low = await Ok(await admin.PostAsJsonAsync("/api/slot/waitlist", new { department_id = dep, patient_id = p1, notes = "позже" }));
        // A waitlist entry sent without priority gets 1.
        Assert.Equal(1, low.GetProperty("priority").GetInt32());
        var high = Id(await Ok(await admin.PostAsJsonAsync("/api/slot/waitlist", new { department_id = dep, patient_id = p2, procedure_id = single, priority = 5 })));
        // patient_id 0 is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/slot/waitlist", new { department_id = dep, patient_id = 0 })).StatusCode);
        // The higher priority entry comes first even though it was added second.
        Assert.Equal([high, Id(low)], (await ListAsync(admin, $"/api/slot/waitlist?department_id={dep}")).Select(Id));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/slot/waitlist/{high}")).StatusCode);
        // Deleting the same entry twice gives 204 and then 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/slot/waitlist/{high}")).StatusCode);
    }

    [Fact]
    public async Task A_day_is_copied_undone_and_cleared()
    {
        var (admin, dep, s1, s2, single, group, p1, p2, p3) = await SetupAsync("Копирование дня");
        const string from = "2026-06-08", to = "2026-06-09";
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, from, "09:00", "09:30", s1, single, p1)));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, from, "10:00", "10:30", s2, group, p2)));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, from, "11:00", "11:30", s1, single, p3, status: "cancelled")));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, to, "09:00", "09:30", s2, single, p1)));
        // The block on the source day is placed on specialist 2 at 10:00, the start of the group
        // booking, so copying the block makes that booking clash.
        await Ok(await admin.PostAsJsonAsync("/api/slot/blocked", new[] { new { department_id = dep, specialist_id = s2, date = from, start_time = "10:00" } }));

        var copy = await Ok(await admin.PostAsJsonAsync("/api/slot/schedules/copy-day", new { department_id = dep, date_from = from, date_to = to }));
        // Trace: the cancelled booking is not counted; 09:00 for patient 1 is skipped because
        // patient 1 already has 09:00 on the target day, and 10:00 is skipped because the copied
        // block covers it, so 0 copied, 2 skipped and 1 block.
        Assert.Equal((0, 2, 1), (copy.GetProperty("copied").GetInt32(), copy.GetProperty("skipped").GetInt32(), copy.GetProperty("blocked_copied").GetInt32()));
        // Clearing the target day removes its bookings but not its blocks, so the copied block is
        // still there below.
        await Ok(await admin.DeleteAsync($"/api/slot/schedules/day?date={to}&department_id={dep}"));
        // An empty date_to is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/slot/schedules/copy-day", new { department_id = dep, date_from = from, date_to = "" })).StatusCode);
        var blocks = await ListAsync(admin, $"/api/slot/blocked?date={to}&department_id={dep}");
        await Ok(await admin.DeleteAsync($"/api/slot/blocked/{Id(blocks.Single())}"));

        copy = await Ok(await admin.PostAsJsonAsync("/api/slot/schedules/copy-day", new { department_id = dep, date_from = from, date_to = to }));
        // Trace: the target day is now empty, so patient 1's 09:00 booking copies, but the block
        // is copied again and still makes the 10:00 group booking clash, leaving 1 copied.
        Assert.Equal((1, 1), (copy.GetProperty("copied").GetInt32(), copy.GetProperty("blocked_copied").GetInt32()));
        // Each copy run returns a batch id that the undo endpoint uses.
        var batch = copy.GetProperty("batch").GetString();
        var copied = (await ListAsync(admin, $"/api/slot/schedules?date={to}&department_id={dep}")).Single();
        // The copy keeps time and patient and gets status "scheduled".
        Assert.Equal(("09:00", p1, "scheduled"), (copied.GetProperty("startTime").GetString(), copied.GetProperty("patientId").GetInt32(), copied.GetProperty("status").GetString()));

        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, to, "12:00", "12:30", s1, single, p2)));
        // Undo removes only the batch's one copied booking and leaves the 12:00 booking made by
        // hand.
        Assert.Equal(1, (await Ok(await admin.DeleteAsync($"/api/slot/schedules/copy-undo/{batch}"))).GetProperty("deleted").GetInt32());
        // Undoing the same batch again deletes 0 and still succeeds.
        Assert.Equal(0, (await Ok(await admin.DeleteAsync($"/api/slot/schedules/copy-undo/{batch}"))).GetProperty("deleted").GetInt32());
        Assert.Equal("12:00", (await ListAsync(admin, $"/api/slot/schedules?date={to}&department_id={dep}")).Single().GetProperty("startTime").GetString());

        var cleared = await Ok(await admin.DeleteAsync($"/api/slot/schedules/day?date={from}&department_id={dep}&date_to={to}"));
        // date_to turns the day clear into a range: 3 bookings on the source day, cancelled
        // included, plus the 12:00 booking on the target day give 4.
        Assert.Equal(4, cleared.GetProperty("deleted").GetInt32());
        Assert.Empty(await ListAsync(admin, $"/api/slot/schedules/range?date_from={from}&date_to={to}&department_id={dep}"));

        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, from, "09:00", "09:30", s1, single, p1)));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, to, "09:15", "09:45", s1, single, p2))); // специалист занят с другим началом
        // Specialist 1's 09:00 booking would overlap their 09:15 booking on the target day, so
        // nothing is copied.
        Assert.Equal(0, (await Ok(await admin.PostAsJsonAsync("/api/slot/schedules/copy-day", new { department_id = dep, date_from = from, date_to = to }))).GetProperty("copied").GetInt32());
    }

    [Fact]
    public async Task The_patient_printout_and_the_daily_list_name_what_is_booked()
    {
        var (admin, dep, s1, s2, single, group, p1, p2, _) = await SetupAsync("Печать");
        var clientId = await PostIdAsync(admin, "/api/clients", new
        {
            lastName = "Клиентов", firstName = "Гз", birthDate = "1980-05-01", actualAddressSameAsRegistration = true,
            phone = "+79001112233", gender = "male", carMake = "Лада", carPlate = "А001АА77"
        });
        // The "gz:" notes value links this patient to the client made above; the name starts with
        // "А" so it sorts ahead of "Пациент 1".
        var gz = await PostIdAsync(admin, "/api/slot/patients", new { department_id = dep, full_name = "А Пациент ГЗ", notes = $"gz:{clientId}" });
        var room = await PostIdAsync(admin, "/api/slot/rooms", new { department_id = dep, name = "Зал" });
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, "2026-06-16", "10:00", "10:30", s2, group, p1)));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, "2026-06-15", "09:00", "09:30", s1, single, p1, room)));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, "2026-06-15", "11:00", "11:30", s1, single, p1, status: "cancelled")));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, "2026-06-15", "09:30", "10:00", s1, single, gz)));
        await Ok(await admin.PostAsJsonAsync("/api/slot/schedules", Booking(dep, "2026-06-20", "09:00", "09:30", s1, single, p2)));

        var print = await ListAsync(admin, $"/api/slot/schedules/patient-print?patient_id={p1}&date_from=2026-06-15&date_to=2026-06-16&department_id={dep}");
        // Only active bookings in the date range are printed, by date: the cancelled 11:00 booking
        // and the 20 June booking are left out.
        Assert.Equal(["2026-06-15", "2026-06-16"], print.Select(e => e.GetProperty("date").GetString()));
        // The printout resolves ids to specialist, procedure and room names.
        Assert.Equal(("Специалист 1", "Массаж", "Зал"), (print[0].GetProperty("specialist_name").GetString(), print[0].GetProperty("procedure_name").GetString(), print[0].GetProperty("room_name").GetString()));
        // The 16 June booking has no room, so room_name is null.
        Assert.Equal(JsonValueKind.Null, print[1].GetProperty("room_name").ValueKind);

        var daily = await ListAsync(admin, $"/api/slot/schedules/daily-list?date=2026-06-15&department_id={dep}");
        // The daily list has one row per patient booked that day, ordered by full name.
        Assert.Equal(["А Пациент ГЗ", "Пациент 1"], daily.Select(p => p.GetProperty("full_name").GetString()));
        // Car make and plate come from the client linked through the patient's "gz:" note.
        Assert.Equal(("Лада", "А001АА77"), (daily[0].GetProperty("car_make").GetString(), daily[0].GetProperty("car_plate").GetString()));
        // Patient 1 has no linked client, so the car fields are null.
        Assert.Equal(JsonValueKind.Null, daily[1].GetProperty("car_make").ValueKind);
        // Patient 1's cancelled 11:00 booking is left out, leaving a single procedure entry.
        var procs = daily[1].GetProperty("procedures").EnumerateArray().Single();
        Assert.Equal(("09:00", "Массаж", "Специалист 1"), (procs.GetProperty("start").GetString(), procs.GetProperty("proc").GetString(), procs.GetProperty("spec").GetString()));
    }
}
