// Stand-in for the outside services that Daily Meds & Vitals calls, which this machine cannot
// reach. One HTTPS server on 127.0.0.1:443 answers by the request's host name:
//   api.weather.gov            NOAA/NWS points, stations and observations, computed from DATA/weather.json
//   services.swpc.noaa.gov     NOAA SWPC planetary Kp, from the same file
//   identitytoolkit / securetoken.googleapis.com   sign-in: accounts kept here
//   localhost /api/v1/...      the cloud backup service (envelopes kept here; billing answers unpaid)
//   localhost /api/checkout    checkout: quotes and a checkout address that never pays
//   api.lemonsqueezy.com       the licence server: always refuses
// Usage: dotnet run -- DATA_FOLDER   (start.sh makes the certificate and starts it)
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var data = Path.GetFullPath(args.Length > 0 ? args[0] : "/tmp/dmv-stubs");
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("https://127.0.0.1:443");
builder.Logging.ClearProviders();
var app = builder.Build();
var inv = CultureInfo.InvariantCulture;
// Accounts, tokens, quotes and cloud copies live only in this process's memory and are gone on
// restart, unlike the real services.
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var idTokens = new ConcurrentDictionary<string, Account>();
var refreshTokens = new ConcurrentDictionary<string, Account>();

string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
IResult Error(int status, string message) => Results.Json(new { error = new { code = status, message } }, statusCode: status);
IResult Plain(int status, string message) => Results.Json(new { error = message }, statusCode: status);
double Km(double lat, double lon, double lat2, double lon2)
{
    double a = lat * Math.PI / 180, b = lat2 * Math.PI / 180, c = (lat2 - lat) * Math.PI / 180, d = (lon2 - lon) * Math.PI / 180;
    double h = Math.Sin(c / 2) * Math.Sin(c / 2) + Math.Cos(a) * Math.Cos(b) * Math.Sin(d / 2) * Math.Sin(d / 2);
    return 12742 * Math.Asin(Math.Sqrt(Math.Min(1, h)));
}
// weather.json: {"stations":[{"id","name","latitude","longitude","timeZone","observations":[{"timestamp",
// "temperature" (degC),"relativeHumidity" (%),"seaLevelPressure" (Pa),"precipitationLastHour",
// "precipitationLast3Hours","precipitationLast6Hours" (mm)}]}],"kp":[{"time_tag","Kp"}]}. Read on every request.
JsonObject Weather()
{
    var path = Path.Combine(data, "weather.json");
    return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject { ["stations"] = new JsonArray(), ["kp"] = new JsonArray() };
}
IEnumerable<JsonObject> Stations() => Weather()["stations"].AsArray().Select(s => s.AsObject());
JsonObject Feature(JsonObject s) => new()
{
    ["id"] = "https://api.weather.gov/stations/" + s["id"],
    ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray((double)s["longitude"], (double)s["latitude"]) },
    ["properties"] = new JsonObject { ["stationIdentifier"] = (string)s["id"], ["name"] = (string)s["name"], ["timeZone"] = (string)s["timeZone"] }
};
bool Point(string text, out double lat, out double lon)
{
    lat = lon = 0; var p = text.Split(',');
    return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, inv, out lat) && double.TryParse(p[1], NumberStyles.Float, inv, out lon) && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
}
JsonObject Quantity(JsonNode value, string unit) => new() { ["value"] = value?.DeepClone(), ["unitCode"] = unit, ["qualityControl"] = value == null ? "Z" : "V" };

