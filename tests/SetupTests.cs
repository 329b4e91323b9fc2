/*
 * Checks the installer at two levels. SetupTests calls InstallerFiles and ShortcutNames directly
 * over small files in a TempFolder. SetupProgramTests uses the test run's real build output as
 * payload: it packages the distribution zip, drives SetupForm with the Window helpers, and runs
 * the Setup executable in-process with --remove. Those tests point XDG_DATA_HOME at a temp folder
 * while they act, so the Programs folder and the app's data folder both land inside it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using ValmeTix.Setup;
using Xunit;

namespace DailyMedsVitals.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Writes the app executable, a helper DLL and a text file under build/ and returns that
        /// directory.
        /// </summary>
        static string Payload(TempFolder folder)
        {
            folder.File("build/" + InstallerFiles.Exe, "app");
            folder.File("build/Helper.dll", "lib");
            folder.File("build/notes.txt", "not payload");
            return Path.Combine(folder.Path, "build");
        }

        [Fact]
        public void StageRefusesAMissingAppOrBadVersionAndLeavesNothing()
        {
            using (var folder = new TempFolder())
            {
                string root = Path.Combine(folder.Path, "install"), release;
                // The payload is complete, so this refusal comes from the two-part version alone.
                Assert.Throws<ArgumentException>(() => InstallerFiles.Stage(Payload(folder), root, "1.2", out release));
                Directory.CreateDirectory(Path.Combine(folder.Path, "empty"));
                // An empty source folder lacks the app executable, so even a valid three-part
                // version fails, this time with FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => InstallerFiles.Stage(Path.Combine(folder.Path, "empty"), root, "0.1.76", out release));
                Assert.False(Directory.Exists(Path.Combine(root, "releases")));
            }
        }

        [Fact]
        public void OnlyReleasePayloadAndUninstallerAreOwned()
        {
            // Guid N format gives the 32 hex digits that a release folder name takes after its
            // version and a hyphen.
            string hex = Guid.NewGuid().ToString("N");
            Assert.True(InstallerFiles.Owned("Uninstall.exe"));
            // Only the app executable inside a well-formed release folder is owned; a text file
            // beside it, the same executable under the non-hex suffix xyz, and a settings file at
            // the root are all rejected.
            Assert.True(InstallerFiles.Owned("releases/0.1.76-" + hex + "/" + InstallerFiles.Exe));
            Assert.False(InstallerFiles.Owned("releases/0.1.76-" + hex + "/notes.txt"));
            Assert.False(InstallerFiles.Owned("releases/0.1.76-xyz/" + InstallerFiles.Exe));
            Assert.False(InstallerFiles.Owned("settings.json"));
            // A relative path that leaves the root through .. is refused even when it ends in an
            // owned name.
            Assert.Throws<InvalidDataException>(() => InstallerFiles.SafePath("/tmp/root", "../Uninstall.exe"));
            // The uninstaller cannot be the active executable, even though it is owned and listed
            // in Files.
            Assert.Throws<InvalidDataException>(() => InstallerFiles.ValidateState(new InstallState { ProductId = InstallerFiles.ProductId, Files = new[] { "Uninstall.exe" }, ActiveExe = "Uninstall.exe" }));
        }

        /// <summary>
        /// Resolve's first predicate says whether a candidate exists, and the second says whether
        /// an existing one is already owned.
        /// </summary>
        [Fact]
        public void ShortcutNameTakesOwnedNameBeforeAnEarlierFreeOne()
        {
            string preferred = Path.Combine("links", "Daily Meds.lnk");
            // Later candidates add the second argument in brackets with its dot turned into a
            // hyphen (a.b gives a-b), then that suffix followed by 2.
            string second = Path.Combine("links", "Daily Meds (a-b).lnk"), third = Path.Combine("links", "Daily Meds (a-b 2).lnk");
            Assert.Equal(preferred, ShortcutNames.Resolve(preferred, "a.b", p => false, p => false));
            Assert.Equal(second, ShortcutNames.Resolve(preferred, "a.b", p => p == preferred, p => false));
            // Every candidate except second exists and third is owned, so the owned third name
            // wins over the free second one.
            Assert.Equal(third, ShortcutNames.Resolve(preferred, "a.b", p => p != second, p => p == third));
            Assert.Throws<IOException>(() => ShortcutNames.Resolve(preferred, "a.b", p => true, p => false));
        }
    }

    /// <summary>Packaging, install and uninstall through the Setup program's own code, with the app's real build as payload.</summary>
    [Collection("stand-ins")]
    public class SetupProgramTests
    {
        /// <summary>
        /// The test assembly's output folder, used as the source of the real app build, its help
        /// files and the Setup executable.
        /// </summary>
        static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Copies every help file, the app executable and the DataVisualization DLL from the build
        /// output, overwriting any earlier copies.
        /// </summary>
        static string Payload(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var name in InstallerFiles.HelpFiles.Concat(new[] { InstallerFiles.Exe, "System.Windows.Forms.DataVisualization.dll" })) File.Copy(Path.Combine(Build, name), Path.Combine(folder, name), true);
            return folder;
        }

        [Fact]
        public void PackageHoldsInstallerPayloadAndDocumentsAndNeedsEveryHelpFile()
        {
            using (var folder = new TempFolder())
            {
                // Create reads the payload from source/bin/Release/net48 under the root it is
                // given, as the deletion check at the end shows.
                string payload = Payload(Path.Combine(folder.Path, "source", "bin", "Release", "net48"));
                foreach (var doc in new[] { "CUSTOMER-QUICK-START.txt", "CUSTOMER-LICENSING.txt", "CUSTOMER-PRIVACY-NOTICE.txt" }) folder.File("docs/" + doc, doc);
                string installer = folder.File("ValmeTixSetup.exe", "setup");
                BetaDistribution.Create(folder.Path, installer);
                using (var zip = ZipFile.OpenRead(Path.Combine(folder.Path, "Distribution", "DailyMedsVitals-Production-0.1.76.zip")))
                {
                    // Entries sit under one folder named after the package, so stripping that
                    // prefix gives names relative to the package root.
                    var names = zip.Entries.Select(e => e.FullName.Substring("DailyMedsVitals-Production-0.1.76/".Length)).ToList();
                    Assert.Contains("Install-DailyMedsVitals-Production-0.1.76.exe", names);
                    Assert.Contains("payload/" + InstallerFiles.Exe, names);
                    Assert.All(InstallerFiles.HelpFiles, help => Assert.Contains("payload/" + help, names));
                    Assert.Contains("CUSTOMER-LICENSING.txt", names);
                    Assert.Contains("INSTALL-FIRST.txt", names);
                }
                File.Delete(Path.Combine(payload, "Customer-Privacy.html"));
                Assert.Equal("Build the complete application payload and help files first.", Assert.Throws<FileNotFoundException>(() => BetaDistribution.Create(folder.Path, installer)).Message);
            }
        }

        /// <summary>
        /// Sets XDG_DATA_HOME for act and restores the earlier value in finally, even when act
        /// throws, because the variable is shared by the whole process.
        /// </summary>
        static void WithData(TempFolder folder, Action act)
        {
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.Path);
            try { act(); } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
        }

        [Fact]
        public void FailedInstallRollsBackAndLeavesNoProgramFolder()
        {
            using (var folder = new TempFolder())
            {
                string payload = Path.Combine(Build, "payload");
                WithData(folder, () =>
                {
                    Payload(payload);
                    string failure = null;
                    try
                    {
                        using (var setup = new SetupForm(false))
                        {
                            setup.Show();
                            // Mono cannot create the Windows shell's COM object that writes the Start-menu shortcut.
                            Window.OnDialog(d => { failure = Window.Text(d); Window.Click(d, "OK"); });
                            // Install reports the failure in a modal dialog while this click is
                            // still running; the handler armed above records the text and presses
                            // OK so the click can return.
                            Window.Click(setup, "Install");
                        }
                    }
                    finally { Directory.Delete(payload, true); }
                    Assert.EndsWith("Previous installation settings were restored.", failure);
                    Assert.False(Directory.Exists(Path.Combine(folder.Path, "Programs", "ValmeTixDailyMedsVitalsRetail")));
                });
            }
        }

        [Fact]
        public void UninstallRemovesAStagedInstallationAndKeepsTheData()
        {
            using (var folder = new TempFolder())
            {
                string root = Path.Combine(folder.Path, "Programs", "ValmeTixDailyMedsVitalsRetail"), release;
                var files = InstallerFiles.Stage(Payload(Path.Combine(folder.Path, "payload")), root, "0.1.76", out release);
                // The uninstaller only has to exist and appear in the state's file list.
                File.WriteAllText(Path.Combine(root, "Uninstall.exe"), "helper");
                InstallerFiles.WriteState(root, new InstallState { ProductId = InstallerFiles.ProductId, Version = "0.1.76", ActiveExe = files.Single(f => f.EndsWith("/" + InstallerFiles.Exe)), Files = files.Concat(new[] { "Uninstall.exe" }).ToArray() });
                // The data folder sits beside Programs under the same root and must survive the
                // uninstall.
                string data = folder.File("ValmeTixDailyMedsVitalsRetail/history.json", "[]");
                string failure = null;
                // The program's own start for --remove opens the form; its Uninstall button closes it once done. A failure
                // shows a dialog while that click still runs, so a second timer answers it.
                using (var click = new Timer { Interval = 200 })
                using (var answer = new Timer { Interval = 200 })
                {
                    answer.Tick += delegate { var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible); if (dialog != null) { failure = Window.Text(dialog); dialog.Close(); } };
                    // Runs once after the form is up; if a failure was answered during the click,
                    // it closes the form itself so ExecuteAssembly can return.
                    click.Tick += delegate { click.Stop(); Window.Click(Application.OpenForms.OfType<SetupForm>().Single(), "Uninstall"); if (failure != null) Application.OpenForms.OfType<SetupForm>().Single().Close(); };
                    click.Start(); answer.Start();
                    // ExecuteAssembly runs the Setup entry point in this process and blocks until
                    // its form closes, so only the timers can drive it.
                    WithData(folder, () => AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(Build, "ValmeTixSetup.exe"), new[] { "--remove" }));
                }
                Assert.Null(failure);
                Assert.False(Directory.Exists(root));
                Assert.True(File.Exists(data));
            }
        }

    }
}
