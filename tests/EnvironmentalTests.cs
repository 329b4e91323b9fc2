/*
 * Covers the environmental data features. A time zone is found from the nearest weather station,
 * and a failed or out-of-range lookup marks an entry as missing weather. Older marked entries are
 * later chosen and filled, and a catalogue resolves towns and ZIP codes. StandInCollection writes
 * a weather.json into a shared folder built around the current time, so each network test rewrites
 * it before calling in. Tests in the collection run one at a time so they never overwrite each
 * other's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;
using ValmeTix.DailyMedsVitals;
using Xunit;
using Record = ValmeTix.DailyMedsVitals.Record;

namespace DailyMedsVitals.Tests
{
    /// <summary>Tests that talk to the stand-ins (stubs/start.sh) or point the process at a data folder of their own run one at a time.</summary>
    [CollectionDefinition("stand-ins", DisableParallelization = true)]
    public class StandInCollection
    {
        /// <summary>
        /// The folder comes from DMV_STUB_DATA, with a fixed temporary path used when the variable
        /// is unset.
        /// </summary>
        public static readonly string Data = Environment.GetEnvironmentVariable("DMV_STUB_DATA") ?? "/tmp/dmv-stubs";

        /// <summary>Hourly reports of one station for the last 30 hours, and Kp for every three hours.</summary>
        public static void WriteWeather(DateTime nowUtc)
        {
            // The time is truncated to the whole hour so every observation falls on an hour mark.
            var hour = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, nowUtc.Hour, 0, 0, DateTimeKind.Utc);
            // Index 0 is the current hour and 29 is 29 hours back. Pressure is 101325 for the
            // latest 24 hours and 100650 before that, so it rose 675 over 24 hours, which matches
            // the +0.20inHg used in the Apply test.
            var observations = Enumerable.Range(0, 30).Select(h => new Dictionary<string, object> {
                { "timestamp", hour.AddHours(-h).ToString("o") }, { "temperature", 20.0 }, { "relativeHumidity", 45.0 },
                { "seaLevelPressure", h >= 24 ? 100650.0 : 101325.0 }, { "precipitationLastHour", 0.0 }, { "precipitationLast3Hours", 0.0 }, { "precipitationLast6Hours", 0.635 } }).ToArray();
            var station = new Dictionary<string, object> { { "id", "KSPI" }, { "name", "Springfield Capital Airport" }, { "latitude", 39.84 }, { "longitude", -89.68 }, { "timeZone", "America/Chicago" }, { "observations", observations } };
            // Twelve Kp entries are spaced three hours apart, from 21:00 of the current UTC date
            // back to 12:00 the day before, so the latest tags can lie ahead of now.
            var kp = Enumerable.Range(0, 12).Select(i => new Dictionary<string, object> { { "time_tag", hour.Date.AddHours(-3 * i + 21).ToString("yyyy-MM-ddTHH:mm:ss") }, { "Kp", 3.33 } }).ToArray();
            Directory.CreateDirectory(Data);
            File.WriteAllText(Path.Combine(Data, "weather.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "stations", new[] { station } }, { "kp", kp } }));
        }
    }

    [Collection("stand-ins")]
    public class EnvironmentalTests
    {
        static EnvironmentalLocation Springfield() { return new EnvironmentalLocation { Label = "Springfield, IL", Latitude = 39.78, Longitude = -89.65, TimeZoneId = "Central Standard Time" }; }
        static DateTime Local(DateTime utc) { return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time")); }

        [Fact]
        public void TimeZoneComesFromTheNearestStation()
        {
            StandInCollection.WriteWeather(DateTime.UtcNow);
            // The station at 39.84,-89.68 lies a few kilometres from the location. It reports an
            // IANA zone name, and the result is the Windows id, so the lookup converts between the
            // two.
            Assert.Equal("Central Standard Time", EnvironmentalData.FindTimeZone(Springfield(), CancellationToken.None, null).GetAwaiter().GetResult());
        }

        [Fact]
        public void NoStationInRangeOrServiceDownLeavesTheEntryMissingWeather()
        {
            var now = DateTime.UtcNow;
            StandInCollection.WriteWeather(now);
            using (var folder = new TempFolder())
            {
                // This point is about 1.06 degrees of latitude north of the station, roughly 118
                // km, which is beyond the 100 km quoted in the summary.
                var far = new EnvironmentalLocation { Latitude = 40.9, Longitude = -89.0, TimeZoneId = "Central Standard Time" };
                var result = EnvironmentalData.Fetch(far, Local(now), now, null, new Store(folder.Path), "", true, false).GetAwaiter().GetResult();
                Assert.Null(result.Weather);
                Assert.Contains("No supported NOAA station within 100 km", result.Summary);
                // Every fetch throws, so both weather and space weather end up marked Unavailable
                // in the suffix.
                var down = EnvironmentalData.Fetch(Springfield(), Local(now), now, url => { throw new HttpRequestException("refused"); }, new Store(folder.Path), "", true, true).GetAwaiter().GetResult();
                Assert.StartsWith("/Weather:Unavailable", down.Suffix);
                Assert.EndsWith("/SpaceWeather:Unavailable", down.Suffix);
                // Appending that suffix to a saved vitals line makes the line count as missing
                // weather, and these are the same markers that Entry below carries.
                Assert.True(WeatherRecordInfo.Missing(StoreTests.Vitals + down.Suffix));
                // A latitude outside ±90 and an unknown zone id are both refused.
                Assert.Throws<ArgumentException>(() => new EnvironmentalLocation { Latitude = 91, TimeZoneId = "Central Standard Time" }.Validate());
                Assert.Throws<ArgumentException>(() => new EnvironmentalLocation { TimeZoneId = "Nowhere Standard Time" }.Validate());
            }
        }
    }

    public class EnvironmentalBackfillTests
    {
        /// <summary>
        /// Builds a vitals line in local time with both weather markers set to Unavailable,
        /// followed by URL-encoded location and time zone tags. Passing empty tags gives an
        /// untagged entry.
        /// </summary>
        static string Entry(DateTime local, string tags = "/EnvironmentLocation:39.78%2C-89.65/EnvironmentTimeZone:Central%20Standard%20Time")
        {
            return local.ToString("yyyy-MM-dd/HHmm") + "/111/120.80.70/110/97/98.6/3/4/" + "/Weather:Unavailable/SpaceWeather:Unavailable" + tags;
        }

        [Fact]
        public void SelectsRecentTaggedEntriesAndKeepsToTheRetryRules()
        {
            var now = DateTime.UtcNow;
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
            var local = TimeZoneInfo.ConvertTimeFromUtc(now.AddHours(-2), zone);
            var settings = new Dictionary<string, object>();
            // The untagged entry is one minute older than recent, and old is eight days older, so
            // only recent qualifies.
            string recent = Entry(local), old = Entry(local.AddDays(-8)), untagged = Entry(local.AddMinutes(-1), "");
            var history = new List<string> { untagged, old, recent };
            var candidate = EnvironmentalBackfill.Select(history, settings, now, false);
            Assert.Equal(recent, candidate.Raw);
            Assert.Equal("Central Standard Time", candidate.Location.TimeZoneId);
            // A first attempt is recorded at now. Five hours later the entry is held back unless
            // the final argument is true.
            EnvironmentalBackfill.RecordAttempt(settings, candidate, recent, now, history, false);
            Assert.Null(EnvironmentalBackfill.Select(history, settings, now.AddHours(5), false));
            Assert.NotNull(EnvironmentalBackfill.Select(history, settings, now.AddHours(5), true));
            EnvironmentalBackfill.RecordAttempt(settings, candidate, recent, now.AddHours(7), history, false);
            EnvironmentalBackfill.RecordAttempt(settings, candidate, recent, now.AddHours(14), history, false);
            // After attempts at 0, 7 and 14 hours, the entry is still held back at 21 hours, seven
            // hours after the last attempt, unless the final argument is true.
            Assert.Null(EnvironmentalBackfill.Select(history, settings, now.AddHours(21), false));
            Assert.NotNull(EnvironmentalBackfill.Select(history, settings, now.AddHours(21), true));
        }

        [Fact]
        public void ApplyRecordsTheFilledEntryAsAnAuditedCorrection()
        {
            var now = DateTime.UtcNow;
            var local = TimeZoneInfo.ConvertTimeFromUtc(now.AddHours(-2), TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"));
            using (var folder = new TempFolder())
            {
                var store = new Store(folder.Path);
                store.SaveRecord(Entry(local));
                var candidate = EnvironmentalBackfill.Select(store.History(), new Dictionary<string, object>(), now, false);
                var found = new EnvironmentalResult { Weather = "Weather:68.0F,45.0%,29.92inHg,+0.20inHg,0.10in", WeatherMetadata = "/WeatherProvider:NOAA-NWS-v1/WeatherStationId:KSPI", Kp = 2.67 };
                string newRaw;
                // An empty result has nothing to fill, so Apply returns false.
                Assert.False(EnvironmentalBackfill.Apply(store, candidate, new EnvironmentalResult(), out newRaw, false));
                Assert.True(EnvironmentalBackfill.Apply(store, candidate, found, out newRaw, false));
                // The store still holds one entry, so the filled line took the place of the
                // original rather than being added beside it.
                var saved = Record.Parse(store.History().Single());
                Assert.Equal(newRaw, saved.Raw);
                Assert.Equal(2.67, saved.Number("Kp"));
                // The audit entry keeps the line as it was before filling, under OriginalRecord.
                Assert.Equal(candidate.Raw, Store.Text(store.HistoryAudit().Single(), "OriginalRecord"));
                // Applying the same candidate again with the final argument true is refused.
                Assert.Throws<InvalidOperationException>(() => EnvironmentalBackfill.Apply(store, candidate, found, out newRaw, true));
            }
        }

        [Fact]
        public void CatalogueFindsTownsAndZipCodesAndRefusesBadInput()
        {
            // Town search takes a name in any case plus a state code and returns exactly one
            // match.
            var springfield = WeatherLocationCatalog.Search("springfield", "IL").Single();
            Assert.Equal("Springfield, IL", springfield.ToString());
            Assert.InRange(springfield.Latitude, 39.5, 40.0);
            // ZIP+4 input is cut to its five-digit area and described as approximate.
            Assert.Equal("ZIP area 62701 (approximate location)", WeatherLocationCatalog.Search("62701-1234").Single().ToString());
            Assert.Contains(WeatherLocationCatalog.States(), s => s.Name == "Illinois");
            // Text that is neither a known town nor a ZIP is refused, and so is an unknown state
            // code.
            Assert.Throws<ArgumentException>(() => WeatherLocationCatalog.Search("Route 66"));
            Assert.Throws<ArgumentException>(() => WeatherLocationCatalog.Search("Springfield", "ZZ"));
        }
    }
}
