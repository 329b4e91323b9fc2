/*
 * Tests the data store and the record and rule logic without a window. StoreTests runs a Store
 * over a TempFolder through corrections, voids, diagnostic counts, journal recovery, a failed
 * restore and an unreadable file. RecordAndRuleTests parses record lines, works out PRN timing and
 * evaluates licence snapshots. The Vitals line is shared with the window tests as a known-good
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValmeTix.DailyMedsVitals;
using Xunit;
using Record = ValmeTix.DailyMedsVitals.Record;

namespace DailyMedsVitals.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Parses to systolic 120, weight 180 and notes fine, as the record tests check.
        /// </summary>
        internal const string Vitals = "2026-12-14/0830/111/120.80.70/110/97/98.6/3/4/180 lb/Notes:fine";

        [Fact]
        public void ActionOnAStaleEntryOrWithABlankReasonIsRefused()
        {
            using (var folder = new TempFolder())
            {
                var store = new Store(folder.Path);
                store.SaveRecord(Vitals);
                string corrected = Vitals.Replace("120.80.70", "125.82.70");
                // After the correction Vitals is no longer the current entry, so acting on it
                // again is refused.
                store.SaveHistoryAction("correct", Vitals, corrected, "typo");
                Assert.Throws<InvalidOperationException>(() => store.SaveHistoryAction("VOID", Vitals, "", "again"));
                // A reason made only of whitespace counts as blank, even on the current line.
                Assert.Throws<ArgumentException>(() => store.SaveHistoryAction("VOID", corrected, "", " "));
            }
        }

        [Fact]
        public void DiagnosticsCountRecordsMedicationsAndAuditActionsButNameNone()
        {
            using (var folder = new TempFolder())
            {
                var store = new Store(folder.Path);
                store.SaveRecord(Vitals);
                // The void removes the record but adds one audit action, which is why the report
                // below expects 0 records and 1 action.
                store.SaveHistoryAction("VOID", Vitals, "", "duplicate");
                store.Write("medications.json", new[] { new Dictionary<string, object> { { "Id", "m1" }, { "Name", "Tylenol" } } });
                // The counts MainForm.DiagnosticReport passes.
                string report = BetaReport.Debug("Unix", "4.0", store.History().Count, store.Objects("medications.json").Count, store.HistoryAudit().Count, 800, 600, 96, 9.75f);
                Assert.Contains("Local history record count: 0\r\nMedication count: 1\r\nHistory audit action count: 1", report);
                Assert.Contains("App font points: 9.75", report);
                // A medication's name must not appear in the report.
                Assert.DoesNotContain("Tylenol", report);
            }
        }

        [Fact]
        public void JournalBringsBackARecordWhoseHistoryWriteWasLost()
        {
            using (var folder = new TempFolder())
            {
                var store = new Store(folder.Path);
                store.SaveRecord(Vitals);
                // Emptying history leaves the entry only in the save journal, from which
                // RecoverJournal restores it and returns the count, 1.
                store.Write("history.json", new string[0]);
                Assert.Equal(1, store.RecoverJournal());
                Assert.Equal(new[] { Vitals }, store.History());
            }
        }

        [Fact]
        public void FailedRestoreRollsEveryFileBackAndLeavesNoJournal()
        {
            using (var folder = new TempFolder())
            {
                var store = new Store(folder.Path);
                store.SaveRecord(Vitals);
                // One replacement per data file; removing settings.json further down makes the set
                // incomplete.
                var writes = new Dictionary<string, object> { { "history.json", new string[0] }, { "medications.json", new object[0] }, { "history-audit.json", new object[0] }, { "settings.json", new Dictionary<string, object>() }, { "sync-state-v2.json", store.SyncState() }, { "record-save-journal.json", new object[0] } };
                // The callback runs once per step; failing at step 3 interrupts the restore
                // part-way, and the IOException must still reach the caller.
                Assert.Throws<IOException>(() => store.ReplaceForRestore(writes, step => { if (step == 3) throw new IOException("power cut"); }));
                // A fresh Store still reads the original history from disk.
                Assert.Equal(new[] { Vitals }, new Store(folder.Path).History());
                Assert.False(File.Exists(Path.Combine(folder.Path, "restore-transaction.json")));
                // settings.json did not exist before the restore, and none exists after the
                // rollback.
                Assert.False(File.Exists(Path.Combine(folder.Path, "settings.json")));
                writes.Remove("settings.json");
                // A set without settings.json is refused as invalid data.
                Assert.Throws<InvalidDataException>(() => store.ReplaceForRestore(writes));
            }
        }

        [Fact]
        public void UnreadableDataFileIsRefusedWithoutChangingIt()
        {
            using (var folder = new TempFolder())
            {
                folder.File("history.json", "{not json");
                Assert.Throws<InvalidDataException>(() => new Store(folder.Path).History());
                // The malformed file keeps its exact text, because reading does not overwrite it.
                Assert.Equal("{not json", File.ReadAllText(Path.Combine(folder.Path, "history.json")));
            }
        }
    }

    public class RecordAndRuleTests
    {
        [Fact]
        public void ParsesVitalsIndividualAndKeepsUnrecognizedLines()
        {
            // The Weather and SpaceWeather suffixes add fields: 68.0F reads as OutdoorTemp 68, and
            // Kp3.33 reads as Kp 3.33.
            var vitals = Record.Parse(StoreTests.Vitals + "/Weather:68.0F,45%,29.92inHg,+0.02inHg,0.10in/SpaceWeather:Kp3.33");
            Assert.True(vitals.Recognized);
            Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), vitals.Moment);
            Assert.Equal(120, vitals.Number("Systolic"));
            Assert.Equal(180, vitals.Number("Weight"));
            Assert.Equal("fine", vitals.Get("Notes"));
            Assert.Equal(68, vitals.Number("OutdoorTemp"));
            Assert.Equal(3.33, vitals.Number("Kp"));
            // After INDIV and the time come the type, the medication id, name, dose and reason.
            var prn = Record.Parse("2026-12-14/INDIV/0900/PRN/med1/Tylenol/500 mg/pain");
            Assert.Equal("PRN", prn.Kind);
            Assert.Equal("Tylenol", prn.Get("Medication"));
            // Too few fields make the line unrecognised, but Raw keeps its full text.
            var bad = Record.Parse("2026-12-14/INDIV/0900/PRN/only");
            Assert.False(bad.Recognized);
            Assert.Equal("2026-12-14/INDIV/0900/PRN/only", bad.Raw);
            Assert.False(Record.Parse("not-a-date/0900/111/1.2.3/4/5/6/7/8").Recognized);
        }

        [Fact]
        public void TimingKeepsIntervalAndDailyMaximum()
        {
            var asOf = new DateTime(2026, 12, 14, 17, 0, 0);
            var doses = new[] { "0800", "1200", "1600" }.Select(t => Record.Parse("2026-12-14/INDIV/" + t + "/PRN/med1/Tylenol/500 mg/pain")).ToList();
            // Doses at 08:00, 12:00 and 16:00 with 120 and 3 as limits: at 17:00 Remaining is 0,
            // and the next time, 08:00 the next day, is the first dose plus 24 hours.
            var capped = Timing.Calculate(doses, "med1", "Tylenol", false, 120, 3, false, asOf);
            Assert.False(capped.Available);
            Assert.Equal(0, capped.Remaining);
            Assert.Equal(new DateTime(2026, 12, 15, 8, 0, 0), capped.NextTime);
            // With 30 and 0 instead, a dose is available at 17:00, an hour after the last one.
            var open = Timing.Calculate(doses, "med1", "Tylenol", false, 30, 0, false, asOf);
            Assert.True(open.Available);
            // For the paired medicine the next time is 20:00, four hours after the 16:00 dose.
            Assert.Equal(new DateTime(2026, 12, 14, 20, 0, 0), Timing.PairedPainMedicineNextTime(doses, "Ibuprofen 200 mg", asOf));
        }

        [Fact]
        public void LicencePolicyAllowsNewEntriesOnlyInTrialOrUnderAValidLicence()
        {
            var now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
            Func<LicenseAccessSnapshot, LicenseAccessState> at = LicenseAccessPolicy.EvaluateSnapshot;
            Assert.Equal(LicenseAccessState.Trial, at(new LicenseAccessSnapshot { UtcNow = now, TrialEndsUtc = now.AddDays(1) }));
            // A trial that ends exactly at UtcNow has already ended.
            Assert.Equal(LicenseAccessState.TrialEnded, at(new LicenseAccessSnapshot { UtcNow = now, TrialEndsUtc = now }));
            // A clock warning outranks a running trial.
            Assert.Equal(LicenseAccessState.ClockWarning, at(new LicenseAccessSnapshot { UtcNow = now, TrialEndsUtc = now.AddDays(1), ClockWarning = true }));
            Assert.Equal(LicenseAccessState.OfflineGrace, at(new LicenseAccessSnapshot { UtcNow = now, HasActivation = true, LicenseStatus = "active", LastValidatedUtc = now.AddHours(-1) }));
            // Validation 1 hour ago gives offline grace; validation 73 hours ago requires
            // verification.
            Assert.Equal(LicenseAccessState.VerificationRequired, at(new LicenseAccessSnapshot { UtcNow = now, HasActivation = true, LicenseStatus = "active", LastValidatedUtc = now.AddHours(-73) }));
            // An expired licence status overrides a trial that is still running.
            Assert.Equal(LicenseAccessState.LicenseExpired, at(new LicenseAccessSnapshot { UtcNow = now, TrialEndsUtc = now.AddDays(1), HasActivation = true, LicenseStatus = "expired", LastValidatedUtc = now }));
            Assert.True(LicenseAccessPolicy.WouldAllowNewEntries(LicenseAccessState.Trial));
            Assert.False(LicenseAccessPolicy.WouldAllowNewEntries(LicenseAccessState.TrialEnded));
            Assert.False(LicenseAccessPolicy.WouldAllowNewEntries(LicenseAccessState.VerificationRequired));
        }
    }
}
