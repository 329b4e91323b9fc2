using System;
using System.IO;
using System.Linq;
using ValmeTix.Setup;
using Xunit;

namespace DailyMedsVitals.Tests
{
    public class SetupTests
    {
        static string Payload(TempFolder folder)
        {
            folder.File("build/" + InstallerFiles.Exe, "app");
            folder.File("build/Helper.dll", "lib");
            folder.File("build/notes.txt", "not payload");
            return Path.Combine(folder.Path, "build");
        }

        [Fact]
        public void StageWriteReadAndRemoveKeepTheUsersFiles()
        {
            using (var folder = new TempFolder())
            {
                string root = Path.Combine(folder.Path, "install"), release;
                var files = InstallerFiles.Stage(Payload(folder), root, "0.1.76", out release);
                Assert.Equal(2, files.Length);
                Assert.All(files, f => Assert.True(InstallerFiles.Owned(f)));
                Assert.False(File.Exists(Path.Combine(release, "notes.txt")));
                Assert.Equal("app", File.ReadAllText(Path.Combine(release, InstallerFiles.Exe)));
                var state = new InstallState { ProductId = InstallerFiles.ProductId, Version = "0.1.76", Files = files, ActiveExe = files.Single(f => f.EndsWith(InstallerFiles.Exe)) };
                InstallerFiles.WriteState(root, state);
                Assert.Equal(files, InstallerFiles.ReadState(root).Files);
                File.WriteAllText(Path.Combine(root, "user-notes.txt"), "mine");
                InstallerFiles.RemoveOwned(root, state);
                Assert.False(Directory.Exists(Path.Combine(root, "releases")));
                Assert.False(File.Exists(Path.Combine(root, InstallerFiles.StateName)));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "user-notes.txt")));
            }
        }

        [Fact]
        public void StageRefusesAMissingAppOrBadVersionAndLeavesNothing()
        {
            using (var folder = new TempFolder())
            {
                string root = Path.Combine(folder.Path, "install"), release;
                Assert.Throws<ArgumentException>(() => InstallerFiles.Stage(Payload(folder), root, "1.2", out release));
                Directory.CreateDirectory(Path.Combine(folder.Path, "empty"));
                Assert.Throws<FileNotFoundException>(() => InstallerFiles.Stage(Path.Combine(folder.Path, "empty"), root, "0.1.76", out release));
                Assert.False(Directory.Exists(Path.Combine(root, "releases")));
            }
        }

        [Fact]
        public void OnlyReleasePayloadAndUninstallerAreOwned()
        {
            string hex = Guid.NewGuid().ToString("N");
            Assert.True(InstallerFiles.Owned("Uninstall.exe"));
            Assert.True(InstallerFiles.Owned("releases/0.1.76-" + hex + "/" + InstallerFiles.Exe));
            Assert.False(InstallerFiles.Owned("releases/0.1.76-" + hex + "/notes.txt"));
            Assert.False(InstallerFiles.Owned("releases/0.1.76-xyz/" + InstallerFiles.Exe));
            Assert.False(InstallerFiles.Owned("settings.json"));
            Assert.Throws<InvalidDataException>(() => InstallerFiles.SafePath("/tmp/root", "../Uninstall.exe"));
            Assert.Throws<InvalidDataException>(() => InstallerFiles.ValidateState(new InstallState { ProductId = InstallerFiles.ProductId, Files = new[] { "Uninstall.exe" }, ActiveExe = "Uninstall.exe" }));
        }

        [Fact]
        public void ShortcutNameTakesOwnedNameBeforeAnEarlierFreeOne()
        {
            string preferred = Path.Combine("links", "Daily Meds.lnk");
            string second = Path.Combine("links", "Daily Meds (a-b).lnk"), third = Path.Combine("links", "Daily Meds (a-b 2).lnk");
            Assert.Equal(preferred, ShortcutNames.Resolve(preferred, "a.b", p => false, p => false));
            Assert.Equal(second, ShortcutNames.Resolve(preferred, "a.b", p => p == preferred, p => false));
            Assert.Equal(third, ShortcutNames.Resolve(preferred, "a.b", p => p != second, p => p == third));
            Assert.Throws<IOException>(() => ShortcutNames.Resolve(preferred, "a.b", p => true, p => false));
        }
    }
}
