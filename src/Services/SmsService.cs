/*
 * Sends one text message through a provider chosen by configuration. SMS_PROVIDER selects the
 * branch, and SMS_API_KEY carries the credential: a plain token, or login:password for two
 * branches. SMS_SENDER and SMS_GATEWAY_URL feed branch-specific settings. Each branch builds its
 * own HTTP request on a factory-created client and only writes the provider's raw reply to the
 * console. Missing settings, unknown providers and exceptions inside the send end in a console
 * line, so SendAsync completes without reporting whether the message went out.
 */
namespace Ixdezo.Api.Services;

public class SmsService
{
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;

    public SmsService(IConfiguration config, IHttpClientFactory httpClientFactory)
    {
        _config = config;
        _httpClientFactory = httpClientFactory;
    }

    public async Task SendAsync(string phone, string text)
    {
        // An unset SMS_PROVIDER falls back to the smsru branch.
        var provider = _config["SMS_PROVIDER"] ?? "smsru";
        var apiKey = _config["SMS_API_KEY"] ?? "";

        // An empty key, or any key containing "CHANGE_ME" in any letter case, skips sending and
        // only logs the phone and text.
        if (string.IsNullOrEmpty(apiKey) || apiKey.Contains("CHANGE_ME", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[SMS] Not configured. Would send to {phone}: {text}");
            return;
        }

        try
        {
            // A single client from the factory serves whichever branch runs.
            var client = _httpClientFactory.CreateClient();

            if (provider.Equals("smsru", StringComparison.OrdinalIgnoreCase))
            {
                // Phone and text are URI-escaped so characters such as '+', '&' or spaces do not
                // break the query string.
                var url = $"https://sms.ru/sms/send?api_id={apiKey}&to={Uri.EscapeDataString(phone)}&msg={Uri.EscapeDataString(text)}&json=1";
                var response = await client.GetAsync(url);
                var result = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] SMS.ru response: {result}");
            }
            else if (provider.Equals("exolva", StringComparison.OrdinalIgnoreCase) ||
                     provider.Equals("mts", StringComparison.OrdinalIgnoreCase))
            {
                // The names exolva and mts share this branch. Without SMS_SENDER nothing is sent.
                var sender = _config["SMS_SENDER"] ?? "";
                if (string.IsNullOrEmpty(sender))
                {
                    Console.WriteLine($"[SMS] Exolve: SMS_SENDER не настроен. Would send to {phone}: {text}");
                    return;
                }
                // Exolve / MTS Exolve API — phone без + (например 79001234567)
                var cleanPhone = new string(phone.Where(char.IsDigit).ToArray());
                // The anonymous object serializes with its property names as written: number,
                // destination, text.
                var body = System.Text.Json.JsonSerializer.Serialize(new { number = sender, destination = cleanPhone, text });
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.exolve.ru/messaging/v1/SendSMS")
                {
                    Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
                };
                // The whole SMS_API_KEY is sent as the Bearer token.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                var response = await client.SendAsync(request);
                var result = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Exolve response ({(int)response.StatusCode}): {result}");
            }
            else if (provider.Equals("prostor", StringComparison.OrdinalIgnoreCase))
            {
                // Prostor-SMS API v2 — формат ключа: "login:password"
                var parts = apiKey.Split(':', 2);
                // Splitting with a limit of 2 separates only at the first colon, so the password
                // may itself contain colons. A key with no colon stops the send.
                if (parts.Length != 2) { Console.WriteLine("[SMS] Prostor: неверный формат SMS_API_KEY (ожидается login:password)"); return; }
                var login = parts[0]; var password = parts[1];
                var sender = _config["SMS_SENDER"] ?? "";
                var cleanPhone = new string(phone.Where(char.IsDigit).ToArray());
                // A leading 7 or 8 becomes +7, for example "89001234567" gives "+79001234567". Any
                // other start just gets a plus, and an empty digit string gives "+".
                var formattedPhone = cleanPhone.StartsWith("7") || cleanPhone.StartsWith("8")
                    ? "+7" + cleanPhone.Substring(1) : "+" + cleanPhone;
                var url = $"http://api.prostor-sms.ru/messages/v2/send/?login={Uri.EscapeDataString(login)}&password={Uri.EscapeDataString(password)}&phone={Uri.EscapeDataString(formattedPhone)}&text={Uri.EscapeDataString(text)}";
                // The sender parameter is optional here, unlike in the Exolve branch.
                if (!string.IsNullOrEmpty(sender)) url += $"&sender={Uri.EscapeDataString(sender)}";
                var response = await client.GetAsync(url);
                var result = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Prostor response ({(int)response.StatusCode}): {result}");
            }
            else if (provider.Equals("android", StringComparison.OrdinalIgnoreCase))
            {
                // Локальный Android-шлюз: формат SMS_API_KEY — "username:password" (Basic auth)
                var auth = apiKey.Split(':', 2);
                if (auth.Length != 2) { Console.WriteLine("[SMS] Android Gateway: неверный формат SMS_API_KEY (ожидается username:password)"); return; }
                var gatewayUrl = _config["SMS_GATEWAY_URL"];
                // Only this branch takes its target URL from configuration. A blank value stops
                // the send.
                if (string.IsNullOrWhiteSpace(gatewayUrl)) { Console.WriteLine("[SMS] Android Gateway: SMS_GATEWAY_URL не задан — отправка пропущена (укажите адрес локального шлюза)"); return; }
                var digits = new string(phone.Where(char.IsDigit).ToArray());
                // This uses the same 7/8 to +7 normalization as the Prostor branch.
                var normalized = digits.StartsWith("7") || digits.StartsWith("8") ? "+7" + digits.Substring(1) : "+" + digits;
                // phoneNumbers is a one-element array holding the normalized number.
                var body = System.Text.Json.JsonSerializer.Serialize(new { textMessage = text, phoneNumbers = new[] { normalized } });
                using var request = new HttpRequestMessage(HttpMethod.Post, gatewayUrl)
                {
                    Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
                };
                // The two halves are rejoined and Base64-encoded as UTF-8 for the Basic header,
                // for example "u:p" gives "dTpw".
                var basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(auth[0] + ":" + auth[1]));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
                var response = await client.SendAsync(request);
                var result = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[SMS] Android Gateway response ({(int)response.StatusCode}): {result}");
            }
            else
            {
                // Unrecognized provider names are logged along with the message, and nothing is
                // sent.
                Console.WriteLine($"[SMS] Unknown provider '{provider}'. Would send to {phone}: {text}");
            }
        }
        catch (Exception ex)
        {
            // Any exception from building or sending a request lands here and is reduced to its
            // message, so the call still completes normally.
            Console.WriteLine($"[SMS] Error sending to {phone}: {ex.Message}");
        }
    }
}
