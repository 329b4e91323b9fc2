/*
 * Writes dated complete-backup zip archives of a Store into a fixed subfolder of a chosen folder,
 * one per day and one per week, then deletes the oldest beyond fixed counts. Run rejects folders
 * inside the live data folder, creates the subfolder, and writes each archive only when refresh is
 * set or the existing file fails CompleteBackup.Read. It then prunes the daily and weekly sets
 * separately and reports paths and counts in AutomaticBackupResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValmeTix.DailyMedsVitals
{
    public sealed class AutomaticBackupResult
    {
        public string DailyPath;
        public string WeeklyPath;
        public bool DailyCreated;
        public bool WeeklyCreated;
        public int DailyPruned;
        public int WeeklyPruned;
    }

    public static class AutomaticBackup
    {
        public const int KeepDaily = 14;
        public const int KeepWeekly = 8;

        public static string ManagedFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("Choose an automatic-backup folder first.");
            return Path.Combine(Path.GetFullPath(folder), "DailyMedsVitals-CSharp-Beta-Automatic");
        }

        public static void ValidateFolder(Store store, string folder)
        {
            // Both paths end in exactly one separator, so a sibling such as "Data2" does not count
            // as inside "Data"; the case-insensitive prefix test rejects the data folder itself
            // and anything below it.
            var managed = ManagedFolder(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var data = Path.GetFullPath(store.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (managed.StartsWith(data, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Choose a backup folder outside the live C# data folder.");
        }

        public static DateTime WeekStart(DateTime day)
        {
            // Weeks start on Sunday because Sunday's DayOfWeek is 0; a Wednesday (3) steps back
            // three days, and the time of day is dropped.
            return day.Date.AddDays(-(int)day.DayOfWeek);
        }

        public static string DailyPath(string folder, DateTime day)
        {
            return Path.Combine(ManagedFolder(folder), "DailyMedsVitals-Beta-Auto-Daily-" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".zip");
        }

        public static string WeeklyPath(string folder, DateTime day)
        {
            // Every day of one Sunday-to-Saturday week maps to the same file name, so the weekly
            // archive is written once per week unless refresh is set.
            return Path.Combine(ManagedFolder(folder), "DailyMedsVitals-Beta-Auto-Weekly-" + WeekStart(day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".zip");
        }

        static bool Valid(string path)
        {
            if (!File.Exists(path)) return false;
            // A file counts only if it reads back; exception types other than these two propagate
            // to the caller.
            try { CompleteBackup.Read(path); return true; }
            catch (InvalidDataException) { return false; }
            catch (ArgumentException) { return false; }
        }

        static int Prune(string folder, string frequency, int keep)
        {
            var backups = new List<Tuple<DateTime, string>>();
            var rx = new Regex("^" + Regex.Escape("DailyMedsVitals-Beta-Auto-" + frequency + "-") + @"([0-9]{4}-[0-9]{2}-[0-9]{2})\.zip$", RegexOptions.CultureInvariant);
            foreach (var path in Directory.GetFiles(folder, "*.zip"))
            {
                var match = rx.Match(Path.GetFileName(path));
                // Only names matching the exact pattern, with a real date, that also read as valid
                // backups are candidates; other zips are never deleted and never count toward
                // keep.
                if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && Valid(path))
                    backups.Add(Tuple.Create(parsed, path));
            }
            int removed = 0;
            // Sorted newest first, everything past keep is deleted: with 16 valid daily files and
            // keep 14, the two oldest go.
            foreach (var old in backups.OrderByDescending(item => item.Item1).Skip(keep))
            {
                File.Delete(old.Item2);
                removed++;
            }
            return removed;
        }

        public static AutomaticBackupResult Run(Store store, string folder, DateTime now, bool refresh = false)
        {
            ValidateFolder(store, folder);
            string target = ManagedFolder(folder); Directory.CreateDirectory(target);
            var result = new AutomaticBackupResult { DailyPath = DailyPath(folder, now.Date), WeeklyPath = WeeklyPath(folder, now.Date) };
            // Pruning runs after creation, so a file written here is among the kept ones.
            if (refresh || !Valid(result.DailyPath)) { CompleteBackup.Create(store, result.DailyPath); result.DailyCreated = true; }
            if (refresh || !Valid(result.WeeklyPath)) { CompleteBackup.Create(store, result.WeeklyPath); result.WeeklyCreated = true; }
            result.DailyPruned = Prune(target, "Daily", KeepDaily);
            result.WeeklyPruned = Prune(target, "Weekly", KeepWeekly);
            return result;
        }
    }
}
