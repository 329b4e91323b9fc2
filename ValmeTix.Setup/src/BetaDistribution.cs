/*
 * Builds a distributable ZIP from a finished release build. It checks that the executable and help
 * files exist, then streams the installer, each payload file and the customer documents into a
 * temporary archive. It reopens that archive to count its entries and only then swaps it into
 * place under the Distribution folder. Copy is the single path by which files enter the archive,
 * and it refuses any source reached through a reparse point.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
namespace ValmeTix.Setup
{
    internal static class BetaDistribution
    {
        public static void Create(string packageRoot, string installer)
        {
            string source = Path.Combine(packageRoot, "source", "bin", "Release", "net48");
            // This fails before any folder or archive is created, so an incomplete build leaves no
            // output behind.
            if (!File.Exists(Path.Combine(source, InstallerFiles.Exe)) || InstallerFiles.HelpFiles.Any(name => !File.Exists(Path.Combine(source, name)))) throw new FileNotFoundException("Build the complete application payload and help files first.");
            string root = Path.Combine(packageRoot, "Distribution"); Directory.CreateDirectory(root);
            // The temporary name carries a fresh GUID, so two runs never share a staging file.
            string zipPath = Path.Combine(root, "DailyMedsVitals-Production-0.1.76.zip"), temp = zipPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = File.Create(temp)) using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    string prefix = "DailyMedsVitals-Production-0.1.76/";
                    Copy(zip, prefix + "Install-DailyMedsVitals-Production-0.1.76.exe", installer);
                    // Only names accepted by PayloadName go under payload/, which is the same
                    // filter Stage applies when installing.
                    foreach (string file in Directory.GetFiles(source).Where(file => InstallerFiles.PayloadName(Path.GetFileName(file)))) Copy(zip, prefix + "payload/" + Path.GetFileName(file), file);
                    foreach (string name in new[] { "CUSTOMER-QUICK-START.txt", "CUSTOMER-LICENSING.txt", "CUSTOMER-PRIVACY-NOTICE.txt" }) Copy(zip, prefix + name, Path.Combine(packageRoot, "docs", name));
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(prefix + "INSTALL-FIRST.txt").Open(), System.Text.Encoding.UTF8)) writer.Write("Daily Meds & Vitals production verification candidate v0.1.76\r\nExtract the complete ZIP and run Install-DailyMedsVitals-Production-0.1.76.exe with the payload folder beside it. This candidate is not yet approved for sale.\r\n");
                }
                // A second, read-only pass confirms that the archive opens, and it treats fewer
                // than six entries as incomplete.
                using (FileStream check = File.OpenRead(temp)) using (ZipArchive zip = new ZipArchive(check, ZipArchiveMode.Read)) if (zip.Entries.Count < 6) throw new InvalidDataException("Beta distribution is incomplete.");
                // File.Replace swaps over an existing archive. After either branch succeeds the
                // temp file is gone, so the finally block has nothing to delete.
                if (File.Exists(zipPath)) File.Replace(temp, zipPath, null); else File.Move(temp, zipPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private static void Copy(ZipArchive zip, string name, string source)
        {
            InstallerFiles.NoReparse(source);
            using (Stream entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open()) using (FileStream file = File.OpenRead(source)) file.CopyTo(entry);
        }
    }
}
