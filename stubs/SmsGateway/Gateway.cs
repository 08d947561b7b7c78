// STAND-IN for the local SMS gateway (an Android phone running an SMS gateway app) that the API's
// `android` SMS provider posts to (SMS_PROVIDER=android, SMS_GATEWAY_URL, SMS_API_KEY=user:password).
// It sends nothing: it checks the Basic credentials it is configured with, records each message and
// shows them on its console and at GET /messages (newest first), so that one-time codes can be read here.
// Settings (arguments or environment): --urls (default http://127.0.0.1:5099),
// --Gateway:Username (default sms), --Gateway:Password (default sms-pass).
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace SmsGateway;

public record ReceivedMessage(int Id, DateTime ReceivedAt, string[] PhoneNumbers, string Text);

public static class Gateway
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5099");
        var app = builder.Build();

        var credentials = (app.Configuration["Gateway:Username"] ?? "sms") + ":" + (app.Configuration["Gateway:Password"] ?? "sms-pass");
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
        var messages = new ConcurrentStack<ReceivedMessage>();
        var count = 0;

        // The callers differ: the login code comes as "textMessage", the signing codes as "message"
        app.MapPost("/message", (HttpRequest request, JsonElement body) =>
        {
            if (request.Headers.Authorization.ToString() != expected)
                return Results.Unauthorized();
            string? Text(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var text = Text("textMessage") ?? Text("message");
            var phones = body.TryGetProperty("phoneNumbers", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(p => p.GetString() ?? "").ToArray()
                : [];
            if (text == null || phones.Length == 0)
                return Results.BadRequest(new { error = "phoneNumbers and textMessage (or message) are required" });

            // Nothing is sent. The message is only recorded, and it is always answered as Pending,
            // whereas the real gateway has the phone send it.
            var message = new ReceivedMessage(Interlocked.Increment(ref count), DateTime.UtcNow, phones, text);
            messages.Push(message);
            Console.WriteLine($"[SMS gateway] #{message.Id} to {string.Join(", ", phones)}: {text}");
            return Results.Accepted($"/messages/{message.Id}", new { id = message.Id, state = "Pending" });
        });

        app.MapGet("/messages", () => messages.ToArray());
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
