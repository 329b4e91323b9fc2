/*
 * Collects the environmental data stored with vitals entries: weather from NoaaWeather and the
 * planetary Kp index from NOAA SWPC. The data is formatted both as a suffix for a history line and
 * as a readable summary. EnvironmentalData.Fetch converts the entry's local time to UTC with the
 * location's zone before either lookup. FindTimeZone asks NOAA's point service for that zone.
 * EnvironmentalBackfill picks a recent vitals entry whose weather is missing, refetches it, saves
 * the merged line as an audited CORRECT action, and tracks attempts per entry in settings so
 * automatic retries stay limited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValmeTix.DailyMedsVitals {
    /// <summary>
    /// The place whose weather is attached to entries. TimeZoneId is a system time zone id.
    /// </summary>
    internal sealed class EnvironmentalLocation {
        public string Label = "";
        public double Latitude, Longitude;
        public string TimeZoneId;
        /// <summary>
        /// Returns the location's time zone once the point and the zone are both valid.
        /// </summary>
        public TimeZoneInfo Validate() {
            // NaN needs its own test because Math.Abs(NaN) > 90 is false, so NaN would pass the
            // range check.
            if (double.IsNaN(Latitude) || double.IsNaN(Longitude) || Math.Abs(Latitude) > 90 || Math.Abs(Longitude) > 180) throw new ArgumentException("Latitude must be from -90 to 90 and longitude from -180 to 180.");
            // Every lookup failure, including an unset id, becomes an ArgumentException with a
            // user-facing message; EnvironmentalBackfill.Select catches it to skip an entry.
            try { return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId ?? ""); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException || ex is ArgumentException) { throw new ArgumentException("The entry time zone \"" + TimeZoneId + "\" is not available on this computer. Choose it again in Set location."); }
        }
    }

    /// <summary>
    /// Weather and its metadata come from NoaaWeather.Select; Kp is the NOAA SWPC planetary K
    /// index for the entry's three-hour interval.
    /// </summary>
    internal sealed class EnvironmentalResult {
        /// <summary>
        /// A null Weather or WeatherMetadata means the data was not obtained; the issue strings
        /// hold user-facing explanations and start empty.
        /// </summary>
        public string Weather, WeatherMetadata, WeatherIssue = "", SpaceWeatherIssue = "";
        /// <summary>
        /// Null when no Kp was found or space weather was skipped; otherwise a value already
        /// checked to lie from 0 to 9.
        /// </summary>
        public double? Kp;
        /// <summary>
        /// Appended to a saved line: "/Weather:…" (or "/Weather:Unavailable"), the metadata, then
        /// "/SpaceWeather:Kp3.33" (or "/SpaceWeather:Unavailable").
        /// </summary>
        public string Suffix { get { return "/" + (Weather ?? "Weather:Unavailable") + (WeatherMetadata ?? "") + "/" + SpaceWeather; } }
        /// <summary>
        /// The space-weather token as Record parses it.
        /// </summary>
        public string SpaceWeather { get { return "SpaceWeather:" + (Kp.HasValue ? "Kp" + Kp.Value.ToString("0.##", CultureInfo.InvariantCulture) : "Unavailable"); } }
        /// <summary>
        /// Joins the non-empty weather values, adds the station id when the metadata has one, then
        /// appends the Kp sentence and any issue text; Trim drops the trailing space when both
        /// issues are empty.
        /// </summary>
        public string Summary {
            get {
                string station = WeatherRecordInfo.Meta(WeatherMetadata, "WeatherStationId");
                string weather = Weather == null ? "Weather unavailable." : "Weather: " + string.Join(", ", WeatherRecordInfo.Values(Weather).Where(v => v != "")) + (station == "" ? "" : " (NOAA station " + station + ")") + ".";
                string space = Kp.HasValue ? " Space weather: Kp " + Kp.Value.ToString("0.##", CultureInfo.InvariantCulture) + "." : " Space weather unavailable.";
                return (weather + space + " " + (WeatherIssue ?? "") + (SpaceWeatherIssue ?? "")).Trim();
            }
        }
    }

    internal static class EnvironmentalData {
        public const string KpUrl = "https://services.swpc.noaa.gov/products/noaa-planetary-k-index.json";
        private static readonly HttpClient Http = CreateClient();
        /// <summary>
        /// One shared client serves all requests, with a 30-second timeout and an identifying
        /// User-Agent header.
        /// </summary>
        private static HttpClient CreateClient() { var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) }; client.DefaultRequestHeaders.UserAgent.ParseAdd("DailyMedsVitals/0.1.76"); return client; }
        /// <summary>
        /// A supplied get function replaces the HTTP path entirely, so callers can inject
        /// responses; the default throws on a non-success status and observes the token.
        /// </summary>
        private static Func<string, Task<string>> Getter(Func<string, Task<string>> get, CancellationToken token) {
            return get ?? (async url => { using (var response = await Http.GetAsync(url, token).ConfigureAwait(false)) { response.EnsureSuccessStatusCode(); return await response.Content.ReadAsStringAsync().ConfigureAwait(false); } });
        }
        /// <summary>
        /// local is the entry's wall-clock time in the location's time zone.
        /// </summary>
        public static async Task<EnvironmentalResult> Fetch(EnvironmentalLocation location, DateTime local, DateTime nowUtc, Func<string, Task<string>> get, Store store, string stationHint, bool force, bool includeSpaceWeather) {
            // SpecifyKind(Unspecified) makes ConvertTimeToUtc treat local as wall-clock time in
            // the location's zone instead of rejecting a Local or Utc kind that does not match it;
            // Validate also throws before any network request when the location is bad.
            DateTime utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), location.Validate());
            // Space weather reuses this getter, without cancellation.
            get = Getter(get, CancellationToken.None);
            EnvironmentalResult result = await NoaaWeather.Fetch(location, utc, nowUtc, get, store, stationHint, force).ConfigureAwait(false);
            if (!includeSpaceWeather) return result;
            // Any failure of the Kp request or its parsing is reduced to an issue message, so
            // weather already fetched is still returned.
            try {
                // Each row covers the three hours that start at its UTC time_tag.
                var rows = new JavaScriptSerializer().DeserializeObject(await get(KpUrl).ConfigureAwait(false));
                foreach (var row in Store.ArrayOf(rows).OfType<Dictionary<string, object>>()) {
                    DateTime start; double kp;
                    // A row tagged 12:00 UTC covers 12:00 up to but not including 15:00, so an
                    // entry at 14:59 matches it and one at 15:00 belongs to the next row.
                    // Unparseable values or values outside 0 to 9 are ignored, and if several rows
                    // match, the last one read wins.
                    if (DateTime.TryParse(Store.Text(row, "time_tag"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out start) && start <= utc && utc < start.AddHours(3)
                        && double.TryParse(Store.Text(row, "Kp"), NumberStyles.Float, CultureInfo.InvariantCulture, out kp) && kp >= 0 && kp <= 9) result.Kp = kp;
                }
                if (!result.Kp.HasValue) result.SpaceWeatherIssue = "NOAA SWPC has no planetary Kp for this time.";
            }
            catch (Exception) { result.SpaceWeatherIssue = "Could not retrieve NOAA SWPC space weather."; }
            return result;
        }
        /// <summary>
        /// The Windows time zone id of NOAA's zone for the location's point.
        /// </summary>
        public static async Task<string> FindTimeZone(EnvironmentalLocation location, CancellationToken token, Func<string, Task<string>> get) {
            // The point lookup uses the caller's token, and cancellation is checked again after
            // the response so a cancelled request does not go on to parse.
            string text = await Getter(get, token)(NoaaWeather.PointUrl(location)).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var point = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            object properties; point.TryGetValue("properties", out properties);
            // A missing or non-object properties value falls back to an empty dictionary, so it
            // does not throw here.
            return WeatherLocationCatalog.WindowsTimeZone(Store.Text(properties as Dictionary<string, object> ?? new Dictionary<string, object>(), "timeZone"));
        }
    }

    /// <summary>
    /// Retries weather for recent vitals entries saved while it was unavailable, and records a
    /// filled-in entry as an audited correction.
    /// </summary>
    internal static class EnvironmentalBackfill {
        /// <summary>
        /// Automatic retries stop after this many attempts per entry.
        /// </summary>
        public const int MaximumAttempts = 3;
        /// <summary>
        /// Automatic retries also wait at least RetryWait between attempts, and only entries from
        /// the last Window that are not in the future are considered.
        /// </summary>
        public static readonly TimeSpan RetryWait = TimeSpan.FromHours(6), Window = TimeSpan.FromDays(7);
        private const string AttemptsKey = "environmentBackfillAttempts";
        /// <summary>
        /// A missing attempt record counts as zero attempts.
        /// </summary>
        private static int Count(Dictionary<string, object> attempt) { return attempt == null ? 0 : int.Parse(Store.Text(attempt, "Count"), CultureInfo.InvariantCulture); }
        /// <summary>
        /// A missing or non-object value starts a fresh map; when the stored map exists, the same
        /// instance is returned, so changes to it write through to settings.
        /// </summary>
        private static Dictionary<string, object> Attempts(Dictionary<string, object> settings) { object value; return settings.TryGetValue(AttemptsKey, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : new Dictionary<string, object>(); }
        /// <summary>
        /// Returns the first qualifying history line in list order, or null when none qualifies.
        /// </summary>
        public static EnvironmentalCandidate Select(List<string> history, Dictionary<string, object> settings, DateTime nowUtc, bool manual) {
            var attempts = Attempts(settings);
            foreach (string raw in history) {
                var record = Record.Parse(raw);
                if (!record.Recognized || record.Kind != "Vitals" || !WeatherRecordInfo.Missing(raw)) continue;
                // The stored location is read as "latitude,longitude" in invariant format; for
                // example "40.1,-75.2" passes, while "40.1" or a non-numeric part makes the line
                // be skipped.
                string[] point = WeatherRecordInfo.Meta(raw, "EnvironmentLocation").Split(',');
                double lat, lon; TimeZoneInfo zone;
                if (point.Length != 2 || !double.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) || !double.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)) continue;
                var location = new EnvironmentalLocation { Latitude = lat, Longitude = lon, TimeZoneId = WeatherRecordInfo.Meta(raw, "EnvironmentTimeZone") };
                try { zone = location.Validate(); } catch (ArgumentException) { continue; }
                DateTime utc;
                // Wall-clock times that do not exist in the zone, such as during a daylight-saving
                // jump, make ConvertTimeToUtc throw, and the entry is skipped.
                try { utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(record.Moment, DateTimeKind.Unspecified), zone); } catch (ArgumentException) { continue; }
                // With now at noon UTC on day 8, an entry at noon on day 1 is exactly seven days
                // old and still considered; one a minute older is skipped.
                if (utc > nowUtc || utc < nowUtc - Window) continue;
                object value; var attempt = attempts.TryGetValue(record.Id, out value) ? value as Dictionary<string, object> : null;
                DateTime last;
                // Manual runs ignore both limits. An automatic run skips an entry after three
                // attempts, or while the last attempt is under six hours old; a last try at 08:00
                // UTC blocks retries until 14:00 UTC.
                if (!manual && attempt != null && (Count(attempt) >= MaximumAttempts
                    || DateTime.TryParse(Store.Text(attempt, "LastUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last) && nowUtc - last.ToUniversalTime() < RetryWait)) continue;
                return new EnvironmentalCandidate { Raw = raw, Id = record.Id, Local = record.Moment, Utc = utc, Location = location };
            }
            return null;
        }
        /// <summary>
        /// Throws InvalidOperationException (from Store.SaveHistoryAction) when the entry changed
        /// while the weather was fetched.
        /// </summary>
        public static bool Apply(Store store, EnvironmentalCandidate candidate, EnvironmentalResult result, out string newRaw, bool manual) {
            newRaw = candidate.Raw;
            string merged = WeatherRecordInfo.Merge(candidate.Raw, result.Weather, result.WeatherMetadata);
            // Kp is written only by replacing an existing SpaceWeather:Unavailable segment of the
            // slash-separated line; a line without that segment keeps its space-weather part as it
            // is.
            if (result.Kp.HasValue) merged = string.Join("/", merged.Split('/').Select(p => p == "SpaceWeather:Unavailable" ? result.SpaceWeather : p));
            if (merged == candidate.Raw) return false;
            // The reason text tells the history audit whether the backfill was manual or
            // automatic.
            store.SaveHistoryAction("CORRECT", candidate.Raw, merged, (manual ? "Manual" : "Automatic") + " environmental data backfill: NOAA data was unavailable when the entry was saved.");
            newRaw = merged;
            return true;
        }
        /// <summary>
        /// Counts attempts per entry under the entry's current Id, and forgets entries no longer in
        /// history. The caller writes the settings.
        /// </summary>
        public static void RecordAttempt(Dictionary<string, object> settings, EnvironmentalCandidate candidate, string newRaw, DateTime utc, List<string> history, bool manual) {
            var attempts = Attempts(settings); object value;
            var previous = attempts.TryGetValue(candidate.Id, out value) ? value as Dictionary<string, object> : null;
            int count = Count(previous) + 1;
            attempts.Remove(candidate.Id);
            // LastUtc uses round-trip formatting, matching the RoundtripKind parse in Select.
            attempts[Record.Hash(newRaw)] = new Dictionary<string, object> { { "Count", count }, { "LastUtc", utc.ToString("o", CultureInfo.InvariantCulture) }, { "Manual", manual } };
            // Keys that do not match the hash of any current history line are dropped, including
            // the one just written if newRaw is absent from the history passed in.
            var present = new HashSet<string>(history.Select(Record.Hash), StringComparer.Ordinal);
            foreach (string id in attempts.Keys.Where(id => !present.Contains(id)).ToList()) attempts.Remove(id);
            settings[AttemptsKey] = attempts;
        }
    }
}
