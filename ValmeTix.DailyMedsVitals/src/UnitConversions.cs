/*
 * Converts stored values between their canonical US units (°F, mg/dL, lb, miles, inHg, inches) and
 * metric for display and entry, names each field's unit and formats numbers and running pace.
 * WeatherLocationCatalog lazily decompresses an embedded tab-separated list of states, places and
 * ZIP areas on first use, rejects it wholesale if any row is malformed, and answers ZIP or
 * town-name searches against it. WindowsTimeZone maps the US IANA zone names it knows to Windows
 * zone IDs and rejects any other name.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValmeTix.DailyMedsVitals
{
    public static class UnitConversions
    {
        public const double KgPerPound = 0.45359237;
        public const double KmPerMile = 1.609344;
        public const double HpaPerInHg = 33.86389;
        public const double MmPerInch = 25.4;
        public const double GlucoseFactor = 18.0;

        /// <summary>
        /// Canonical to metric when metric is true, otherwise unchanged: 98.6 °F gives 37 °C, 180
        /// mg/dL gives 10 mmol/L, 29.92 inHg gives about 1013.2 hPa; keys not listed pass through.
        /// </summary>
        public static double ToDisplay(string key, double value, bool metric)
        {
            if (!metric) return value;
            switch (key)
            {
                case "BodyTemp": case "OutdoorTemp": return (value - 32.0) * 5.0 / 9.0;
                case "BloodSugar": return value / GlucoseFactor;
                case "Weight": return value * KgPerPound;
                case "Distance": case "AverageSpeed": return value * KmPerMile;
                case "Pressure": case "PressureChange": return value * HpaPerInHg;
                case "Rain": return value * MmPerInch;
                default: return value;
            }
        }
        /// <summary>
        /// Exact inverse of ToDisplay, used for values entered in metric: 37 °C gives 98.6 °F and
        /// 10 mmol/L gives 180 mg/dL.
        /// </summary>
        public static double ToCanonical(string key, double value, bool metric)
        {
            if (!metric) return value;
            switch (key)
            {
                case "BodyTemp": case "OutdoorTemp": return value * 9.0 / 5.0 + 32.0;
                case "BloodSugar": return value * GlucoseFactor;
                case "Weight": return value / KgPerPound;
                case "Distance": case "AverageSpeed": return value / KmPerMile;
                case "Pressure": case "PressureChange": return value / HpaPerInHg;
                case "Rain": return value / MmPerInch;
                default: return value;
            }
        }
        /// <summary>
        /// A weight recorded with WeightUnit "kg" is first turned into pounds so ToDisplay can
        /// treat every weight alike; 70 kg becomes about 154.32 lb and returns to 70 when metric,
        /// while without metric it shows as pounds.
        /// </summary>
        public static double? DisplayRecord(Record r, string key, bool metric)
        {
            double? n = r.Number(key); if (n == null) return null;
            double value = n.Value;
            if (key == "Weight" && r.Get("WeightUnit").Equals("kg", StringComparison.OrdinalIgnoreCase)) value /= UnitConversions.KgPerPound;
            return UnitConversions.ToDisplay(key, value, metric);
        }
        /// <summary>
        /// Keys with no unit give an empty string, and fields such as blood pressure or pulse keep
        /// the same unit in both systems.
        /// </summary>
        public static string Unit(string key, bool metric)
        {
            switch (key)
            {
                case "BodyTemp": case "OutdoorTemp": return metric ? "°C" : "°F";
                case "BloodSugar": return metric ? "mmol/L" : "mg/dL";
                case "Weight": return metric ? "kg" : "lb";
                case "Distance": return metric ? "km" : "miles";
                case "AverageSpeed": return metric ? "km/h" : "mph";
                case "Pressure": case "PressureChange": return metric ? "hPa" : "inHg";
                case "Rain": return metric ? "mm" : "in";
                case "Systolic": case "Diastolic": return "mmHg";
                case "Pulse": case "AverageHeartRate": case "MaximumHeartRate": return "bpm";
                case "Humidity": case "SpO2": case "MedicationPercent": return "%";
                case "Function": case "Severity": case "Pain": return "/10";
                default: return "";
            }
        }
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, and the custom format drops
        /// trailing zeros and shows at most twelve decimal places.
        /// </summary>
        public static string Format(double value) { return value.ToString("0.############", CultureInfo.InvariantCulture); }
        public static string DisplayText(Record r, string key, bool metric)
        {
            // Missing values show as an empty string; display text keeps at most six decimal
            // places.
            double? v = DisplayRecord(r, key, metric); return v == null ? "" : v.Value.ToString("0.######", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Only the part before the first '/' is converted, from seconds per mile to seconds per
        /// kilometre; if it gives 480 seconds, 480 / 1.609344 ≈ 298.26 rounds to 298, shown as
        /// "4:58/km". Text that cannot be read as a duration is returned unchanged.
        /// </summary>
        public static string Pace(Record r, bool metric)
        {
            string s = r.Get("AveragePace"); if (!metric || s == "") return s;
            string first = s.Split('/')[0]; double? sec = Record.DurationSeconds(first); if (sec == null) return s;
            long total = (long)Math.Round(sec.Value / KmPerMile);
            return (total/60) + ":" + (total%60).ToString("00") + "/km";
        }
    }

    internal sealed class WeatherPlace
    {
        public string Kind, State, Code, Name; public double Latitude, Longitude;
        public override string ToString()
        {
            // ZIP areas are labelled approximate; states and places show as name and state.
            return Kind == "Z" ? "ZIP area " + Code + " (approximate location)" : Name + ", " + State;
        }
    }

    internal static class WeatherLocationCatalog
    {
        public const string ResourceName = "DailyMedsVitals.LocationCatalog.tsv.gz";
        /// <summary>
        /// Lazy loads the catalog once on first use; because a factory failure is cached, later
        /// accesses rethrow the same error instead of retrying.
        /// </summary>
        private static readonly Lazy<WeatherPlace[]> Entries = new Lazy<WeatherPlace[]>(Load);
        private static WeatherPlace[] Load()
        {
            using (Stream resource = typeof(WeatherLocationCatalog).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (resource == null) throw new InvalidDataException("The bundled location directory is missing. Use Advanced coordinates or reinstall the complete update.");
                using (var gzip = new GZipStream(resource, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                    return Parse(reader).ToArray();
            }
        }

        /// <summary>
        /// Requires the exact header, then six tab-separated fields per row with kind S, P or Z and
        /// latitude and longitude within range; NaN and infinity are refused. Any bad or blank row
        /// throws, and Load's ToArray forces every row through this check before the catalog is
        /// used.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<WeatherPlace> Parse(TextReader reader)
        {
            if (reader.ReadLine() != "Type\tState\tCode\tName\tLatitude\tLongitude") throw new InvalidDataException("Invalid bundled location directory.");
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                string[] p = line.Split('\t');
                double lat, lon;
                if (p.Length != 6 || (p[0] != "S" && p[0] != "P" && p[0] != "Z") || !double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                    || !double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)
                    || double.IsNaN(lat) || double.IsNaN(lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
                    throw new InvalidDataException("Invalid bundled location row.");
                yield return new WeatherPlace { Kind = p[0], State = p[1], Code = p[2], Name = p[3], Latitude = lat, Longitude = lon };
            }
        }

        /// <summary>
        /// Folds text for matching: decomposes accented letters, drops the combining marks,
        /// uppercases and collapses runs of whitespace, so " Española " becomes "ESPANOLA".
        /// </summary>
        private static string Normalize(string text)
        {
            var sb = new StringBuilder();
            string folded = (text ?? "").Trim().Normalize(NormalizationForm.FormD);
            for (int i = 0; i < folded.Length; i++)
            {
                char c = folded[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(c));
            }
            return Regex.Replace(sb.ToString(), @"\s+", " ");
        }

        public static WeatherPlace[] States()
        {
            return Entries.Value.Where(p => p.Kind == "S").OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Five-digit or ZIP+4 input matches ZIP areas on its first five digits and ignores state;
        /// any other text containing a digit, or a single letter, is rejected, and a given state
        /// must exist among the state entries.
        /// </summary>
        public static WeatherPlace[] Search(string query, string state = "")
        {
            query = (query ?? "").Trim();
            if (query.Length == 0) throw new ArgumentException("Enter a town/city or ZIP code.");
            if (query.Length > 100) throw new ArgumentException("Enter a town/city name up to 100 characters, or a ZIP code.");
            if (System.Text.RegularExpressions.Regex.IsMatch(query, @"^\d{5}(?:-\d{4})?$"))
                return Entries.Value.Where(p => p.Kind == "Z" && p.Code == query.Substring(0, 5)).ToArray();
            if (query.Any(char.IsDigit)) throw new ArgumentException("Enter a five-digit ZIP code, or a town/city name and select its state.");
            if (query.Length < 2) throw new ArgumentException("Enter at least two letters of a town/city name.");
            if (state != "" && !Entries.Value.Any(p => p.Kind == "S" && p.State == state))
                throw new ArgumentException("Choose a state from the list.");
            string target = Normalize(query);
            // Place names match anywhere, but names starting with the query sort first; searching
            // "spring" lists Springfield before Palm Springs, with ties ordered by name and then
            // state.
            return Entries.Value.Where(p => p.Kind == "P" && (state == "" || p.State == state) && Normalize(p.Name).Contains(target))
                .OrderBy(p => Normalize(p.Name).StartsWith(target, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.State, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Several Indiana, Kentucky, North Dakota and Alaska zones share one Windows zone; Phoenix
        /// maps separately to US Mountain Standard Time, and an unlisted name throws
        /// FormatException so the user picks a zone by hand.
        /// </summary>
        public static string WindowsTimeZone(string iana)
        {
            switch (iana)
            {
                case "America/New_York": case "America/Detroit": case "America/Indiana/Indianapolis": case "America/Indianapolis":
                case "America/Indiana/Marengo": case "America/Indiana/Winamac": case "America/Indiana/Vevay": case "America/Indiana/Vincennes":
                case "America/Indiana/Petersburg": case "America/Kentucky/Louisville": case "America/Kentucky/Monticello": return "Eastern Standard Time";
                case "America/Chicago": case "America/Indiana/Knox": case "America/Indiana/Tell_City": case "America/North_Dakota/Center":
                case "America/North_Dakota/Beulah": case "America/Menominee": case "America/North_Dakota/New_Salem": return "Central Standard Time";
                case "America/Denver": case "America/Boise": return "Mountain Standard Time";
                case "America/Phoenix": return "US Mountain Standard Time";
                case "America/Los_Angeles": return "Pacific Standard Time";
                case "America/Yakutat": case "America/Anchorage": case "America/Juneau": case "America/Sitka": case "America/Metlakatla": case "America/Nome": return "Alaskan Standard Time";
                case "America/Adak": return "Aleutian Standard Time";
                case "Pacific/Honolulu": return "Hawaiian Standard Time";
                case "America/St_Thomas": case "America/Puerto_Rico": return "SA Western Standard Time";
                case "Pacific/Saipan": case "Pacific/Guam": return "West Pacific Standard Time";
                case "Pacific/Pago_Pago": return "UTC-11";
                default: throw new FormatException("NOAA did not return a supported time zone. Choose and confirm the time zone manually.");
            }
        }
    }
}
