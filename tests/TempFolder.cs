/*
 * Gives each test its own uniquely named folder under the system temp path, and writes text files
 * at nested relative paths inside it.
 */
using System;
using System.IO;

namespace DailyMedsVitals.Tests
{
    /// <summary>A fresh folder under the temp path, deleted with its contents on Dispose.</summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dmv-test-" + Guid.NewGuid().ToString("N"));
        public TempFolder() { Directory.CreateDirectory(Path); }
        public string File(string name, string text = "x") { var path = System.IO.Path.Combine(Path, name); Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); System.IO.File.WriteAllText(path, text); return path; }
        /// <summary>
        /// A deletion that fails with IOException is ignored, which leaves the folder behind.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