app.Run(async context =>
{
    var host = context.Request.Host.Host.ToLowerInvariant();
    var path = context.Request.Path.Value ?? "";
    IResult result = host switch
    {
        "api.weather.gov" => WeatherGov(path, context.Request),
        "services.swpc.noaa.gov" => path == "/products/noaa-planetary-k-index.json" ? Results.Json(Weather()["kp"]) : Results.NotFound(),
        "identitytoolkit.googleapis.com" => await Identity(path, context.Request),
        "securetoken.googleapis.com" => await Refresh(context.Request),
        "api.lemonsqueezy.com" => Results.Json(new { activated = false, valid = false, deactivated = false, error = "license_key not found." }, statusCode: 404),
        "localhost" when path.StartsWith("/api/", StringComparison.Ordinal) => await Backup(path.Substring(4), context.Request),
        _ => Results.NotFound()
    };
    await result.ExecuteAsync(context);
});

IResult WeatherGov(string path, HttpRequest request)
{
    var parts = path.Trim('/').Split('/');
    if (parts.Length >= 2 && parts[0] == "points" && Point(parts[1], out var lat, out var lon))
    {
        // Stations within 150 km, nearest first, as NWS lists a point's observation stations.
        var near = Stations().Select(s => (s, km: Km(lat, lon, (double)s["latitude"], (double)s["longitude"]))).Where(x => x.km <= 150).OrderBy(x => x.km).Select(x => x.s).ToList();
        if (parts.Length == 3 && parts[2] == "stations") return Results.Json(new JsonObject { ["type"] = "FeatureCollection", ["features"] = new JsonArray(near.Select(s => (JsonNode)Feature(s)).ToArray()) });
        if (parts.Length != 2 || near.Count == 0) return Results.Json(new { title = "Data Unavailable For Requested Point" }, statusCode: 404);
        return Results.Json(new JsonObject { ["properties"] = new JsonObject { ["observationStations"] = "https://api.weather.gov/points/" + parts[1] + "/stations", ["timeZone"] = (string)near[0]["timeZone"] } });
    }
    var station = parts.Length >= 2 && parts[0] == "stations" ? Stations().FirstOrDefault(s => (string)s["id"] == parts[1]) : null;
    if (station == null) return Results.Json(new { title = "Not Found" }, statusCode: 404);
    if (parts.Length == 2) return Results.Json(Feature(station));
    if (parts.Length != 3 || parts[2] != "observations") return Results.NotFound();
    DateTime? Time(string key) => DateTime.TryParse(request.Query[key], inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
    DateTime? start = Time("start"), end = Time("end");
    int limit = int.TryParse(request.Query["limit"], out var l) ? Math.Clamp(l, 1, 500) : 500;
    int offset = int.TryParse(request.Query["cursor"], out var c) ? Math.Max(0, c) : 0;
    // Newest first inside the requested window, a page of `limit` at a time.
    var all = station["observations"].AsArray().Select(o => o.AsObject())
        .Select(o => (o, time: DateTime.Parse((string)o["timestamp"], inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)))
        .Where(x => (start == null || x.time >= start) && (end == null || x.time <= end)).OrderByDescending(x => x.time).ToList();
    var page = all.Skip(offset).Take(limit).Select(x => (JsonNode)new JsonObject
    {
        ["properties"] = new JsonObject
        {
            ["stationId"] = (string)station["id"], ["station"] = "https://api.weather.gov/stations/" + station["id"], ["timestamp"] = x.time.ToString("yyyy-MM-ddTHH:mm:ss+00:00", inv),
            ["temperature"] = Quantity(x.o["temperature"], "wmoUnit:degC"), ["relativeHumidity"] = Quantity(x.o["relativeHumidity"], "wmoUnit:percent"),
            ["seaLevelPressure"] = Quantity(x.o["seaLevelPressure"], "wmoUnit:Pa"), ["precipitationLastHour"] = Quantity(x.o["precipitationLastHour"], "wmoUnit:mm"),
            ["precipitationLast3Hours"] = Quantity(x.o["precipitationLast3Hours"], "wmoUnit:mm"), ["precipitationLast6Hours"] = Quantity(x.o["precipitationLast6Hours"], "wmoUnit:mm")
        }
    }).ToArray();
    var body = new JsonObject { ["type"] = "FeatureCollection", ["features"] = new JsonArray(page) };
    if (offset + limit < all.Count)
        body["pagination"] = new JsonObject { ["next"] = "https://api.weather.gov" + path + "?start=" + Uri.EscapeDataString(request.Query["start"]) + "&end=" + Uri.EscapeDataString(request.Query["end"]) + "&limit=" + limit + "&cursor=" + (offset + limit) };
    return Results.Json(body);
}

Account Session(Account account)
{
    // Tokens are random hex strings, not the signed JWTs that Google issues. Earlier ID tokens are
    // never removed, so each stays usable.
    var id = Token(); var refresh = Token();
    idTokens[id] = account; refreshTokens[refresh] = account;
    account.LastIdToken = id; account.LastRefreshToken = refresh;
    return account;
}

async Task<IResult> Identity(string path, HttpRequest request)
{
    // Any non-empty key passes here; Google's service gives this message for keys it does not
    // recognise.
    if (string.IsNullOrEmpty(request.Query["key"])) return Error(400, "API key not valid. Please pass a valid API key.");
    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
    string email = ((string)body["email"] ?? "").Trim(), password = (string)body["password"] ?? "";
    if (path == "/v1/accounts:sendOobCode")
        return (string)body["requestType"] != "PASSWORD_RESET" ? Error(400, "INVALID_REQ_TYPE") : accounts.ContainsKey(email) ? Results.Json(new { email }) : Error(400, "EMAIL_NOT_FOUND");
    if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Error(400, "INVALID_EMAIL");
    Account account;
    if (path == "/v1/accounts:signUp")
    {
        if (password.Length < 6) return Error(400, "WEAK_PASSWORD : Password should be at least 6 characters");
        account = new Account { Uid = Token().Substring(0, 28), Email = email, Password = password };
        if (!accounts.TryAdd(email, account)) return Error(400, "EMAIL_EXISTS");
    }
    else if (path == "/v1/accounts:signInWithPassword")
    {
        if (!accounts.TryGetValue(email, out account) || account.Password != password) return Error(400, "INVALID_LOGIN_CREDENTIALS");
    }
    else return Results.NotFound();
    Session(account);
    // expiresIn says an hour, but nothing in this stub ever expires an ID token, unlike Google's,
    // which lapse after an hour.
    return Results.Json(new { localId = account.Uid, email, idToken = account.LastIdToken, refreshToken = account.LastRefreshToken, expiresIn = "3600" });
}

async Task<IResult> Refresh(HttpRequest request)
{
    var form = await request.ReadFormAsync();
    // Each refresh token works once and is replaced on every refresh; Google's refresh tokens stay
    // valid for reuse.
    if (form["grant_type"] != "refresh_token" || !refreshTokens.TryRemove(form["refresh_token"].ToString(), out var account)) return Error(400, "INVALID_REFRESH_TOKEN");
    Session(account);
    return Results.Json(new { user_id = account.Uid, id_token = account.LastIdToken, refresh_token = account.LastRefreshToken, expires_in = "3600" });
}

async Task<IResult> Backup(string path, HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !idTokens.TryGetValue(auth.Substring(7), out var account)) return Plain(401, "Sign in again.");
    if (request.Headers["x-dmv-channel"] != "production") return Plain(400, "Unknown app channel.");
    var method = request.Method;
    if (path == "/checkout" && method == "POST")
    {
        var body = (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
        var action = (string)body["action"];
        if (action == "quote")
        {
            // The licence server refuses every key here, so an aligned term is never available.
            if ((string)body["term"] == "aligned") return Results.Text("An aligned term needs an active Daily Meds & Vitals licence.", statusCode: 409);
            if ((string)body["term"] != "year") return Results.Text("Choose a yearly or aligned term.", statusCode: 400);
            var start = (account.PaidThrough is DateTime paid && paid > DateTime.UtcNow ? paid : DateTime.UtcNow);
            var quote = Token(); account.Quotes[quote] = start;
            return Results.Json(new { startAt = start.ToString("o"), endAt = start.AddYears(1).ToString("o"), priceCents = 600, quoteToken = quote });
        }
        if (action == "checkout")
            return account.Quotes.ContainsKey((string)body["quoteToken"] ?? "") ? Results.Json(new { url = "https://store.lemonsqueezy.com/checkout/stand-in-never-pays?quote=" + body["quoteToken"] }) : Results.Text("This quote has expired. Review the price again.", statusCode: 409);
        return Results.Text("Unknown checkout action.", statusCode: 400);
    }
    if (path == "/stub/mark-paid" && method == "POST") { account.PaidThrough = DateTime.UtcNow.AddYears(1); return Results.Json(new { paidThrough = account.PaidThrough }); }
    if (!path.StartsWith("/v1/")) return Results.NotFound();
    path = path.Substring(4);
    var upload = new MemoryStream(); await request.Body.CopyToAsync(upload);
    lock (account)
    {
        bool paid = account.PaidThrough is DateTime through && through > DateTime.UtcNow;
        // Copies stay restorable for 30 days after the paid period ends, then they are deleted.
        if (account.PaidThrough?.AddDays(30) < DateTime.UtcNow) account.Backups.Clear();
        switch (method, path)
        {
            case ("GET", "status"):
                return Results.Json(new { canUpload = paid && account.Enabled, enabled = account.Enabled, paidThrough = account.PaidThrough?.ToString("o"), deleteAfter = account.PaidThrough?.AddDays(30).ToString("o"), count = account.Backups.Count });
            case ("POST", "enable"):
                var keyId = (string)JsonNode.Parse(upload.ToArray())?["keyId"];
                if (string.IsNullOrEmpty(keyId) || keyId.Length != 64) return Plain(400, "A recovery key identifier is required.");
                if (account.KeyId != null && account.KeyId != keyId && account.Backups.Count > 0) return Plain(409, "This account's cloud copies use a different recovery code. Enter that code, or delete all cloud copies first.");
                account.KeyId = keyId; account.Enabled = true;
                return Results.Json(new { enabled = true });
            case ("POST", "disable"):
                account.Enabled = false; return Results.Json(new { enabled = false });
            case ("POST", "backups"):
                if (!paid || !account.Enabled) return Plain(402, "Cloud uploads are not paid for this account.");
                if (request.Headers["x-key-id"] != account.KeyId) return Plain(409, "This backup uses a different recovery code.");
                var backup = new StoredBackup { Id = Guid.NewGuid().ToString(), CreatedUtc = DateTime.UtcNow, Bytes = upload.ToArray() };
                account.Backups.Add(backup);
                // The newest 30 copies of an account are kept.
                if (account.Backups.Count > 30) account.Backups.RemoveRange(0, account.Backups.Count - 30);
                return Results.Json(new { id = backup.Id });
            case ("GET", "backups"):
                return Results.Json(new { items = account.Backups.OrderByDescending(b => b.CreatedUtc).Select(b => new { id = b.Id, createdUtc = b.CreatedUtc.ToString("o"), size = b.Bytes.Length }) });
            case ("DELETE", "all"):
                account.Backups.Clear(); account.KeyId = null; account.Enabled = false; return Results.Json(new { deleted = true });
        }
        if (method == "GET" && path.StartsWith("backups/"))
        {
            var found = account.Backups.FirstOrDefault(b => b.Id == path.Substring(8));
            return found == null ? Plain(404, "That cloud copy no longer exists.") : Results.Bytes(found.Bytes, "application/octet-stream");
        }
    }
    return Results.NotFound();
}

app.Run();

sealed class Account
{
    public string Uid, Email, Password, LastIdToken, LastRefreshToken, KeyId;
    public bool Enabled;
    public DateTime? PaidThrough;
    public readonly List<StoredBackup> Backups = new();
    public readonly ConcurrentDictionary<string, DateTime> Quotes = new();
}
sealed class StoredBackup { public string Id; public DateTime CreatedUtc; public byte[] Bytes; }
