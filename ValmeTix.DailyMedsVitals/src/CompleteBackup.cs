/*
 * Packs the store's history, medications, history audit and settings into an in-memory ZIP with a
 * manifest. It checks the archive by reading it back, then either returns the bytes or writes them
 * to disk through a temporary file. Read opens such an archive, checks the manifest and each
 * entry's shape, and returns a BackupSnapshot. Every failure there surfaces as
 * InvalidDataException. Restore hands a snapshot to Store.ReplaceForRestore together with fresh
 * sync-state and journal contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ValmeTix.DailyMedsVitals
{
    /// <summary>
    /// A complete backup is a ZIP of history, medications, the history audit and settings, each as
    /// the JSON the store keeps. Login credentials (cloud-backup-private.json) are not included.
    /// </summary>
    public static class CompleteBackup
    {
        /// <summary>
        /// Written into manifest.json and required verbatim by Read, together with Version 1;
        /// changing either makes Read refuse existing backups.
        /// </summary>
        private const string Format = "DailyMedsVitals-CSharp-CompleteBackup";
        /// <summary>
        /// Order matters: the values array in CreateBytes is paired with these names by index.
        /// </summary>
        private static readonly string[] Names = { "history.json", "medications.json", "history-audit.json", "settings.json" };

        public static byte[] CreateBytes(Store store)
        {
            // An empty dictionary is passed as the settings fallback, matching the object shape
            // Read requires for settings.json.
            var values = new object[] { store.History(), store.Objects("medications.json"), store.HistoryAudit(), store.Read("settings.json", new Dictionary<string, object>()) };
            // Lifts the serializer's default length cap and nesting limit so large histories and
            // nested settings serialize; Read uses the same limits.
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 };
            using (var output = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposing the archive; the
                // archive must be disposed before ToArray, because the ZIP central directory is
                // written on dispose.
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    Add(zip, "manifest.json", json.Serialize(new Dictionary<string, object> { { "Format", Format }, { "Version", 1 }, { "CreatedUtc", DateTime.UtcNow.ToString("o") } }));
                    for (int i = 0; i < Names.Length; i++) Add(zip, Names[i], json.Serialize(values[i]));
                }
                var bytes = output.ToArray();
                // The archive is read back before it is handed on, so a backup that cannot be
                // restored is never saved or uploaded.
                using (var check = new MemoryStream(bytes, false)) Read(check);
                return bytes;
            }
        }

        private static void Add(ZipArchive zip, string name, string text)
        {
            // Entries are UTF-8 without a byte-order mark; Read decodes them with Encoding.UTF8.
            using (var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false))) writer.Write(text);
        }

        /// <summary>
        /// Written to a temporary file beside the target and moved into place once complete.
        /// </summary>
        public static void Create(Store store, string path)
        {
            var bytes = CreateBytes(store);
            // The temporary file sits in the same folder as the target, so the final Replace or
            // Move stays on one volume; the random GUID keeps concurrent writers from colliding.
            var full = Path.GetFullPath(path); var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block deletes the temporary file after any failure; after a successful
            // Replace or Move it no longer exists, so nothing is deleted.
            try
            {
                File.WriteAllBytes(temporary, bytes);
                // The file is read back from disk before it replaces anything, so a write that
                // produced a damaged file leaves the previous backup in place.
                Read(temporary);
                // File.Replace needs an existing destination, so File.Move is used when the target
                // is new.
                if (File.Exists(full)) File.Replace(temporary, full, null); else File.Move(temporary, full);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public static BackupSnapshot Read(string path)
        {
            using (var stream = File.OpenRead(path)) return Read(stream);
        }

        /// <summary>
        /// Any archive that is not a complete backup is refused with InvalidDataException.
        /// </summary>
        public static BackupSnapshot Read(Stream stream)
        {
            // An InvalidDataException raised inside passes through unchanged, while argument,
            // state and I/O errors from the ZIP or JSON readers are wrapped in one, so callers
            // catch a single exception type.
            try
            {
                // leaveOpen is true so the caller's stream is not closed; the path overload and
                // CreateBytes dispose their own streams.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
                {
                    var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 };
                    Func<string, object> entry = delegate(string name)
                    {
                        var found = zip.GetEntry(name);
                        if (found == null) throw new InvalidDataException("The backup is incomplete: " + name + " is missing.");
                        using (var reader = new StreamReader(found.Open(), Encoding.UTF8)) return json.DeserializeObject(reader.ReadToEnd());
                    };
                    var manifest = entry("manifest.json") as Dictionary<string, object>;
                    // The manifest is checked before any data entry is read, so a foreign ZIP is
                    // refused with the format message rather than a missing-entry message.
                    if (manifest == null || Store.Text(manifest, "Format") != Format || Store.Text(manifest, "Version") != "1") throw new InvalidDataException("This file is not a Daily Meds & Vitals complete backup.");
                    var history = Store.ArrayOf(entry("history.json"));
                    var medications = Store.ArrayOf(entry("medications.json"));
                    var audit = Store.ArrayOf(entry("history-audit.json"));
                    var settings = entry("settings.json") as Dictionary<string, object>;
                    // History lines must all be strings and the other arrays must hold JSON
                    // objects; one wrong element rejects the whole backup rather than restoring
                    // part of it.
                    if (history.Any(h => !(h is string)) || medications.Any(m => !(m is Dictionary<string, object>)) || audit.Any(a => !(a is Dictionary<string, object>)) || settings == null) throw new InvalidDataException("The backup contains invalid data.");
                    return new BackupSnapshot { History = history.Cast<string>().ToArray(), Medications = medications.Cast<Dictionary<string, object>>().ToArray(), Audit = audit.Cast<Dictionary<string, object>>().ToArray(), Settings = settings };
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is IOException) { throw new InvalidDataException("The backup file is damaged or is not a complete backup.", exception); }
        }

        /// <summary>
        /// Replaces the local data as one restore transaction. Pending synchronization and the save
        /// journal start empty, since they describe the data being replaced.
        /// </summary>
        public static void Restore(Store store, BackupSnapshot snapshot, Action<int> checkpoint = null)
        {
            // Sync state is reset to no baseline, cursor 0 and no pending changes, and the save
            // journal to an empty list; checkpoint is passed through unchanged to
            // ReplaceForRestore.
            store.ReplaceForRestore(new Dictionary<string, object> {
                { "history.json", snapshot.History }, { "medications.json", snapshot.Medications }, { "history-audit.json", snapshot.Audit }, { "settings.json", snapshot.Settings },
                { "sync-state-v2.json", new Dictionary<string, object> { { "BaselineComplete", false }, { "LastCursor", 0L }, { "Pending", new object[0] } } }, { "record-save-journal.json", new object[0] } }, checkpoint);
        }
    }
}
