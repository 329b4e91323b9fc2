/*
 * Keeps the installation's file layout in check. It decides which file names belong to the payload
 * and which relative paths the installer owns, stages a new release into a uniquely named folder,
 * and records it in a JSON state file. Each path that is read, written or deleted goes through
 * NoReparse, and state is validated on both read and write, so RemoveOwned deletes only paths that
 * Owned accepts. Stage returns the relative file list that goes into InstallState before
 * WriteState, and RemoveOwned later walks that same list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace ValmeTix.Setup
{
    internal static class InstallerFiles
    {
        public const string ProductId = "ValmeTix.DailyMedsVitals.Retail", Exe = "DailyMedsVitals.CSharp.exe", StateName = "install-state.json";
        public static readonly string[] HelpFiles = new[] { "Customer-Quick-Start.html", "Customer-User-Manual.html", "Customer-Privacy.html", "cloud-backup-service.json" };
        /// <summary>
        /// Any name ending in .dll is accepted regardless of case, while every other name must
        /// match exactly.
        /// </summary>
        public static bool PayloadName(string name) { return name == "CLOUD-BACKUP-GUIDE.html" || name == "cloud-backup-service.json" || HelpFiles.Contains(name) || name == Exe || name == "DailyMedsVitals.CSharp.exe.config" || name == "DailyMedsVitals.CSharp.deps.json" || name == "DailyMedsVitals.CSharp.runtimeconfig.json" || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Accepts Uninstall.exe at the root, or exactly three segments in the form
        /// releases/&lt;digits.digits.digits&gt;-&lt;32 lowercase hex&gt;/&lt;payload name&gt;.
        /// Backslashes count as slashes, and a null path becomes an empty string that fails the
        /// check.
        /// </summary>
        public static bool Owned(string relative)
        {
            if (relative == "Uninstall.exe") return true;
            string[] parts = (relative ?? "").Replace('\\', '/').Split('/');
            return parts.Length == 3 && parts[0] == "releases" && Regex.IsMatch(parts[1], @"^\d+\.\d+\.\d+-[0-9a-f]{32}$") && PayloadName(parts[2]) && parts[2] != "" && parts[2].IndexOfAny(new[] { ':', '/', '\\' }) < 0;
        }
        /// <summary>
        /// Walks from the full path up through each parent to the volume root and throws if any
        /// existing component is a link, junction or other reparse point. Components that do not
        /// exist yet are skipped, so this can run before a target is created.
        /// </summary>
        public static void NoReparse(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Setup will not modify linked or redirected program paths: " + current);
                current = Path.GetDirectoryName(current);
            }
        }
        public static string SafePath(string root, string relative)
        {
            if (!Owned(relative)) throw new InvalidDataException("Invalid owned program path.");
            // The trailing separator stops a root such as C:\App from matching a sibling folder
            // such as C:\AppOther in the prefix check below.
            string rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string candidate = Path.GetFullPath(Path.Combine(rootPath, relative.Replace('/', Path.DirectorySeparatorChar)));
            // After normalization the resolved path must still start with the root, compared
            // without regard to case.
            if (!candidate.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Program path is outside installation folder.");
            NoReparse(candidate);
            return candidate;
        }
        public static InstallState ReadState(string root)
        {
            NoReparse(root);
            string path = Path.Combine(root, StateName);
            NoReparse(path);
            // A missing state file means no installation has been recorded, and this is reported
            // as null rather than as an error.
            if (!File.Exists(path)) return null;
            InstallState state = new JavaScriptSerializer().Deserialize<InstallState>(File.ReadAllText(path));
            ValidateState(state);
            return state;
        }
        public static void ValidateState(InstallState state)
        {
            // Rejects a null record, a different product id, a null or empty file list, any
            // unowned path, and duplicates that differ only by case. It also rejects an active
            // executable that is not an owned path ending in /Exe or that is not listed exactly
            // (case-sensitively) in Files.
            if (state == null || state.ProductId != ProductId || state.Files == null || state.Files.Length == 0 || state.Files.Any(path => !Owned(path)) || state.Files.Distinct(StringComparer.OrdinalIgnoreCase).Count() != state.Files.Length || !Owned(state.ActiveExe) || !state.ActiveExe.EndsWith("/" + Exe, StringComparison.Ordinal) || !state.Files.Contains(state.ActiveExe)) throw new InvalidDataException("The production installation record is invalid.");
        }
        /// <summary>
        /// Returns null for a missing file. RestoreBytes treats null as "delete", so the pair can
        /// roll back whether a file exists as well as its contents.
        /// </summary>
        public static byte[] Bytes(string path) { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
        public static void RestoreBytes(string path, byte[] bytes)
        {
            NoReparse(path);
            if (bytes == null) { if (File.Exists(path)) File.Delete(path); } else File.WriteAllBytes(path, bytes);
        }
        /// <summary>
        /// Returns the SHA-256 digest as hyphen-separated hex, which is used only to compare a copy
        /// with its source.
        /// </summary>
        public static string Hash(string path) { using (SHA256 hash = SHA256.Create()) using (FileStream file = File.OpenRead(path)) return BitConverter.ToString(hash.ComputeHash(file)); }
        public static string[] Stage(string source, string root, string version, out string release, string previousConfiguration = null)
        {
            // The version must be three dot-separated numbers, for example 1.2.3, so the release
            // folder name later passes Owned.
            if (!Regex.IsMatch(version, @"^\d+\.\d+\.\d+$")) throw new ArgumentException("Invalid setup version.");
            NoReparse(source); NoReparse(root);
            if (!File.Exists(Path.Combine(source, Exe))) throw new FileNotFoundException("Build the C# app before installing it.");
            // The GUID suffix means reinstalling the same version never reuses a release folder.
            // The staging folder sits directly under root, outside releases.
            string relative = version + "-" + Guid.NewGuid().ToString("N"), temporary = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N"));
            release = Path.Combine(root, "releases", relative); NoReparse(release); Directory.CreateDirectory(temporary); var files = new List<string>();
            // Any failure deletes the staging folder and rethrows the original exception.
            try
            {
                foreach (string path in Directory.GetFiles(source).Where(path => PayloadName(Path.GetFileName(path))))
                {
                    // Each copied file is re-hashed and compared with its source before it is
                    // recorded.
                    NoReparse(path); string target = Path.Combine(temporary, Path.GetFileName(path)); File.Copy(path, target); if (Hash(path) != Hash(target)) throw new IOException("A copied program file failed verification.");
                    files.Add("releases/" + relative + "/" + Path.GetFileName(path));
                }
                string configurationTarget = Path.Combine(temporary, "cloud-backup-service.json");
                // A previous backup configuration is carried forward only when the build supplied
                // none, so it survives an upgrade.
                if (!File.Exists(configurationTarget) && !string.IsNullOrWhiteSpace(previousConfiguration) && File.Exists(previousConfiguration))
                {
                    NoReparse(previousConfiguration);
                    File.Copy(previousConfiguration, configurationTarget);
                    if (Hash(previousConfiguration) != Hash(configurationTarget))
                    {
                        throw new IOException("Backup service configuration failed verification.");
                    }
                    files.Add("releases/" + relative + "/cloud-backup-service.json");
                }
                // Directory.Move publishes the whole release in one step, so an earlier failure
                // never leaves a half-filled folder under releases.
                Directory.CreateDirectory(Path.GetDirectoryName(release)); Directory.Move(temporary, release);
                return files.ToArray();
            }
            catch { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); throw; }
        }
        public static void WriteState(string root, InstallState state)
        {
            // Validation runs before anything touches disk, so an invalid record never replaces a
            // valid one.
            ValidateState(state);
            NoReparse(root);
            string path = Path.Combine(root, StateName), temporary = path + ".tmp"; NoReparse(path); NoReparse(temporary);
            // Writing to a .tmp file and then replacing leaves the old state intact if serializing
            // or writing fails.
            try { File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(state)); if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        public static void RemoveOwned(string root, InstallState state)
        {
            ValidateState(state);
            // Every path is resolved through SafePath first, so one bad entry aborts the removal
            // before anything is deleted.
            string[] candidates = state.Files.Select(path => SafePath(root, path)).ToArray();
            // Uninstall.exe sorts last, so it is removed after every other listed file.
            foreach (string path in candidates.OrderBy(path => Path.GetFileName(path) == "Uninstall.exe" ? 1 : 0)) if (File.Exists(path)) File.Delete(path);
            // Parent folders are visited deepest first by path length and removed only when empty,
            // so unlisted files keep their folders.
            foreach (string directory in candidates.Select(Path.GetDirectoryName).Distinct().OrderByDescending(path => path.Length)) if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            string releases = Path.Combine(root, "releases"); if (Directory.Exists(releases) && !Directory.EnumerateFileSystemEntries(releases).Any()) Directory.Delete(releases);
            // The state file is deleted only after the files it lists.
            string statePath = Path.Combine(root, StateName); NoReparse(statePath); if (File.Exists(statePath)) File.Delete(statePath);
            // The root is removed only if nothing else remains in it.
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
        }
    }
}
