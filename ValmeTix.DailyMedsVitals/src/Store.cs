/*
 * Keeps the app's history, medications, history audit, settings and sync state as JSON files in
 * one folder, and writes each file through a temporary file that is then swapped in. Operations
 * that change data hold an exclusive lock file, read the current files, compute new contents in
 * memory, and then write them back. Audit actions (CORRECT or VOID) are replayed onto the history
 * in UpdatedAt order, and the hash of each audited original hides that record from history and
 * from the pending sync queue. A restore replaces six files under a journal holding their old
 * bytes and SHA-256 hashes. A journal left behind by a crash is rolled back when the store is
 * constructed, and until then Read and Write refuse to run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ValmeTix.DailyMedsVitals {
    public sealed class Store {
        /// <summary>
        /// Full path, resolved once in the constructor, so later PathFor calls do not depend on the
        /// current working directory.
        /// </summary>
        public readonly string DirectoryPath;
        /// <summary>
        /// The six files a restore replaces as one set; the recovery journal must list exactly
        /// these names.
        /// </summary>
        private static readonly string[] RestoreNames =
            { "history.json", "medications.json", "history-audit.json", "settings.json", "sync-state-v2.json", "record-save-journal.json" };
        /// <summary>
        /// While this file exists outside a running restore, the data folder is treated as
        /// half-restored.
        /// </summary>
        private const string RestoreJournal = "restore-transaction.json";
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large history files are not rejected by the
        /// serializer's default length limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 };
        /// <summary>
        /// Set only while ReplaceForRestore runs, so RequireRestoreRecovery does not treat this
        /// instance's own journal as an interrupted restore.
        /// </summary>
        private bool restoreInProgress;
        public Store(string directory) : this(directory, null) { }
        /// <summary>
        /// Recovery runs before any other use of the instance, so a half-finished restore is rolled
        /// back before data is read.
        /// </summary>
        internal Store(string directory, Action<int> recoveryCheckpoint) { DirectoryPath = Path.GetFullPath(directory); RecoverInterruptedRestore(recoveryCheckpoint); }
        /// <summary>
        /// Rejects names with directory parts: for "sub/history.json", GetFileName returns
        /// "history.json", which differs from the name, so it throws.
        /// </summary>
        private string PathFor(string name) { if (Path.GetFileName(name) != name) throw new ArgumentException("A data filename is required."); return Path.Combine(DirectoryPath, name); }
        /// <summary>
        /// A missing file yields the fallback; a file that cannot be parsed throws instead of
        /// returning the fallback, so callers never overwrite unreadable data with defaults.
        /// </summary>
        public object Read(string name, object fallback) { RequireRestoreRecovery(); var p = PathFor(name); if (!File.Exists(p)) return fallback; try { return json.DeserializeObject(File.ReadAllText(p, Encoding.UTF8)); } catch (Exception ex) { throw new InvalidDataException("Cannot read " + name + "; no data was replaced.", ex); } }
        /// <summary>
        /// Null gives an empty array, an object[] is returned as is, an ArrayList is copied, and
        /// any other value becomes a one-element array, so a file holding a single JSON object
        /// reads as one entry.
        /// </summary>
        public static object[] ArrayOf(object value) { if (value == null) return new object[0]; var a = value as object[]; if (a != null) return a; var l = value as ArrayList; return l != null ? l.ToArray() : new[] { value }; }
        /// <summary>
        /// Every history entry must be a string; one non-string entry rejects the whole file.
        /// </summary>
        public List<string> History() { var values = ArrayOf(Read("history.json", new object[0])); if (values.Any(v => !(v is string))) throw new InvalidDataException("History contains a non-text entry."); return values.Cast<string>().ToList(); }
        public List<Dictionary<string, object>> Objects(string name) { var values = ArrayOf(Read(name, new object[0])); if (values.Any(v => !(v is Dictionary<string, object>))) throw new InvalidDataException(name + " contains an invalid object."); return values.Cast<Dictionary<string, object>>().ToList(); }
        public List<Dictionary<string, object>> HistoryAudit() { return Objects("history-audit.json"); }
        /// <summary>
        /// Hashes every non-blank OriginalRecord with Record.Hash; the hash is also the Id used for
        /// journal and pending sync entries, so one set can filter all three.
        /// </summary>
        public static HashSet<string> AuditedOriginalIds(IEnumerable<Dictionary<string, object>> audit) {
            return new HashSet<string>((audit ?? Enumerable.Empty<Dictionary<string, object>>()).Select(a => Text(a, "OriginalRecord")).Where(r => !string.IsNullOrWhiteSpace(r)).Select(Record.Hash), StringComparer.Ordinal);
        }
        /// <summary>
        /// Replays actions oldest first. VOID only removes the original; CORRECT also moves the
        /// replacement to the front. For [A, B] and CORRECT A→A2, the result is [A2, B]. Duplicates
        /// are then removed, keeping the first occurrence.
        /// </summary>
        private static List<string> ApplyAuditToHistory(IEnumerable<string> source, IEnumerable<Dictionary<string, object>> actions) {
            var ordered = actions.OrderBy(AuditUpdatedAt).ToList();
            var result = source.ToList();
            foreach (var action in ordered) {
                var original = Text(action, "OriginalRecord"); var replacement = Text(action, "ReplacementRecord");
                if (!string.IsNullOrWhiteSpace(original)) result.RemoveAll(r => r == original);
                if (Text(action, "Action").Equals("CORRECT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(replacement)) { result.RemoveAll(r => r == replacement); result.Insert(0, replacement); }
            }
            // Applied after the loop so a replacement that a later action corrected again is
            // dropped: after A→A2 and then A2→A3, A2 is hidden even if it was re-added.
            var suppressed = AuditedOriginalIds(ordered);
            return result.Where(r => !suppressed.Contains(Record.Hash(r))).Distinct(StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Pending sync operations use the record hash as their Id, so this drops queued uploads of
        /// any record that an audit action has replaced or voided.
        /// </summary>
        private static void SuppressPending(Dictionary<string, object> state, IEnumerable<Dictionary<string, object>> audit) {
            var suppressed = AuditedOriginalIds(audit);
            state["Pending"] = ArrayOf(state["Pending"]).Cast<Dictionary<string, object>>().Where(op => !suppressed.Contains(Text(op, "Id"))).ToArray();
        }
        /// <summary>
        /// Applies the given actions to the stored history and pending queue without adding them to
        /// history-audit.json; history is written before sync state.
        /// </summary>
        public void ApplyHistoryAudit(IEnumerable<Dictionary<string, object>> actions) {
            var list = (actions ?? Enumerable.Empty<Dictionary<string, object>>()).ToList();
            using (Lock()) {
                var history = ApplyAuditToHistory(History(), list);
                var state = SyncState();
                SuppressPending(state, list);
                Write("history.json", history); Write("sync-state-v2.json", state);
            }
        }
        /// <summary>
        /// The kind is upper-cased and the reason trimmed before checks, so "correct" is accepted
        /// and a reason made only of spaces is rejected.
        /// </summary>
        public Dictionary<string, object> SaveHistoryAction(string kind, string original, string replacement, string reason) {
            kind = (kind ?? "").ToUpperInvariant(); reason = (reason ?? "").Trim(); replacement = replacement ?? "";
            if (kind != "CORRECT" && kind != "VOID") throw new ArgumentException("Choose correction or VOID.");
            if (reason == "") throw new ArgumentException("An explanation is required.");
            if (string.IsNullOrWhiteSpace(original)) throw new ArgumentException("Select an entry first.");
            if (kind == "VOID" && replacement != "") throw new ArgumentException("A VOID action cannot contain a replacement.");
            // A correction needs a replacement that Record.Parse recognizes and that differs from
            // the original.
            if (kind == "CORRECT" && (!Record.Parse(replacement).Recognized || replacement == original)) throw new ArgumentException("The correction must contain a valid changed entry.");
            using (Lock()) {
                var history = History(); var audit = HistoryAudit(); var state = SyncState(); var journal = Objects("record-save-journal.json");
                // Each journal entry's Id must equal the hash of its Record; a mismatch stops the
                // action before any write.
                foreach (var entry in journal) { var raw = Text(entry, "Record"); if (raw == "" || Record.Hash(raw) != Text(entry, "Id")) throw new InvalidDataException("A journal entry failed its record ID check."); }
                // Rejects a stale selection: the original must still be in history and must not
                // already be the original of an earlier action.
                if (!history.Contains(original) || AuditedOriginalIds(audit).Contains(Record.Hash(original))) throw new InvalidOperationException("This entry has changed. Refresh History and select it again.");
                if (kind == "CORRECT" && (history.Contains(replacement) || AuditedOriginalIds(audit).Contains(Record.Hash(replacement)))) throw new InvalidOperationException("That corrected entry already exists or is part of an earlier audit action.");
                // Keeps the new action last in replay order even if the clock went back: with an
                // existing maximum UpdatedAt of 5000 and Now() of 4000, updated becomes 5001.
                var updated = Math.Max(Now(), audit.Select(a => AuditUpdatedAt(a)).DefaultIfEmpty(0L).Max() + 1L);
                // ChangedAt is a local-time display string; only UpdatedAt affects ordering.
                var action = new Dictionary<string, object> { { "Id", Guid.NewGuid().ToString("N") }, { "Action", kind }, { "OriginalRecord", original }, { "ReplacementRecord", replacement }, { "Reason", reason }, { "UpdatedAt", updated }, { "ChangedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) } };
                audit.Add(action);
                history = ApplyAuditToHistory(history, audit); SuppressPending(state, audit);
                // Drops the original's journal entry so it cannot be restored into history later.
                journal.RemoveAll(entry => Text(entry, "Id") == Record.Hash(original));
                if (kind == "CORRECT") {
                    // The replacement is queued for sync and journaled at the front, so
                    // RecoverJournal can bring it back if a later write is interrupted.
                    Queue(state, replacement, false); journal.RemoveAll(entry => Text(entry, "Id") == Record.Hash(replacement));
                    journal.Insert(0, new Dictionary<string, object> { { "Id", Record.Hash(replacement) }, { "Record", replacement }, { "SavedAt", updated } });
                }
                var names = new[] { "history-audit.json", "history.json", "sync-state-v2.json", "record-save-journal.json" };
                // A null backup records that the file did not exist before this action.
                var backups = names.ToDictionary(name => name, name => File.Exists(PathFor(name)) ? File.ReadAllBytes(PathFor(name)) : null);
                // Audit and journal are written before state and history, so if the history write
                // is interrupted, the journal already holds the replacement.
                try { Write(names[0], audit); Write(names[3], journal); Write(names[2], state); Write(names[1], history); }
                catch { foreach (var name in names) { var b = backups[name]; var p = PathFor(name); if (b == null) { if (File.Exists(p)) File.Delete(p); } else { var tmp = p + ".rollback-" + Guid.NewGuid().ToString("N"); File.WriteAllBytes(tmp, b); if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p); } } throw; }
                return action;
            }
        }
        /// <summary>
        /// Missing, null or unparseable values count as 0, so such actions sort before all
        /// timestamped ones; a string such as "1700" parses to 1700.
        /// </summary>
        private static long AuditUpdatedAt(Dictionary<string, object> action) { object value; if (action == null || !action.TryGetValue("UpdatedAt", out value) || value == null) return 0L; long parsed; return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : 0L; }
        /// <summary>
        /// The folder comparison ignores case. The source is read and checked before the lock is
        /// taken, so invalid input throws before this store is touched.
        /// </summary>
        public void ImportPersonalData(Store source) { if (string.Equals(source.DirectoryPath, DirectoryPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Source and destination data folders must be separate.");
            var history = source.History();
            var medications = source.Objects("medications.json");
            var audit = source.HistoryAudit();
            foreach (var medication in medications) if (string.IsNullOrWhiteSpace(Text(medication, "Id"))) throw new InvalidDataException("An imported medication has no ID; no data was replaced.");
            // Action must be exactly "CORRECT" or "VOID" here, compared with case, and a CORRECT
            // action also needs a ReplacementRecord.
            foreach (var action in audit) if (string.IsNullOrWhiteSpace(Text(action, "Id")) || string.IsNullOrWhiteSpace(Text(action, "OriginalRecord")) || ((Text(action, "Action") != "CORRECT" && Text(action, "Action") != "VOID") || (Text(action, "Action") == "CORRECT" && string.IsNullOrWhiteSpace(Text(action, "ReplacementRecord"))))) throw new InvalidDataException("An imported history audit action is invalid; no data was replaced.");
            // The journal is read only so that an unreadable journal stops the import. Audit
            // actions are merged by Id, keeping the copy with the highest UpdatedAt; imported
            // history entries come first, then existing ones, with duplicates removed.
            using (Lock()) { var existingHistory = History(); var existingMedications = Objects("medications.json"); var existingAudit = HistoryAudit(); var state = SyncState(); Objects("record-save-journal.json"); var mergedAudit = existingAudit.Concat(audit).GroupBy(a => Text(a, "Id"), StringComparer.Ordinal).Select(g => g.OrderByDescending(AuditUpdatedAt).First()).OrderBy(AuditUpdatedAt).ToArray(); var mergedHistory = history.Concat(existingHistory).Distinct(StringComparer.Ordinal).ToList();
                // Unlike ApplyAuditToHistory, a replacement already present stays where it is
                // instead of moving to the front.
                foreach (var action in mergedAudit) { mergedHistory.RemoveAll(r => r == Text(action, "OriginalRecord")); var replacement = Text(action, "ReplacementRecord"); if (Text(action, "Action") == "CORRECT" && !mergedHistory.Contains(replacement)) mergedHistory.Insert(0, replacement); }
                var suppressed = AuditedOriginalIds(mergedAudit); mergedHistory.RemoveAll(r => suppressed.Contains(Record.Hash(r)));
                // Medications merge by Id, and an existing entry wins over an imported one with
                // the same Id.
                foreach (var med in medications) if (!existingMedications.Any(m => Text(m, "Id") == Text(med, "Id"))) existingMedications.Add(med);
                state["Pending"] = ArrayOf(state["Pending"]).Cast<Dictionary<string, object>>().Where(op => !suppressed.Contains(Text(op, "Id"))).ToArray();
                // Only entries new to this store are queued for sync.
                foreach (var raw in mergedHistory.Where(r => !existingHistory.Contains(r))) Queue(state, raw, false);
                var names = new[] { "history.json", "history-audit.json", "medications.json", "sync-state-v2.json" };
                var backups = names.ToDictionary(n => n, n => File.Exists(PathFor(n)) ? File.ReadAllBytes(PathFor(n)) : null);
                // History is written first and sync state last; the catch block below restores all
                // four files if any write fails.
                try { Write(names[0], mergedHistory); Write(names[1], mergedAudit); Write(names[2], existingMedications); Write(names[3], state); }
                catch { foreach (var name in names) { var b = backups[name]; var p = PathFor(name); if (b == null) { if (File.Exists(p)) File.Delete(p); } else { var tmp = p + ".rollback-" + Guid.NewGuid().ToString("N"); File.WriteAllBytes(tmp, b); if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p); } } throw; } }
        }
        /// <summary>
        /// Each call uses a temporary file with a GUID in its name, so concurrent or leftover
        /// temporary files do not collide.
        /// </summary>
        public void Write(string name, object value) { RequireRestoreRecovery(); Directory.CreateDirectory(DirectoryPath); var target = PathFor(name); var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                var bytes = new UTF8Encoding(false).GetBytes(json.Serialize(value));
                // CreateNew fails rather than overwriting an existing file; Flush(true) pushes the
                // bytes to disk before the swap.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // Replace keeps the old contents as name.previous; on a first write the temporary
                // file is simply moved into place.
                if (File.Exists(target)) File.Replace(temp, target, target + ".previous"); else File.Move(temp, target);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Missing keys and null values both give ""; numbers are formatted with the invariant
        /// culture.
        /// </summary>
        public static string Text(Dictionary<string, object> item, string key) { object value; return item.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// Writes in the order journal, sync state, history, so a save interrupted before the
        /// history write still leaves its journal entry for RecoverJournal.
        /// </summary>
        public void SaveRecord(string record) {
            if (string.IsNullOrWhiteSpace(record)) throw new ArgumentException("The record is empty.");
            using (Lock()) { var history = History(); var journal = Objects("record-save-journal.json"); var state = SyncState(); var id = Record.Hash(record);
                // The journal holds one entry per record hash; saving the same record again
                // replaces the older entry and moves it to the front.
                var save = new Dictionary<string, object> { { "Id", id }, { "Record", record }, { "SavedAt", Now() } }; journal.RemoveAll(j => Text(j, "Id") == id); journal.Insert(0, save); Write("record-save-journal.json", journal);
                // The history is read back after writing to check that the record was actually
                // stored.
                Queue(state, record, false); Write("sync-state-v2.json", state); history.Insert(0, record); Write("history.json", history.Distinct(StringComparer.Ordinal).ToArray()); if (!History().Contains(record)) throw new IOException("The saved entry could not be verified."); }
        }
        public Dictionary<string, object> SyncState() {
            // A missing file gives a new state with no baseline, cursor 0 and an empty Pending
            // list; a file that is not a JSON object throws.
            var state = Read("sync-state-v2.json", new Dictionary<string, object> { { "BaselineComplete", false }, { "LastCursor", 0L }, { "Pending", new object[0] } }) as Dictionary<string, object>;
            if (state == null) throw new InvalidDataException("Invalid sync state.");
            // Pending is added when the key is missing; every pending entry must be an object.
            object pending; if (!state.TryGetValue("Pending", out pending)) state["Pending"] = new object[0]; if (ArrayOf(pending).Any(p => !(p is Dictionary<string, object>))) throw new InvalidDataException("Invalid pending sync operations.");
            return state;
        }
        /// <summary>
        /// Counts distinct non-empty audit Ids not yet listed in HistoryAuditSyncedIds; a missing
        /// list means every audit action counts.
        /// </summary>
        public int PendingHistoryAuditCount(Dictionary<string, object> state) { object known; var registered = new HashSet<string>(state.TryGetValue("HistoryAuditSyncedIds", out known) ? ArrayOf(known).Select(Convert.ToString) : Enumerable.Empty<string>(), StringComparer.Ordinal); return HistoryAudit().Select(action => Text(action, "Id")).Where(id => id != "" && !registered.Contains(id)).Distinct().Count(); }
        /// <summary>
        /// UTC Unix time in milliseconds, used for UpdatedAt and SavedAt values.
        /// </summary>
        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        /// <summary>
        /// Keeps one pending operation per record hash: queuing again removes the older entry and
        /// appends a new one with a fresh UpdatedAt.
        /// </summary>
        private static void Queue(Dictionary<string, object> state, string record, bool deleted) { var id = Record.Hash(record); var pending = ArrayOf(state["Pending"]).Cast<Dictionary<string, object>>().Where(p => Text(p, "Id") != id).ToList(); pending.Add(new Dictionary<string, object> { { "Id", id }, { "Record", record }, { "Deleted", deleted }, { "UpdatedAt", Now() } }); state["Pending"] = pending.ToArray(); }
        /// <summary>
        /// Checks every journal entry's hash before changing anything, as SaveHistoryAction does.
        /// </summary>
        public int RecoverJournal() { using (Lock()) { var before = History(); var journal = Objects("record-save-journal.json"); var audit = HistoryAudit(); var state = SyncState(); foreach (var entry in journal) { var raw = Text(entry, "Record"); if (raw == "" || Record.Hash(raw) != Text(entry, "Id")) throw new InvalidDataException("A journal entry failed its record ID check."); }
                // Journal records missing from the replayed history are appended at the end unless
                // an audit action hid them.
                var merged = ApplyAuditToHistory(before, audit); var suppressed = AuditedOriginalIds(audit); foreach (var entry in journal) { var raw = Text(entry, "Record"); if (!suppressed.Contains(Record.Hash(raw)) && !merged.Contains(raw)) merged.Add(raw); }
                var changed = merged.Where(raw => !before.Contains(raw)).ToList(); foreach (var raw in changed) { Queue(state, raw, false); }
                var pendingBefore = ArrayOf(state["Pending"]).Length; SuppressPending(state, audit);
                // The files are written only when history changed or suppression removed pending
                // operations; otherwise the call writes nothing.
                if (!before.SequenceEqual(merged) || pendingBefore != ArrayOf(state["Pending"]).Length) { Write("history.json", merged); Write("sync-state-v2.json", state); }
                // Returns how many entries were added back to history; each was also queued for
                // sync.
                return changed.Count; } }
        public void QueueMedicationDelete(string medicationId) {
            if (string.IsNullOrWhiteSpace(medicationId)) throw new ArgumentException("The medication ID is empty.");
            using (Lock()) { var state = SyncState(); object value;
                // Keeps one delete per medication Id: an earlier entry with the same Id is
                // replaced, and non-object entries are dropped.
                var pending = state.TryGetValue("PendingMedicationDeletes", out value) ? ArrayOf(value).OfType<Dictionary<string, object>>().Where(p => Text(p, "Id") != medicationId).ToList() : new List<Dictionary<string, object>>();
                pending.Add(new Dictionary<string, object> { { "Id", medicationId }, { "UpdatedAt", Now() } });
                state["PendingMedicationDeletes"] = pending.ToArray();
                Write("sync-state-v2.json", state); } }
        /// <summary>
        /// Blocks reads and writes while a restore journal exists and this instance is not the one
        /// running the restore.
        /// </summary>
        private void RequireRestoreRecovery() { if (!restoreInProgress && File.Exists(PathFor(RestoreJournal))) throw new InvalidDataException("An interrupted restore needs recovery. Close and restart the app before using its data."); }
        /// <summary>
        /// A missing file hashes to "absent", so the journal can record and later check that a file
        /// did not exist.
        /// </summary>
        private static string RestoreHash(byte[] bytes) { if (bytes == null) return "absent"; using (var sha = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(bytes)); }
        /// <summary>
        /// Uses a fixed temporary name with FileMode.Create, so a leftover from an interrupted
        /// attempt is overwritten. Replace keeps no .previous copy here.
        /// </summary>
        private static void DurableReplace(string path, byte[] bytes) { var tmp = path + ".restore-write.tmp"; try { using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
        /// <summary>
        /// Checks the entire journal before writing anything, then restores files in RestoreNames
        /// order and deletes the journal last. A crash during recovery therefore leaves the journal
        /// in place, and the next run repeats the same writes.
        /// </summary>
        private void RecoverRestoreCore(Action<int> checkpoint = null) {
            var journalPath = PathFor(RestoreJournal);
            if (!File.Exists(journalPath)) return;
            var journal = json.DeserializeObject(File.ReadAllText(journalPath, Encoding.UTF8)) as Dictionary<string, object>;
            if (journal == null || Text(journal, "Version") != "1") throw new InvalidDataException("The restore recovery journal is invalid. No recovery writes were attempted.");
            object filesValue, hashesValue;
            var files = journal.TryGetValue("Files", out filesValue) ? filesValue as Dictionary<string, object> : null;
            var hashes = journal.TryGetValue("Hashes", out hashesValue) ? hashesValue as Dictionary<string, object> : null;
            // Both maps must contain exactly the six restore names, with no extra or missing keys.
            if (files == null || hashes == null || files.Count != RestoreNames.Length || hashes.Count != RestoreNames.Length || files.Keys.Any(n => !RestoreNames.Contains(n))) throw new InvalidDataException("The restore recovery file list is invalid.");
            var originals = new Dictionary<string, byte[]>();
            // A null entry means the file was absent before the restore, and its hash must then be
            // "absent"; any hash mismatch stops recovery before any file is written.
            foreach (var name in RestoreNames) { if (!files.ContainsKey(name) || !hashes.ContainsKey(name) || Directory.Exists(PathFor(name))) throw new InvalidDataException("A restore recovery target is invalid: " + name); if (files[name] != null && !(files[name] is string)) throw new InvalidDataException("A restore recovery value is invalid."); var bytes = files[name] == null ? null : Convert.FromBase64String((string)files[name]); if (RestoreHash(bytes) != Text(hashes, name)) throw new InvalidDataException("Restore recovery integrity check failed: " + name); originals[name] = bytes; }
            // Absent originals are deleted again. The checkpoint receives 1 through 6, once after
            // each file.
            var completed = 0; foreach (var name in RestoreNames) { var path = PathFor(name); var bytes = originals[name]; if (bytes == null) { if (File.Exists(path)) File.Delete(path); } else DurableReplace(path, bytes); if (checkpoint != null) checkpoint(++completed); }
            File.Delete(journalPath);
        }
        public bool RecoverInterruptedRestore(Action<int> checkpoint = null) {
            // A prepared file without a journal means the restore never reached its commit point,
            // so the data files were not changed.
            var prepared = PathFor(RestoreJournal) + ".prepared.tmp";
            if (!File.Exists(PathFor(RestoreJournal)) && !File.Exists(prepared)) return false;
            using (Lock()) {
                // Checked again under the lock because another process may have finished recovery
                // between the first check and taking the lock.
                if (!File.Exists(PathFor(RestoreJournal))) { if (File.Exists(prepared)) File.Delete(prepared); return false; }
                RecoverRestoreCore(checkpoint);
                if (File.Exists(prepared)) File.Delete(prepared);
                return true;
            }
        }
        /// <summary>
        /// The journal is prepared with the old bytes, renamed into place as the commit point, then
        /// the six files are replaced and the journal deleted. Checkpoints report -1 before the
        /// rename, 0 after it, 1 to 6 per file and 7 at the end.
        /// </summary>
        internal void ReplaceForRestore(Dictionary<string, object> writes, Action<int> checkpoint = null) {
            RequireRestoreRecovery();
            // The replacement set must name exactly the six restore files.
            if (writes == null || writes.Count != RestoreNames.Length || RestoreNames.Any(n => !writes.ContainsKey(n))) throw new InvalidDataException("Invalid restore replacement set.");
            var originals = new Dictionary<string, object>(); var hashes = new Dictionary<string, object>(); var encoded = new Dictionary<string, byte[]>();
            // All new contents are serialized up front, so a serialization error throws before
            // anything on disk changes.
            foreach (var name in RestoreNames) { var path = PathFor(name); if (Directory.Exists(path)) throw new IOException("A restore data file is a directory: " + name); var original = File.Exists(path) ? File.ReadAllBytes(path) : null; originals[name] = original == null ? null : Convert.ToBase64String(original); hashes[name] = RestoreHash(original); encoded[name] = new UTF8Encoding(false).GetBytes(json.Serialize(writes[name])); }
            var durable = new Dictionary<string, object> { { "Version", 1 }, { "Files", originals }, { "Hashes", hashes } }; var journalPath = PathFor(RestoreJournal); var preparedPath = journalPath + ".prepared.tmp"; restoreInProgress = true;
            try { var preparedBytes = new UTF8Encoding(false).GetBytes(json.Serialize(durable)); using (var stream = new FileStream(preparedPath, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(preparedBytes, 0, preparedBytes.Length); stream.Flush(true); }
                if (checkpoint != null) checkpoint(-1);
                File.Move(preparedPath, journalPath);
                if (checkpoint != null) checkpoint(0);
                var completed = 0; foreach (var name in RestoreNames) { DurableReplace(PathFor(name), encoded[name]); if (checkpoint != null) checkpoint(++completed); }
                File.Delete(journalPath); if (checkpoint != null) checkpoint(7);
            } catch { RecoverRestoreCore(); throw; } finally { restoreInProgress = false; if (File.Exists(preparedPath)) File.Delete(preparedPath); }
        }
        public IDisposable AcquireExclusiveLock() { return Lock(); }
        /// <summary>
        /// FileShare.None makes a second open of the lock file throw until the returned stream is
        /// disposed, even within the same process, so the lock is not reentrant.
        /// </summary>
        private IDisposable Lock() { Directory.CreateDirectory(DirectoryPath); return new FileStream(PathFor("csharp-write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    }
}
