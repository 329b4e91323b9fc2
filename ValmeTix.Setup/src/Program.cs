/*
 * Picks a mode from the command line. --package builds the distribution ZIP around the running
 * executable. --uninstall, or running under the name Uninstall.exe, relaunches a temporary copy
 * with --remove. Otherwise the setup window opens in install or remove mode. AppGate holds a named
 * per-session mutex to detect a running copy of the app, and RegistryImage snapshots and restores
 * a current-user registry key so callers can roll back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
namespace ValmeTix.Setup
{
    internal static class Program
    {
        [STAThread] static void Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try {
                if (args.Contains("--package"))
                {
                    // --package-root is looked up separately from --package and must be followed
                    // by a folder argument.
                    int index = Array.IndexOf(args, "--package-root");
                    if (index < 0 || index + 1 >= args.Length) throw new ArgumentException("Packaging requires --package-root <project folder>.");
                    BetaDistribution.Create(Path.GetFullPath(args[index + 1]), Application.ExecutablePath);
                    return;
                }
                if (args.Contains("--uninstall") || Path.GetFileName(Application.ExecutablePath).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase)) {
                    // Running from a temp copy means removal is not deleting the executable that
                    // is currently running.
                    string copy = Path.Combine(Path.GetTempPath(), "DailyMedsVitals-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Application.ExecutablePath, copy);
                    Process.Start(new ProcessStartInfo(copy, "--remove") { UseShellExecute = false }); return;
                }
                Application.Run(new SetupForm(args.Contains("--remove")));
            } catch (Exception ex) { Environment.ExitCode = 1; if (args.Contains("--package")) Console.Error.WriteLine("Packaging failed: " + ex.Message); else SetupForm.Message(null, ex.Message, "Setup could not open"); }
        }
    }
    internal sealed class AppGate : IDisposable
    {
        private Mutex mutex;
        public AppGate() {
            // The Local\ prefix scopes the mutex to the current session, and WaitOne(0) tests
            // ownership without blocking.
            mutex = new Mutex(false, @"Local\ValmeTixDailyMedsVitalsRetail"); bool owned = false;
            // An abandoned mutex still grants ownership, so a holder that exited without releasing
            // does not block setup.
            try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) { mutex.Dispose(); mutex = null; throw new InvalidOperationException("Close Daily Meds & Vitals first, then try again. Other installations may remain open."); }
        }
        /// <summary>
        /// Releases and clears the mutex once; any later call does nothing.
        /// </summary>
        public void Dispose() { if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; } }
    }
    internal sealed class RegistryImage
    {
        /// <summary>
        /// These are parallel arrays: the same index in Names, Values and Kinds describes one
        /// value.
        /// </summary>
        public string[] Names; public object[] Values; public Microsoft.Win32.RegistryValueKind[] Kinds;
        public static RegistryImage Read(string path)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path)) {
                if (key == null) return null;
                string[] names = key.GetValueNames();
                // DoNotExpandEnvironmentNames keeps expandable strings in their raw %VAR% form, so
                // Restore writes them back unchanged.
                return new RegistryImage { Names = names, Values = names.Select(name => key.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)).ToArray(), Kinds = names.Select(key.GetValueKind).ToArray() };
            }
        }
        public static void Restore(string path, RegistryImage image)
        {
            // The key tree is deleted first. A null image, meaning the key was absent when read,
            // leaves it deleted; otherwise each value is rewritten with its original kind.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(path, false);
            if (image == null) return;
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path)) for (int index = 0; index < image.Names.Length; index++) key.SetValue(image.Names[index], image.Values[index], image.Kinds[index]);
        }
    }
}
