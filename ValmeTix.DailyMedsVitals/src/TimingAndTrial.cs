/*
 * Works out when an as-needed or pump-bolus medicine may next be taken from logged records,
 * combining a minimum gap after the last dose with a cap on doses per rolling 24 hours or, for
 * pumps counted by calendar day, since midnight. A second helper gives a paired Tylenol/Ibuprofen
 * time four hours after the latest dose of the other drug. TrialState keeps a 14-day trial start
 * and a last-seen time in a current-user DPAPI-protected file, loading or creating it once in Open
 * and saving the updated times straight away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValmeTix.DailyMedsVitals
{
    /// <summary>
    /// Result of Timing.Calculate; NextTime is null when no rule limits the next dose, and
    /// Remaining is null when no daily cap is set.
    /// </summary>
    public sealed class TimingResult
    {
        public bool Configured;
        public DateTime? LastDose;
        public DateTime? NextTime;
        public int Count;
        public int? Remaining;
        public bool Available;
    }

    public static class Timing
    {
        /// <summary>
        /// Builds a loose matching key: lowercases, drops parenthetical text, keeps only a-z and
        /// 0-9, removes "vaporized", then maps one spelling to another, so "Medical Marijuana
        /// (vaporized)" becomes "medicalcannabis".
        /// </summary>
        private static string Normalized(string name)
        {
            string n = Regex.Replace(Regex.Replace((name ?? "").ToLowerInvariant(), @"\([^)]*\)", ""), @"[^a-z0-9]", "");
            n = n.Replace("vaporized", "");
            return n == "medicalmarijuana" ? "medicalcannabis" : n;
        }

        public static TimingResult Calculate(IEnumerable<Record> records, string id, string name, bool pump, double intervalMinutes, int maximum, bool calendarDay, DateTime asOf)
        {
            // NaN, infinite or negative intervals become 0, which turns the interval rule off; a
            // negative maximum likewise becomes 0, meaning no cap.
            if (double.IsNaN(intervalMinutes) || double.IsInfinity(intervalMinutes) || intervalMinutes < 0) intervalMinutes = 0;
            maximum = Math.Max(0, maximum);
            var allRecords = records ?? Enumerable.Empty<Record>();
            // Records sharing the same Raw text are deduplicated (first kept) so a repeated import
            // is not counted twice; a record matches by MedicationId, or, when logged as
            // "unlisted", by name, with pump names compared trimmed and case-insensitively and
            // others through Normalized.
            var doseTimes = allRecords.Where(r => r != null).GroupBy(r => r.Raw, StringComparer.Ordinal).Select(g => g.First()).Where(r =>
                r.Recognized && r.Type == (pump ? "PumpBolus" : "PRN") && r.Moment <= asOf && (!string.IsNullOrWhiteSpace(id) && r.Get("MedicationId") == id ||
                (r.Get("MedicationId") == "unlisted" && (pump ? string.Equals(r.Get("Medication").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase) : Normalized(r.Get("Medication")) == Normalized(name)))))
                .Select(r => r.Moment).OrderBy(d => d).ToList();
            // Pumps with calendarDay count doses from midnight of asOf's date; everything else
            // counts doses strictly inside the last 24 hours.
            var recent = doseTimes.Where(d => pump && calendarDay ? d >= asOf.Date : d > asOf.AddHours(-24)).ToList();
            DateTime? last = doseTimes.Count > 0 ? doseTimes.Last() : (DateTime?)null;
            DateTime? next = last.HasValue && intervalMinutes > 0 ? last.Value.AddMinutes(intervalMinutes) : (DateTime?)null;
            // Example: interval 240 minutes, maximum 3, doses at 08:00, 12:00, 16:00, asOf 17:00;
            // next starts as 20:00, but the cap is reached, so the candidate is recent[0] + 24 h,
            // 08:00 tomorrow, which is later and wins; Remaining is 0 and Available is false.
            if (maximum > 0 && recent.Count >= maximum)
            {
                // recent[Count - maximum] is the oldest of the last maximum doses, and the count
                // falls below the cap once it leaves the 24-hour window; calendar-day pumps
                // instead wait for the next midnight.
                DateTime candidate = pump && calendarDay ? asOf.Date.AddDays(1) : recent[recent.Count - maximum].AddHours(24);
                if (!next.HasValue || candidate > next.Value) next = candidate;
            }
            return new TimingResult { Configured = intervalMinutes > 0 || maximum > 0, LastDose = last, NextTime = next, Count = recent.Count,
                Remaining = maximum > 0 ? (int?)Math.Max(0, maximum - recent.Count) : null, Available = !next.HasValue || next.Value <= asOf };
        }

        /// <summary>
        /// Returns four hours after the most recent dose of the opposite pain medicine, or null
        /// when name is neither Tylenol nor Ibuprofen or no such dose exists; the time may already
        /// be in the past.
        /// </summary>
        public static DateTime? PairedPainMedicineNextTime(IEnumerable<Record> records, string name, DateTime asOf)
        {
            string n = PainName(name);
            if (n == "") return null;
            string other = n == "Tylenol" ? "Ibuprofen" : "Tylenol";
            return records.Where(r => r.Recognized && r.Type == "PRN" && r.Moment <= asOf && PainName(r.Get("Medication")) == other)
                .Select(r => (DateTime?)r.Moment.AddHours(4)).OrderByDescending(d => d).FirstOrDefault();
        }
        private static string PainName(string name)
        {
            // Matches only a leading whole word, so "Tylenol PM" counts as Tylenol but "Tylenols"
            // does not, and returns the name in fixed casing for comparison.
            Match m = Regex.Match(name ?? "", @"^\s*(Tylenol|Ibuprofen)\b", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            string found = m.Groups[1].Value;
            return found.Equals("Tylenol", StringComparison.OrdinalIgnoreCase) ? "Tylenol" : "Ibuprofen";
        }
    }

    internal sealed class TrialState
    {
        const int DurationDays = 14;
        readonly string path;
        public DateTime StartedUtc { get; private set; }
        public DateTime LastSeenUtc { get; private set; }
        public bool ClockWarning { get; private set; }
        public DateTime ExpiresUtc { get { return StartedUtc.AddDays(DurationDays); } }
        public bool IsExpired { get { return ClockWarning || DateTime.UtcNow >= ExpiresUtc; } }
        /// <summary>
        /// Rounds partial days up, so 13.2 days left reports 14, and reports 0 once expired.
        /// </summary>
        public int DaysRemaining { get { return Math.Max(0, (int)Math.Ceiling((ExpiresUtc - DateTime.UtcNow).TotalDays)); } }

        private TrialState(string file) { path = file; }
        public static TrialState Open()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeTixSoftware", "DailyMedsVitalsRetail", "Licensing");
            Directory.CreateDirectory(folder);
            var state = new TrialState(Path.Combine(folder, "trial-state.dat"));
            state.LoadOrInitialize();
            return state;
        }
        /// <summary>
        /// The file holds "startTicks|lastSeenTicks"; a stored time more than five minutes ahead of
        /// now means the clock has moved back, which sets ClockWarning and so makes IsExpired true.
        /// </summary>
        private void LoadOrInitialize()
        {
            DateTime now = DateTime.UtcNow;
            if (File.Exists(path))
            {
                try
                {
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                    string[] parts = Encoding.UTF8.GetString(plain).Split('|');
                    if (parts.Length != 2) throw new InvalidDataException("Invalid trial state");
                    StartedUtc = new DateTime(long.Parse(parts[0], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                    LastSeenUtc = new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                    if (StartedUtc > now.AddMinutes(5) || LastSeenUtc > now.AddMinutes(5)) ClockWarning = true;
                }
                catch (Exception) { ClockWarning = true; StartedUtc = now.AddDays(-DurationDays); LastSeenUtc = now; return; }
            }
            else { StartedUtc = now; LastSeenUtc = now; }
            // LastSeenUtc only ever moves forward, which is what lets a later rollback of the
            // clock be noticed.
            if (now > LastSeenUtc) LastSeenUtc = now;
            Save();
        }
        private void Save()
        {
            string text = StartedUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + LastSeenUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then replacing or moving it swaps the state in one
            // step, so an interrupted write does not leave a half-written state file behind.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
}
