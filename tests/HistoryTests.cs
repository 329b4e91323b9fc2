/*
 * Tests history editing, CSV export, time display rules and the graph's range, selection, keyboard
 * navigation and hit testing. Records are parsed from the slash-separated line format. The graph
 * tests build one pulse reading per day going back from today, and GraphInteractionState hands
 * back those rows ordered oldest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using ValmeTix.DailyMedsVitals;
using Xunit;
using Record = ValmeTix.DailyMedsVitals.Record;

namespace DailyMedsVitals.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void HistoryEditBuildsTheCorrectedLineAndRefusesBadValues()
        {
            var original = Record.Parse(StoreTests.Vitals);
            var edit = new HistoryEdit(original, false);
            var values = edit.Fields.ToDictionary(f => f.Key, f => f.Value);
            values["Diastolic"] = "85"; values["Period"] = "Evening";
            // Moving the 08:30 reading 15 minutes later gives 0845, and Diastolic 85 turns
            // 120.80.70 into 120.85.70. The Evening period sets the third field to 222, and the
            // remaining fields and notes are carried over.
            Assert.Equal("2026-12-14/0845/222/120.85.70/110/97/98.6/3/4/180 lb/Notes:fine", edit.Build(original.Moment.AddMinutes(15), values));
            values["Systolic"] = "400";
            // A systolic value of 400 is out of range and throws, and an unparseable line cannot
            // even start an edit.
            Assert.Throws<ArgumentException>(() => edit.Build(original.Moment, values));
            Assert.Throws<ArgumentException>(() => new HistoryEdit(Record.Parse("garbage"), false));
        }

        [Fact]
        public void CsvHoldsReadingsDetailsAndNotesInEitherUnitSystem()
        {
            using (var folder = new TempFolder())
            {
                var records = new List<Record> { Record.Parse(StoreTests.Vitals), Record.Parse("2026-12-14/INDIV/0900/PRN/med1/Tylenol/500 mg/back pain/said \"better\", later") };
                string path = Path.Combine(folder.Path, "history.csv");
                HistoryCsv.Save(path, records, false);
                var lines = File.ReadAllLines(path);
                // The file holds one header line plus one line per record.
                Assert.Equal(3, lines.Length);
                Assert.Contains("BodyTemp (°F)", lines[0]);
                // The vitals columns come out as 120,80,70, then 110, then 98.6 before 97, so the
                // CSV order differs from the order in the saved line.
                Assert.StartsWith("2026-12-14,08:30 AM,Vitals,120,80,70,110,98.6,97,180,3,4,", lines[1]);
                Assert.Contains("Tylenol,500 mg,back pain", lines[2]);
                // The note holding quotes and a comma is wrapped in quotes, with each inner quote
                // doubled.
                Assert.Contains("\"said \"\"better\"\", later\"", lines[2]);
                HistoryCsv.Save(path, records, true);
                // With the metric flag, 110 becomes 6.11 (divided by 18), 98.6 °F becomes 37 and
                // 180 lb becomes 81.65 kg.
                Assert.StartsWith("2026-12-14,08:30 AM,Vitals,120,80,70,6.11,37,97,81.65,", File.ReadAllLines(path)[1]);
                // Saving into a folder that does not exist surfaces as an IOException.
                Assert.Throws<IOException>(() => HistoryCsv.Save(Path.Combine(folder.Path, "missing", "x.csv"), records, true));
            }
        }

        [Fact]
        public void DisplayTimePeriodRules()
        {
            var morning = new DateTime(2026, 12, 14, 11, 59, 0);
            // Period 0 runs up to 11:59, period 1 starts at noon, and 17:00 already gives 2.
            Assert.Equal(0, DisplayTime.DefaultPeriod(morning));
            Assert.Equal(1, DisplayTime.DefaultPeriod(morning.AddMinutes(1)));
            Assert.Equal(2, DisplayTime.DefaultPeriod(new DateTime(2026, 12, 14, 17, 0, 0)));
            Assert.True(DisplayTime.PeriodMismatch("Evening", morning));
            // Evening at 11:59 is a mismatch, while Vitals only never is.
            Assert.False(DisplayTime.PeriodMismatch("Vitals only", morning));
            // Saved turns a 24-hour stamp into 12-hour form and returns text it cannot parse
            // unchanged.
            Assert.Equal("2026-12-14 01:05 PM", DisplayTime.Saved("2026-12-14 13:05"));
            Assert.Equal("yesterday", DisplayTime.Saved("yesterday"));
            var weights = new[] { Record.Parse("2026-12-14/INDIV/0700/Weight/181 lb"), Record.Parse(StoreTests.Vitals), Record.Parse("2026-12-13/INDIV/0700/Weight/182 lb") };
            // The latest weight on the given day is the 08:30 vitals line, which is later than the
            // 07:00 weight line. The previous day's weight is never used, so asking for the next
            // day gives null.
            Assert.Equal(StoreTests.Vitals, DisplayTime.LatestWeight(weights, morning).Raw);
            Assert.Null(DisplayTime.LatestWeight(weights, morning.AddDays(1)));
        }
    }

    public class GraphStateTests
    {
        /// <summary>
        /// Each row is a pulse reading at 08:00, i days before today, with value 60+i, so index 0
        /// is today.
        /// </summary>
        static List<Record> Days(int count)
        {
            return Enumerable.Range(0, count).Select(i => Record.Parse(DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd") + "/INDIV/0800/Pulse/" + (60 + i))).ToList();
        }

        [Fact]
        public void RangeKeepsRecentRowsAndDropsASelectionThatLeftIt()
        {
            var rows = Days(20);
            var state = new GraphInteractionState("unknown");
            state.Select(rows[15]);
            // An unknown range name shows every row. The unparseable record is dropped and the
            // rest are sorted oldest first.
            var shown = state.Rows(rows.Concat(new[] { Record.Parse("bad") })).ToList();
            Assert.Equal(20, shown.Count);
            Assert.Equal(rows[19].Raw, shown[0].Raw);
            // Seven days keeps the seven newest rows and clears the selection, which was 15 days
            // back.
            state.Choose("7 days", rows, DateTime.Now);
            Assert.Equal(7, state.Rows(rows).Count());
            Assert.Null(state.Selected);
            // Only known range labels are accepted.
            Assert.Throws<ArgumentException>(() => state.Choose("2 days", rows, DateTime.Now));
        }

        [Fact]
        public void NavigationAndHitTestingFindTheRowBehindAPoint()
        {
            var state = new GraphInteractionState("30 days");
            var rows = state.Rows(Days(10)).ToList();
            // With a page of 5 and nothing selected, Right starts at the first row. Up then moves
            // 5 forward to index 5 and next stops at the last row, 9. Left steps back one to 8,
            // Down moves 5 back to 3, and an unknown key gives null.
            Assert.Equal(rows[0].Raw, state.Navigate("Right", rows, 5).Raw);
            Assert.Equal(rows[5].Raw, state.Navigate("Up", rows, 5).Raw);
            Assert.Equal(rows[9].Raw, state.Navigate("Up", rows, 5).Raw);
            Assert.Equal(rows[8].Raw, state.Navigate("Left", rows, 5).Raw);
            Assert.Equal(rows[3].Raw, state.Navigate("Down", rows, 5).Raw);
            Assert.Null(state.Navigate("Home", rows, 5));
            var points = rows.Select(r => new DataPoint(r.Moment.ToOADate(), 70) { Tag = r.Raw }).ToList();
            // Each day after the first row adds 50 pixels, so the rows sit at 0, 50, 100, 150 and
            // so on.
            Func<double, double> toPixel = value => (value - rows[0].Moment.ToOADate()) * 50;
            // A click at x 160 is nearest to 150, which is the fourth row.
            var hit = state.HitPoint(160, points, toPixel, y => y);
            Assert.Equal(rows[3].Raw, state.RecordAt(rows, hit).Raw);
            // A point with no Tag still resolves by time, so 0.1 day after the third row matches
            // that row. No point at all gives null.
            Assert.Equal(rows[2].Raw, state.RecordAt(rows, new DataPoint(rows[2].Moment.ToOADate() + 0.1, 0)).Raw);
            Assert.Null(state.RecordAt(rows, null));
        }
    }
}
