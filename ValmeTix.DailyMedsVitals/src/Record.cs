/*
 * Parses one slash-delimited record line into a Record. Parse splits on '/', reads the date from
 * the first field and the time from the second or third, depending on the second field's marker.
 * It then hands off to one of four parsers, which fill the Text and Numbers dictionaries and set
 * Kind, Type and Recognized. Format, index and argument errors are caught and kept in Error rather
 * than thrown, and Raw is kept whole. Field values are percent-decoded, and numbers that fail to
 * parse are stored as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValmeTix.DailyMedsVitals {
    public sealed class Record {
        public readonly Dictionary<string, string> Text = new Dictionary<string, string>();
        public readonly Dictionary<string, double?> Numbers = new Dictionary<string, double?>();
        /// <summary>
        /// ParseIndividual checks these type names before its switch and records each as a SelfCare
        /// entry with a count of one.
        /// </summary>
        public static readonly string[] SelfCare = { "Shower", "SkinCheck", "OralCare", "Stretching", "InsertRotation", "StimulatorCharge" };

        public string Raw { get; private set; }
        /// <summary>
        /// Recomputed as a SHA-256 hex string on every read, so identical raw lines share an Id.
        /// </summary>
        public string Id { get { return Hash(Raw); } }
        public DateTime Moment { get; private set; }
        public string Kind { get; private set; }
        public string Type { get; private set; }
        public string Error { get; private set; }
        public bool Recognized { get; private set; }

        /// <summary>
        /// Missing keys read as an empty string here and as null in Number, so callers need not
        /// check for presence first.
        /// </summary>
        public string Get(string key) { string value; return Text.TryGetValue(key, out value) ? value : ""; }
        public double? Number(string key) { double? value; return Numbers.TryGetValue(key, out value) ? value : null; }
        /// <summary>
        /// Percent-encoding as used in URIs; a null input becomes an empty string.
        /// </summary>
        public static string Encode(string text) { return Uri.EscapeDataString(text ?? ""); }
        public static string Decode(string text) { return Uri.UnescapeDataString(text ?? ""); }
        public static string Hash(string text) { using (SHA256 sha = SHA256.Create()) { return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2"))); } }
        /// <summary>
        /// Accepts any number style in the invariant culture, so "1,234.5" gives 1234.5 because
        /// thousands separators are allowed. Parsed NaN and infinities become null, the same as
        /// unparseable text.
        /// </summary>
        public static double? Numeric(string value) { double n; return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) ? n : (double?)null; }
        /// <summary>
        /// An index past the end reads as empty, so trailing fields may be omitted; N then stores
        /// null and T stores an empty string.
        /// </summary>
        static string At(string[] fields, int index) { return index < fields.Length ? fields[index] : ""; }
        void N(string[] p, int index, string key) { Numbers[key] = Numeric(At(p, index)); }
        void T(string[] p, int index, string key) { Text[key] = Decode(At(p, index)); }

        public static Record Parse(string raw) {
            // The record starts out unrecognized and only a parser that finishes sets Recognized;
            // a null raw line is treated as empty.
            var r = new Record { Raw = raw ?? "", Kind = "Unrecognized", Type = "", Error = "", Recognized = false };
            try {
                string[] p = r.Raw.Split('/');
                // With fewer than three fields, neither the type marker nor the time can be
                // located.
                if (p.Length < 3) throw new FormatException("Too few fields.");
                bool individual = p[1] == "INDIV" || p[1] == "INDIVIDUAL";
                bool exercise = p[1] == "EXERCISE";
                bool legacyTestosterone = p[1] == "TESTOSTERONE";
                // For marked lines the second field is the marker, so the time sits at index 2.
                // Vitals lines carry the time at index 1 and the period at index 2.
                int timeIndex = individual || exercise || legacyTestosterone ? 2 : 1;
                r.Moment = ParseMoment(p[0], At(p, timeIndex));
                if (legacyTestosterone) r.ParseLegacyTestosterone(p);
                else if (exercise) r.ParseExercise(p);
                else if (individual) r.ParseIndividual(p);
                else r.ParseVitals(p);
                // Reached only when a parser returned without setting Recognized, which happens in
                // ParseIndividual's default case.
                if (!r.Recognized) r.Error = "Unrecognized record type; original retained.";
            } catch (FormatException ex) { r.Error = ex.Message; r.Recognized = false; }
            catch (IndexOutOfRangeException ex) { r.Error = ex.Message; r.Recognized = false; }
            catch (ArgumentException ex) { r.Error = ex.Message; r.Recognized = false; }
            return r;
        }

        /// <summary>
        /// All non-digits are stripped from the time before exact parsing. For example, "8:30"
        /// becomes "830", is padded to "0830", and parses as 08:30. Dots in the date become dashes.
        /// </summary>
        static DateTime ParseMoment(string dateToken, string timeToken) {
            string date = (dateToken ?? "").Trim().Replace('.', '-');
            string rawTime = (timeToken ?? "").Trim();
            string timeDigits = Regex.Replace(rawTime, @"[^0-9]", "");
            if (timeDigits.Length == 3) timeDigits = "0" + timeDigits;
            string[] dateFormats = { "yyyy-MM-dd", "yyyyMMdd" };
            // Six digits are tried with seconds first and then as HHmm; any other length is tried
            // only as HHmm.
            string[] timeFormats = timeDigits.Length == 6 ? new[] { "HHmmss", "HHmm" } : new[] { "HHmm" };
            foreach (string df in dateFormats) foreach (string tf in timeFormats) {
                // With HHmm, only the first four digits are used, so "083015" yields 08:30 and
                // drops the seconds.
                string tt = tf == "HHmm" && timeDigits.Length >= 4 ? timeDigits.Substring(0, 4) : timeDigits;
                DateTime d;
                if (DateTime.TryParseExact(date + " " + tt, df + " " + tf, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            }
            DateTime fallback;
            // When no exact format matched, the general parser gets a try at the untouched time
            // text; if that also fails, a FormatException follows.
            if (DateTime.TryParse(date + " " + rawTime, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out fallback)) return fallback;
            throw new FormatException("Record date/time could not be read: " + dateToken + " " + timeToken);
        }

        /// <summary>
        /// Legacy layout: date, marker, time, then the dose at index 3. The medication name is
        /// fixed rather than read.
        /// </summary>
        void ParseLegacyTestosterone(string[] p) {
            if (p.Length < 4) throw new FormatException("Incomplete legacy testosterone record.");
            Kind = "Individual";
            Type = "Testosterone";
            Text["Medication"] = "Testosterone cypionate";
            Text["Dose"] = Decode(p[3]);
            ParseNotes(p);
            Recognized = true;
        }

        void ParseIndividual(string[] p) {
            // The type sits at index 3 and the first value at index 4.
            if (p.Length < 5) throw new FormatException("Incomplete individual record.");
            Type = p[3];
            Kind = "Individual";
            if (SelfCare.Contains(Type)) {
                Kind = "SelfCare";
                Text["SelfCareKey"] = Type;
                Numbers["SelfCareCount"] = 1;
            } else switch (Type) {
                case "BP": N(p, 4, "Systolic"); N(p, 5, "Diastolic"); N(p, 6, "Pulse"); break;
                case "Pulse": N(p, 4, "Pulse"); break;
                case "BloodSugar": case "SpO2": case "BodyTemp": N(p, 4, Type); break;
                // The spaced spelling keeps only the leading number of the raw field, so "112mg"
                // gives 112.
                case "Blood Sugar": Numbers["BloodSugar"] = Numeric(Regex.Match(At(p, 4), @"^[0-9]+(?:\.[0-9]+)?").Value); break;
                case "Environment":
                    Kind = "Environment";
                    string[] e = { "OutdoorTemp", "Humidity", "Pressure", "PressureChange", "Rain", "Kp" };
                    for (int i = 0; i < e.Length; i++) N(p, 4 + i, e[i]);
                    break;
                case "Weight":
                    // The value and unit may share one field, so "180 lb" gives 180 and "lb". When
                    // no unit follows the number, field 5 supplies the unit.
                    Match m = Regex.Match(Decode(At(p, 4)), @"^\s*([0-9]+(?:\.[0-9]+)?)\s*(.*)$");
                    Numbers["Weight"] = m.Success ? Numeric(m.Groups[1].Value) : null;
                    Text["WeightUnit"] = m.Success && m.Groups[2].Value.Length > 0 ? m.Groups[2].Value.Trim() : Decode(At(p, 5));
                    break;
                case "PainFunction": N(p, 4, "Pain"); N(p, 5, "Function"); break;
                case "PRN":
                case "PumpBolus":
                    // Index 6 must exist; fields 7 and 8 may be absent and then read as empty.
                    if (p.Length < 7) throw new FormatException("Incomplete medication record.");
                    Kind = Type;
                    T(p, 4, "MedicationId"); T(p, 5, "Medication"); T(p, 6, "Dose"); T(p, 7, "Reason"); T(p, 8, "Notes");
                    if (Type == "PumpBolus") {
                        Numbers["PumpBolusCount"] = 1;
                        T(p, 9, "DosageForm"); T(p, 10, "Route");
                    }
                    break;
                case "Testosterone":
                    T(p, 4, "Dose"); T(p, 5, "Site"); T(p, 6, "OriginallyDue"); T(p, 7, "Notes");
                    Text["Medication"] = "Testosterone cypionate";
                    // Fields from index 8 on are scanned for prefixed extras. A later match
                    // overwrites an earlier one, and a name found here replaces the fixed default.
                    foreach (string item in p.Skip(8)) {
                        if (item.StartsWith("InjectionId:", StringComparison.Ordinal)) Text["MedicationId"] = Decode(item.Substring(12));
                        if (item.StartsWith("InjectionName:", StringComparison.Ordinal)) Text["Medication"] = Decode(item.Substring(14));
                    }
                    break;
                case "InjectionSkipped":
                    Kind = "Skipped injection";
                    if (p.Length < 10) throw new FormatException("Incomplete skipped injection record.");
                    T(p, 4, "MedicationId"); T(p, 5, "Medication"); T(p, 6, "OriginallyDue"); T(p, 7, "Reason"); T(p, 8, "NextPlannedDate"); T(p, 9, "Notes");
                    Text["Status"] = "Skipped";
                    DateTime due, next;
                    // The reason must not be blank, and the due date must be strict yyyy-MM-dd.
                    if (String.IsNullOrWhiteSpace(Get("Reason")) || !DateTime.TryParseExact(Get("OriginallyDue"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out due)) throw new FormatException("Skipped injection requires a reason and valid scheduled due date.");
                    // The next planned date is optional. When present, it must fall strictly after
                    // both the skipped due date and the record's own date.
                    if (Get("NextPlannedDate") != "" && (!DateTime.TryParseExact(Get("NextPlannedDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out next) || next <= due || next <= Moment.Date)) throw new FormatException("Next planned date must follow the skipped due date and skip date.");
                    break;
                case "Injection":
                    if (p.Length < 10) throw new FormatException("Incomplete scheduled injection record.");
                    T(p, 4, "MedicationId"); T(p, 5, "Medication"); T(p, 6, "Dose"); T(p, 7, "Site"); T(p, 8, "OriginallyDue"); T(p, 9, "Notes");
                    break;
                case "SYMPTOM":
                    Kind = "Symptoms / Events";
                    T(p, 4, "Category"); N(p, 5, "Severity"); T(p, 6, "Event"); T(p, 7, "Treatment"); T(p, 8, "Response"); T(p, 9, "Notes");
                    break;
                // An unknown type leaves Recognized false, which Parse then reports as Error.
                default: return;
            }
            // These types read Notes from a fixed positional field. All others search for a field
            // prefixed Notes: or Note:.
            if (Type != "PRN" && Type != "PumpBolus" && Type != "Testosterone" && Type != "Injection" && Type != "InjectionSkipped" && Type != "SYMPTOM") ParseNotes(p);
            Recognized = true;
        }
        /// <summary>
        /// The first matching field wins, and the prefix match ignores case. "Notes:" is tested
        /// first so that its six-character prefix is cut instead of five characters.
        /// </summary>
        void ParseNotes(string[] p) { string n = p.FirstOrDefault(s => s.StartsWith("Notes:", StringComparison.OrdinalIgnoreCase) || s.StartsWith("Note:", StringComparison.OrdinalIgnoreCase)); if (n != null) Text["Notes"] = Decode(n.Substring(n.StartsWith("Notes:", StringComparison.OrdinalIgnoreCase) ? 6 : 5)); }

        void ParseVitals(string[] p) {
            // Layout: date, time, period, a dotted blood-pressure triple, five numeric fields, an
            // optional weight at index 9, then prefixed extras in any order.
            if (p.Length < 9) throw new FormatException("Incomplete vitals record.");
            Kind = Type = "Vitals"; Text["Period"] = p[2];
            // "120.80.72" gives 120, 80 and 72; a missing part becomes null.
            string[] bp = p[3].Split('.'); N(bp, 0, "Systolic"); N(bp, 1, "Diastolic"); N(bp, 2, "Pulse");
            N(p, 4, "BloodSugar"); N(p, 5, "SpO2"); N(p, 6, "BodyTemp"); N(p, 7, "Pain"); N(p, 8, "Function");
            string[] weight = At(p, 9).Split(' '); N(weight, 0, "Weight"); Text["WeightUnit"] = At(weight, 1);
            ParseNotes(p);
            foreach (string prefix in new[] { "MedsScheduled:", "MedsTaken:", "MedsSkipped:" }) { string item = p.FirstOrDefault(s => s.StartsWith(prefix, StringComparison.Ordinal)); if (item != null) Text[prefix.TrimEnd(':')] = Decode(item.Substring(prefix.Length)); }
            // The percentage compares non-empty pipe-separated entries. For example, 3 scheduled
            // and 2 taken gives 66.67, which rounds to 67. Zero scheduled entries give null.
            if (Text.ContainsKey("MedsScheduled")) { int scheduled = Get("MedsScheduled").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Length, taken = Get("MedsTaken").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Length; Numbers["MedicationPercent"] = scheduled > 0 ? Math.Round(taken * 100.0 / scheduled) : (double?)null; }
            else if (new[] { "111", "222", "333" }.Contains(p[2])) Numbers["MedicationPercent"] = 100;
            string weather = p.FirstOrDefault(s => s.StartsWith("Weather:", StringComparison.Ordinal));
            // Values come comma-separated in a fixed order, and each unit suffix is removed before
            // parsing, so "72F" gives 72. Extra values are ignored, and missing ones leave their
            // keys unset rather than null.
            if (weather != null) { string[] values = weather.Substring(8).Split(','); string[] keys = { "OutdoorTemp", "Humidity", "Pressure", "PressureChange", "Rain" }; string[] units = { "F", "%", "inHg", "inHg", "in" }; for (int i = 0; i < Math.Min(5, values.Length); i++) Numbers[keys[i]] = Numeric(values[i].Replace(units[i], "")); }
            string kp = p.FirstOrDefault(s => s.StartsWith("SpaceWeather:Kp", StringComparison.Ordinal));
            // Reads the text after the 15-character "SpaceWeather:Kp" prefix up to the first
            // comma, so "SpaceWeather:Kp3.7" gives 3.7.
            if (kp != null) Numbers["Kp"] = Numeric(kp.Split(',')[0].Substring(15));
            Recognized = true;
        }

        void ParseExercise(string[] p) {
            // Index 3 holds the status. Completed V2 records carry positional metrics, Skipped
            // records carry a reason and notes, and any other status joins the remaining fields
            // into Notes.
            if (p.Length < 4) throw new FormatException("Incomplete exercise record.");
            Kind = Type = "Exercise"; Text["Status"] = p[3];
            if (p[3] == "Completed" && At(p, 4) == "V2") {
                N(p, 5, "Distance");
                T(p, 6, "WorkoutTime");
                T(p, 7, "PausedTime");
                string[] keys = { "AverageHeartRate", "MaximumHeartRate", "Steps", "PainBefore", "PainAfter", "FunctionBefore", "FunctionAfter" };
                for (int i = 0; i < keys.Length; i++) N(p, 8 + i, keys[i]);
                T(p, 15, "Effort"); T(p, 16, "Notes");
                double? seconds = DurationSeconds(Get("WorkoutTime")), miles = Number("Distance");
                // These are lifted comparisons, so a null value compares false; both values must
                // be present and positive.
                if (seconds > 0 && miles > 0) {
                    // For example, 3 miles in 1800 seconds gives 6 mph and a pace of 600 seconds,
                    // written as "10:00/mile".
                    Numbers["AverageSpeed"] = Math.Round(miles.Value * 3600 / seconds.Value, 2);
                    long pace = (long)Math.Round(seconds.Value / miles.Value);
                    Text["AveragePace"] = (pace / 60) + ":" + (pace % 60).ToString("00") + "/mile";
                }
            }
            else if (p[3] == "Skipped") { T(p, 4, "Reason"); T(p, 5, "Notes"); }
            else Text["Notes"] = string.Join(" - ", p.Skip(4));
            Recognized = true;
        }
        /// <summary>
        /// Accepts only minutes, a colon and two seconds digits. Minutes are unbounded, so "75:30"
        /// gives 4530, while "1:05:00" returns null.
        /// </summary>
        public static double? DurationSeconds(string value) {
            Match m = Regex.Match(value ?? "", @"^(\d+):(\d{2})$");
            // Seconds above 59 are rejected, so "7:60" returns null.
            if (!m.Success || int.Parse(m.Groups[2].Value) > 59) return null;
            double minutes;
            if (!double.TryParse(m.Groups[1].Value, out minutes)) return null;
            return minutes * 60 + int.Parse(m.Groups[2].Value);
        }
    }
}
