using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValmeTix.DailyMedsVitals {
    /// <summary>
    /// One field of an entry offered for correction, with the token it is written back to.
    /// </summary>
    public sealed class HistoryEditField {
        public string Key, Label, Value = "", Prefix = "", NumberKey = "";
        public int Index, SubIndex = -1;
        public bool Required, Duration;
    }

    /// <summary>
    /// Writes History records to CSV: readings in the chosen units, medication details and the
    /// full notes, one row per record in the given order.
    /// </summary>
    public static class HistoryCsv {
        static readonly string[] Numbers = { "Systolic", "Diastolic", "Pulse", "BloodSugar", "BodyTemp", "SpO2", "Weight", "Pain", "Function", "Distance", "Severity", "AverageHeartRate", "MaximumHeartRate", "Steps", "PainBefore", "PainAfter", "FunctionBefore", "FunctionAfter", "OutdoorTemp", "Humidity", "Pressure", "PressureChange", "Rain", "Kp" };
        static readonly string[] Texts = { "Period", "Status", "Medication", "Dose", "Reason", "Event", "Category", "Treatment", "Response", "Site", "MedsScheduled", "MedsTaken", "MedsSkipped", "WorkoutTime", "PausedTime", "AveragePace", "Effort", "OriginallyDue", "NextPlannedDate", "Notes" };
        static string Cell(string text) { text = text ?? ""; return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text; }
        public static void Save(string path, List<Record> records, bool metricUnits) {
            var header = new List<string> { "Date", "Time", "Type" };
            header.AddRange(Numbers.Select(key => { string unit = UnitConversions.Unit(key, metricUnits); return unit == "" ? key : key + " (" + unit + ")"; }));
            header.AddRange(Texts); header.Add("Original entry");
            var text = new StringBuilder(string.Join(",", header.Select(Cell)) + "\r\n");
            foreach (var r in records) {
                var row = new List<string> { r.Recognized ? r.Moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "Unrecognized", r.Recognized ? r.Moment.ToString("hh:mm tt", CultureInfo.InvariantCulture) : "", r.Recognized ? r.Type : r.Error };
                row.AddRange(Numbers.Select(key => { double? value = UnitConversions.DisplayRecord(r, key, metricUnits); return value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : ""; }));
                row.AddRange(Texts.Select(key => key == "AveragePace" ? UnitConversions.Pace(r, metricUnits) : key == "Period" && r.Type == "Vitals" ? HistoryEdit.PeriodName(r.Get(key)) : r.Get(key)));
                row.Add(r.Raw);
                text.Append(string.Join(",", row.Select(Cell)) + "\r\n");
            }
            try { File.WriteAllText(path, text.ToString(), new UTF8Encoding(true)); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { throw new IOException("The CSV file could not be written: " + exception.Message, exception); }
        }
    }

    /// <summary>
    /// Times as the app shows them, in the invariant culture with a 12-hour clock.
    /// </summary>
    internal static class DisplayTime {
        /// <summary>
        /// Index into the period list: Morning before noon, Afternoon before 5 PM, then Evening.
        /// </summary>
        public static int DefaultPeriod(DateTime time) { return time.Hour < 12 ? 0 : time.Hour < 17 ? 1 : 2; }
        /// <summary>
        /// True when a medication period is chosen that is not the one for this time; "Vitals
        /// only" never mismatches.
        /// </summary>
        public static bool PeriodMismatch(string period, DateTime time) { int index = Array.IndexOf(new[] { "Morning", "Afternoon", "Evening" }, period); return index >= 0 && index != DefaultPeriod(time); }
        public static string Stamp(DateTime time) { return time.ToString("yyyy-MM-dd hh:mm tt", CultureInfo.InvariantCulture); }
        public static string Clock(DateTime time) { return time.ToString("hh:mm tt", CultureInfo.InvariantCulture); }
        public static Record LatestWeight(IEnumerable<Record> records, DateTime day) { return records.Where(r => r.Recognized && r.Moment.Date == day.Date && r.Number("Weight").HasValue).OrderByDescending(r => r.Moment).FirstOrDefault(); }
        /// <summary>
        /// An audit "ChangedAt" is stored as "yyyy-MM-dd HH:mm"; anything else is shown as stored.
        /// </summary>
        public static string Saved(string text) { DateTime time; return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time) ? Stamp(time) : text; }
    }
}
