/*
 * Fetches weather observations from the National Weather Service API (api.weather.gov) for a
 * location, keeps them in a local history file, and derives one weather summary for a target UTC
 * time. Fetch lets one caller in at a time. It loads the cached history and finds a station if
 * none is cached, either from the station hint or as the nearest station within 100 km on the
 * point's station list. It then pages through recent observations, merges them, saves them, and
 * passes the history to Select. Select takes the latest temperature, humidity and pressure, a
 * 24-hour pressure change, and a 24-hour rain total built from 6, 3 and 1-hour accumulations.
 * NoaaWeatherHistory owns the station and the observations and limits the observations to ten days
 * and 20000 entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals {
    internal static class NoaaWeather {
        /// <summary>
        /// Applied in three places: choosing the nearest station, re-checking a station found from
        /// a hint, and accepting a station loaded from the cache.
        /// </summary>
        public const double MaxStationKm = 100;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The semaphore is static with one slot, so every Fetch in the process runs its load,
        /// download and save one after another.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Returns an empty dictionary for anything that is not a JSON object, so chained lookups
        /// on missing or mistyped nodes give empty results instead of null.
        /// </summary>
        private static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        private static object Get(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? value : null; }
        /// <summary>
        /// Formats the value with the invariant culture and parses it back; null input, unparsable
        /// text, NaN and infinity all become null.
        /// </summary>
        private static double? Number(object value) { double parsed; return value != null && double.TryParse(Convert.ToString(value, Inv), NumberStyles.Float, Inv, out parsed) && !double.IsNaN(parsed) && !double.IsInfinity(parsed) ? parsed : (double?)null; }
        /// <summary>
        /// Allows 1 to 12 ASCII letters or digits, which keeps a station id safe to place in a URL
        /// path.
        /// </summary>
        private static bool SafeId(string id) { return id.Length > 0 && id.Length <= 12 && id.All(c => char.IsLetterOrDigit(c) && c < 128); }
        public static string SafeUrl(string url) {
            // Accepts only absolute https URLs on api.weather.gov with the default port and no
            // user info or fragment. A FormatException here reaches the user as its message
            // through Fetch's catch.
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "api.weather.gov" || !uri.IsDefaultPort || uri.UserInfo != "" || uri.Fragment != "") throw new FormatException("Invalid NOAA service address.");
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// The point is written with four decimals, so nearby points that round alike share the
        /// same request and cache.
        /// </summary>
        public static string PointUrl(EnvironmentalLocation location) { location.Validate(); return "https://api.weather.gov/points/" + NoaaWeatherHistory.PointKey(location); }
        /// <summary>
        /// Haversine distance in km, where 12742 is the Earth's diameter (2 × 6371). Math.Min keeps
        /// rounding from pushing Asin's argument above 1. Example: points one degree of latitude
        /// apart give 12742 × asin(sin 0.5°) ≈ 111.2 km.
        /// </summary>
        public static double Distance(double lat, double lon, double lat2, double lon2) {
            double a = lat * Math.PI / 180, b = lat2 * Math.PI / 180, c = (lat2 - lat) * Math.PI / 180, d = (lon2 - lon) * Math.PI / 180;
            double h = Math.Sin(c / 2) * Math.Sin(c / 2) + Math.Cos(a) * Math.Cos(b) * Math.Sin(d / 2) * Math.Sin(d / 2);
            return 12742 * Math.Asin(Math.Sqrt(Math.Min(1, h)));
        }
        /// <summary>
        /// Serves both API features and stored station data; returns null for a bad id or a
        /// latitude above 90 or longitude above 180 in absolute value.
        /// </summary>
        public static NoaaStation ParseStationData(Dictionary<string, object> data) {
            string id = Store.Text(data, "Id"); double? lat = Number(Get(data, "Latitude")), lon = Number(Get(data, "Longitude"));
            if (!SafeId(id) || lat == null || lon == null || Math.Abs(lat.Value) > 90 || Math.Abs(lon.Value) > 180) return null;
            return new NoaaStation { Id = id, Name = Store.Text(data, "Name"), Latitude = lat.Value, Longitude = lon.Value };
        }
        private static NoaaStation Station(object feature) {
            Dictionary<string, object> f = Map(feature), props = Map(Get(f, "properties"));
            // GeoJSON stores coordinates as [longitude, latitude], which is why index 1 becomes
            // Latitude below.
            object[] coords = Store.ArrayOf(Get(Map(Get(f, "geometry")), "coordinates"));
            if (coords.Length < 2) return null;
            return ParseStationData(new Dictionary<string, object> { { "Id", Store.Text(props, "stationIdentifier") }, { "Name", Store.Text(props, "name") }, { "Latitude", coords[1] }, { "Longitude", coords[0] } });
        }
        /// <summary>
        /// Responses longer than 4,000,000 characters fail to deserialize, and Fetch turns that
        /// into the generic retrieval message.
        /// </summary>
        private static Dictionary<string, object> Json(string text) { return new JavaScriptSerializer { MaxJsonLength = 4000000 }.Deserialize<Dictionary<string, object>>(text); }
        /// <summary>
        /// Returns a value only if its qualityControl code is V, S, C or G, converts it to °F, %,
        /// inHg or inches, and drops it when the unit is unknown or the result is out of range. Any
        /// kind other than temp, humidity or pressure is treated as rain.
        /// </summary>
        private static double? Quantity(Dictionary<string, object> p, string field, string kind) {
            Dictionary<string, object> item = Map(Get(p, field));
            string quality = Store.Text(item, "qualityControl"), unit = Store.Text(item, "unitCode"); double? value = Number(Get(item, "value"));
            if (value == null || (quality != "V" && quality != "S" && quality != "C" && quality != "G")) return null;
            double v = value.Value;
            if (kind == "temp") {
                // Example: 20 degC becomes 20 × 9 / 5 + 32 = 68 °F.
                if (unit == "wmoUnit:degC") v = v * 9 / 5 + 32; else if (unit != "wmoUnit:degF") return null;
                return v >= -150 && v <= 160 ? v : (double?)null;
            }
            if (kind == "humidity") return unit == "wmoUnit:percent" && v >= 0 && v <= 100 ? v : (double?)null;
            if (kind == "pressure") {
                // Example: 101325 Pa / 3386.389 ≈ 29.92 inHg, inside the accepted 20–35 range.
                if (unit == "wmoUnit:Pa") v /= 3386.389; else if (unit == "wmoUnit:hPa") v /= UnitConversions.HpaPerInHg; else if (unit != "wmoUnit:inHg") return null;
                return v >= 20 && v <= 35 ? v : (double?)null;
            }
            if (unit == "wmoUnit:mm") v /= UnitConversions.MmPerInch; else if (unit != "wmoUnit:in") return null;
            return v >= 0 && v <= 100 ? v : (double?)null;
        }
        /// <summary>
        /// Rejects a report whose stationId or station URL names another station, while an empty
        /// field passes. Rejects a timestamp that is unparsable or later than now. Timestamps
        /// without an offset are read as UTC, and each quantity may be null on its own.
        /// </summary>
        public static NoaaObservation ParseObservation(object feature, string station, DateTime now) {
            Dictionary<string, object> p = Map(Get(Map(feature), "properties"));
            string stationId = Store.Text(p, "stationId"), stationUrl = Store.Text(p, "station");
            if (stationId != "" && stationId != station) return null;
            if (stationUrl != "" && stationUrl != "https://api.weather.gov/stations/" + station) return null;
            DateTime time; if (!DateTime.TryParse(Store.Text(p, "timestamp"), Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time) || time > now) return null;
            return new NoaaObservation { Time = time, Temperature = Quantity(p, "temperature", "temp"), Humidity = Quantity(p, "relativeHumidity", "humidity"), Pressure = Quantity(p, "seaLevelPressure", "pressure"), Rain1 = Quantity(p, "precipitationLastHour", "rain"), Rain3 = Quantity(p, "precipitationLast3Hours", "rain"), Rain6 = Quantity(p, "precipitationLast6Hours", "rain") };
        }
        /// <summary>
        /// Newest observation in the window [target − minutes, target] that has a non-null value
        /// for the chosen field; null if none.
        /// </summary>
        private static NoaaObservation Latest(IEnumerable<NoaaObservation> all, DateTime target, Func<NoaaObservation, double?> value, int minutes) {
            return all.Where(o => o.Time <= target && o.Time >= target.AddMinutes(-minutes) && value(o) != null).OrderByDescending(o => o.Time).FirstOrDefault();
        }
        /// <summary>
        /// Covers `remaining` hours ending exactly at `end` by chaining accumulation reports, and
        /// needs a report at each exact boundary time. Example for 24 hours: 6-hour totals at end,
        /// end−6h, end−12h and end−18h. If one 6-hour value is missing, the 3-hour total is tried
        /// and the chain continues from end−3h. The memo, keyed by end ticks and remaining hours,
        /// stops repeated searches of the same subproblem.
        /// </summary>
        private static double? RainTotal(Dictionary<DateTime, NoaaObservation> all, DateTime end, int remaining, Dictionary<string, double?> memo) {
            if (remaining == 0) return 0;
            string key = end.Ticks + ":" + remaining; double? cached; if (memo.TryGetValue(key, out cached)) return cached;
            NoaaObservation o; if (!all.TryGetValue(end, out o)) { memo[key] = null; return null; }
            // Longer spans are tried first. If the rest of a chain fails, the loop backtracks to
            // the next shorter span.
            foreach (int h in new[] { 6, 3, 1 }) if (h <= remaining) {
                double? amount = h == 6 ? o.Rain6 : h == 3 ? o.Rain3 : o.Rain1;
                if (amount == null) continue;
                double? previous = RainTotal(all, end.AddHours(-h), remaining - h, memo);
                if (previous != null) { memo[key] = amount.Value + previous.Value; return memo[key]; }
            }
            memo[key] = null; return null;
        }
        /// <summary>
        /// Slots 0–2 of fields hold temperature, humidity and pressure, slot 3 the pressure change,
        /// slot 4 rain. Null slots join as empty text, and Weather is set only when
        /// WeatherRecordInfo.Count finds a value. Without a station, only the metadata and issue
        /// text are filled.
        /// </summary>
        public static EnvironmentalResult Select(NoaaWeatherHistory history, EnvironmentalLocation location, DateTime utc) {
            EnvironmentalResult result = new EnvironmentalResult();
            Dictionary<string, string> meta = new Dictionary<string, string> { { "WeatherProvider", WeatherRecordInfo.NoaaProvider } };
            Dictionary<string, string> times = new Dictionary<string, string>(); string[] fields = new string[5];
            List<NoaaObservation> all = history.Observations;
            if (history.Station != null) {
                NoaaStation s = history.Station; meta["WeatherStationId"] = s.Id; meta["WeatherStationName"] = s.Name; meta["WeatherStationDistanceKm"] = Distance(location.Latitude, location.Longitude, s.Latitude, s.Longitude).ToString("0.0", Inv); meta["WeatherPressureBasis"] = "Mean sea level";
                Func<NoaaObservation, double?>[] values = new[] { (Func<NoaaObservation, double?>)(o => o.Temperature), (Func<NoaaObservation, double?>)(o => o.Humidity), (Func<NoaaObservation, double?>)(o => o.Pressure) };
                string[] units = new[] { "F", "%", "inHg" };
                for (int i = 0; i < 3; i++) {
                    NoaaObservation o = Latest(all, utc, values[i], 60);
                    // Example: a pressure of 29.9213 becomes "29.92inHg", and the report time is
                    // stored under WeatherRecordInfo.Keys[2].
                    if (o != null) { fields[i] = values[i](o).Value.ToString(i == 2 ? "0.00" : "0.0", Inv) + units[i]; times[WeatherRecordInfo.Keys[i]] = o.Time.ToString("o", Inv); }
                }
                NoaaObservation current = Latest(all, utc, o => o.Pressure, 60);
                if (current != null) {
                    // The earlier reading must lie within 15 minutes before current minus 24
                    // hours. Example: 29.95 now and 30.10 the previous day ten minutes earlier
                    // give "-0.15inHg"; zero prints as "0.00".
                    NoaaObservation prior = Latest(all, current.Time.AddHours(-24), o => o.Pressure, 15);
                    if (prior != null) { fields[3] = (current.Pressure.Value - prior.Pressure.Value).ToString("+0.00;-0.00;0.00", Inv) + "inHg"; times["PressureChangeStart"] = prior.Time.ToString("o", Inv); times["PressureChangeEnd"] = current.Time.ToString("o", Inv); }
                }
                // Merge already keeps one observation per time; if duplicates reach here anyway,
                // the first of each group is used.
                Dictionary<DateTime, NoaaObservation> byTime = all.GroupBy(o => o.Time).ToDictionary(g => g.Key, g => g.First());
                // Each report in the last hour is tried as the end of the rain window, newest
                // first, and the loop stops at the first complete 24-hour chain.
                foreach (NoaaObservation end in all.Where(o => o.Time <= utc && o.Time >= utc.AddMinutes(-60)).OrderByDescending(o => o.Time)) {
                    double? r = RainTotal(byTime, end.Time, 24, new Dictionary<string, double?>()); if (r != null) { fields[4] = r.Value.ToString("0.00", Inv) + "in"; times["RainStart"] = end.Time.AddHours(-24).ToString("o", Inv); times["RainEnd"] = end.Time.ToString("o", Inv); break; }
                }
            }
            // Per-field observation times go into the metadata as one JSON string.
            meta["WeatherObservationTimes"] = new JavaScriptSerializer().Serialize(times); result.WeatherMetadata = WeatherRecordInfo.Metadata(meta);
            string raw = "Weather:" + string.Join(",", fields); if (WeatherRecordInfo.Count(raw) > 0) result.Weather = raw;
            result.WeatherIssue = history.Summary; return result;
        }
        /// <summary>
        /// The get delegate performs the HTTP request, hint is an optional station id, and force
        /// skips the hourly refresh check.
        /// </summary>
        public static async Task<EnvironmentalResult> Fetch(EnvironmentalLocation location, DateTime utc, DateTime now, Func<string, Task<string>> get, Store store, string hint, bool force) {
            await Gate.WaitAsync().ConfigureAwait(false);
            try {
                NoaaWeatherHistory cache = NoaaWeatherHistory.Load(store, location, hint, now);
                // If nothing is stored under the hint, a history saved with no hint is used when
                // its station id equals the hint.
                if (cache.Station == null && !string.IsNullOrEmpty(hint)) { NoaaWeatherHistory legacy = NoaaWeatherHistory.Load(store, location, "", now); if (legacy.Station != null && legacy.Station.Id == hint) cache = legacy; }
                string issue = "";
                // Downloads only when forced, when no station is known, or when the last fetch is
                // over an hour old; otherwise the cache is used as it is.
                if (force || cache.Station == null || cache.LastFetch < now.AddHours(-1)) {
                    try {
                        if (cache.Station == null) {
                            if (!string.IsNullOrEmpty(hint)) { if (!SafeId(hint)) throw new FormatException("Invalid station identifier."); cache.Station = Station(Json(await get("https://api.weather.gov/stations/" + hint).ConfigureAwait(false))); }
                            else {
                                // The point lookup supplies the station-list URL. It must pass
                                // SafeUrl and end in /stations before it is requested.
                                string stationsUrl = SafeUrl(Store.Text(Map(Get(Json(await get(PointUrl(location)).ConfigureAwait(false)), "properties")), "observationStations"));
                                if (!new Uri(stationsUrl).AbsolutePath.EndsWith("/stations", StringComparison.Ordinal)) throw new FormatException("Invalid station-list address.");
                                Dictionary<string, object> stations = Json(await get(stationsUrl).ConfigureAwait(false));
                                // Picks the nearest parsed station within MaxStationKm, and on
                                // equal distance the lowest id in ordinal order.
                                cache.Station = Store.ArrayOf(Get(stations, "features")).Select(Station).Where(s => s != null && Distance(location.Latitude, location.Longitude, s.Latitude, s.Longitude) <= MaxStationKm).OrderBy(s => Distance(location.Latitude, location.Longitude, s.Latitude, s.Longitude)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
                            }
                            // This also covers a station found from a hint, which could lie far
                            // away. Clearing Station also makes Save do nothing.
                            if (cache.Station == null || Distance(location.Latitude, location.Longitude, cache.Station.Latitude, cache.Station.Longitude) > MaxStationKm) { cache.Station = null; throw new FormatException("No supported NOAA station within 100 km of this location."); }
                        }
                        // Starts one hour before the last fetch (eight days back on the first
                        // fetch), moves earlier if needed to cover 25 hours before utc, but never
                        // before now − 8 days. Example: last fetch two hours ago and utc = now
                        // gives now − 3h, then now − 25h.
                        DateTime start = cache.LastFetch == DateTime.MinValue ? now.AddDays(-8) : cache.LastFetch.AddHours(-1); if (utc.AddHours(-25) < start) start = utc.AddHours(-25); if (start < now.AddDays(-8)) start = now.AddDays(-8);
                        string path = "/stations/" + cache.Station.Id + "/observations", next = "https://api.weather.gov" + path + "?start=" + Uri.EscapeDataString(start.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv)) + "&end=" + Uri.EscapeDataString(now.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv)) + "&limit=500";
                        HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
                        // At most six pages are read. Each next link must stay on this station's
                        // observation path and must not repeat, which stops loops.
                        for (int page = 0; page < 6 && next != ""; page++) {
                            next = SafeUrl(next); if (new Uri(next).AbsolutePath != path || !visited.Add(next)) throw new FormatException("Invalid NOAA observation pagination.");
                            Dictionary<string, object> data = Json(await get(next).ConfigureAwait(false));
                            NoaaObservation[] batch = Store.ArrayOf(Get(data, "features")).Select(f => ParseObservation(f, cache.Station.Id, now)).Where(o => o != null).ToArray();
                            // Only reports inside [start, now] are merged.
                            cache.Merge(batch.Where(o => o.Time >= start && o.Time <= now), now);
                            next = Store.Text(Map(Get(data, "pagination")), "next");
                            // Stops paging once a page is empty or holds nothing newer than start.
                            if (batch.Length == 0 || batch.All(o => o.Time < start)) next = "";
                        }
                        if (next != "") issue = "The history request reached its page limit; some older observations may be unavailable. ";
                    }
                    catch (Exception ex) { issue = ex is FormatException ? ex.Message + " " : "Could not retrieve NOAA observations; cached readings were used where available. "; }
                    // LastFetch is set even when the request failed, so a failed station is not
                    // asked again for an hour unless forced. The empty Merge prunes entries older
                    // than ten days.
                    cache.LastFetch = now; cache.Merge(new NoaaObservation[0], now);
                    try { cache.Save(store, location, hint); } catch (Exception) { issue += "Local weather history could not be saved; retrieved fields remain available for this entry. "; }
                }
                // Fetch's issues come first, followed by the history summary that Select stored.
                EnvironmentalResult result = Select(cache, location, utc); result.WeatherIssue = issue + result.WeatherIssue; return result;
            }
            finally { Gate.Release(); }
        }
    }
    /// <summary>
    /// One station report, with every value already in °F, %, inHg or inches, and each value
    /// possibly null.
    /// </summary>
    internal sealed class NoaaObservation {
        public DateTime Time;
        public double? Temperature, Humidity, Pressure, Rain1, Rain3, Rain6;
        public Dictionary<string, object> Data() { return new Dictionary<string, object> { { "Time", Time.ToString("o", CultureInfo.InvariantCulture) }, { "Temperature", Temperature }, { "Humidity", Humidity }, { "Pressure", Pressure }, { "Rain1", Rain1 }, { "Rain3", Rain3 }, { "Rain6", Rain6 } }; }
        /// <summary>
        /// Uses the same ranges as Quantity, so stored values are checked again on load and an
        /// out-of-range value becomes null.
        /// </summary>
        private static double? Read(Dictionary<string, object> data, string key, double low, double high) { double n; object v; return data.TryGetValue(key, out v) && v != null && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) && n >= low && n <= high ? n : (double?)null; }
        public static NoaaObservation FromData(Dictionary<string, object> data) { DateTime t; if (!DateTime.TryParse(Store.Text(data, "Time"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) return null; return new NoaaObservation { Time = t, Temperature = Read(data, "Temperature", -150, 160), Humidity = Read(data, "Humidity", 0, 100), Pressure = Read(data, "Pressure", 20, 35), Rain1 = Read(data, "Rain1", 0, 100), Rain3 = Read(data, "Rain3", 0, 100), Rain6 = Read(data, "Rain6", 0, 100) }; }
    }
    internal sealed class NoaaStation {
        public string Id = "", Name = ""; public double Latitude, Longitude;
        public Dictionary<string, object> Data() { return new Dictionary<string, object> { { "Id", Id }, { "Name", Name }, { "Latitude", Latitude }, { "Longitude", Longitude } }; }
    }
    internal sealed class NoaaWeatherHistory {
        /// <summary>
        /// Ten days of history are kept, more than the eight-day download window.
        /// </summary>
        public const int RetainDays = 10;
        public NoaaStation Station; public List<NoaaObservation> Observations = new List<NoaaObservation>(); public DateTime LastFetch = DateTime.MinValue;
        /// <summary>
        /// Example: latitude 40.71278 is written as "40.7128".
        /// </summary>
        public static string PointKey(EnvironmentalLocation location) { return location.Latitude.ToString("0.0000", CultureInfo.InvariantCulture) + "," + location.Longitude.ToString("0.0000", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The cache file name uses the first 24 characters of a hash of the point and the hint.
        /// </summary>
        public static string FileName(EnvironmentalLocation location, string hint = "") { return "weather-noaa-" + Record.Hash(PointKey(location) + "|" + hint).Substring(0, 24) + ".json"; }
        public static NoaaWeatherHistory Load(Store store, EnvironmentalLocation location, string hint, DateTime now) {
            NoaaWeatherHistory history = new NoaaWeatherHistory(); if (store == null) return history;
            try {
                Dictionary<string, object> data = store.Read(FileName(location, hint), null) as Dictionary<string, object>;
                // A file with another version or another point gives an empty history; the point
                // check also guards against two points sharing a file name.
                if (data == null || Store.Text(data, "Version") != "1" || Store.Text(data, "Point") != PointKey(location)) return history;
                object raw; Dictionary<string, object> station = data.TryGetValue("Station", out raw) ? raw as Dictionary<string, object> : null; if (station == null) return history;
                // The stored station must parse, must match the hint when one is given, and must
                // lie within MaxStationKm; otherwise the cache is ignored.
                NoaaStation parsed = NoaaWeather.ParseStationData(station); if (parsed == null || (!string.IsNullOrEmpty(hint) && parsed.Id != hint || NoaaWeather.Distance(location.Latitude, location.Longitude, parsed.Latitude, parsed.Longitude) > NoaaWeather.MaxStationKm)) return history; history.Station = parsed;
                // A LastFetch later than now is ignored and stays MinValue, which forces a full
                // download.
                DateTime last; if (DateTime.TryParse(Store.Text(data, "LastFetch"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out last) && last <= now) history.LastFetch = last;
                if (data.TryGetValue("Observations", out raw)) history.Merge(Store.ArrayOf(raw).OfType<Dictionary<string, object>>().Select(NoaaObservation.FromData).Where(o => o != null), now);
            }
            catch (Exception ex) { if (ex is IOException || ex is ArgumentException || ex is InvalidOperationException) return history; throw; }
            return history;
        }
        /// <summary>
        /// Keys observations by exact time. An incoming report with the same time as an existing
        /// one fills its null fields from the existing one and then replaces it, and the incoming
        /// objects are changed in place. The result keeps only times from now − 10 days to now,
        /// newest first, up to 20000 entries.
        /// </summary>
        public void Merge(IEnumerable<NoaaObservation> incoming, DateTime now) {
            Dictionary<DateTime, NoaaObservation> byTime = Observations.ToDictionary(o => o.Time, o => o);
            foreach (NoaaObservation o in incoming.Where(o => o.Time >= now.AddDays(-RetainDays) && o.Time <= now)) {
                NoaaObservation old; if (byTime.TryGetValue(o.Time, out old)) { o.Temperature = o.Temperature ?? old.Temperature; o.Humidity = o.Humidity ?? old.Humidity; o.Pressure = o.Pressure ?? old.Pressure; o.Rain1 = o.Rain1 ?? old.Rain1; o.Rain3 = o.Rain3 ?? old.Rain3; o.Rain6 = o.Rain6 ?? old.Rain6; }
                byTime[o.Time] = o;
            }
            Observations = byTime.Values.Where(o => o.Time >= now.AddDays(-RetainDays) && o.Time <= now).OrderByDescending(o => o.Time).Take(20000).ToList();
        }
        public void Save(Store store, EnvironmentalLocation location, string hint) {
            if (store == null || Station == null) return;
            Dictionary<string, object> data = new Dictionary<string, object> { { "Version", 1 }, { "Point", PointKey(location) }, { "Station", Station.Data() }, { "LastFetch", LastFetch.ToString("o", CultureInfo.InvariantCulture) }, { "Observations", Observations.Select(o => o.Data()).ToArray() } };
            // The write happens under the store's exclusive lock.
            using (store.AcquireExclusiveLock()) store.Write(FileName(location, hint), data);
        }
        /// <summary>
        /// The oldest time is shown on a 12-hour clock with AM/PM.
        /// </summary>
        public string Summary { get { return (Station == null ? "" : "NOAA station: " + Station.Id + " — " + Station.Name + ". ") + "Local NOAA history: " + Observations.Count + " report(s)" + (Observations.Count == 0 ? "." : "; oldest " + Observations.Min(o => o.Time).ToString("yyyy-MM-dd hh:mm tt 'UTC'", CultureInfo.InvariantCulture) + ". Missing station fields remain unavailable."); } }
    }
}
