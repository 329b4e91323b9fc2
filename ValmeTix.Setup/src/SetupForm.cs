/*
 * Shows a Windows Forms window that installs or removes a per-user copy of the app, depending on
 * the flag given to the constructor. The action button runs Execute, which holds an AppGate while
 * it calls Install or Uninstall. After a successful install it goes on to Launch, and after an
 * uninstall it closes. Install snapshots the state file, the Uninstall.exe helper, both shortcuts
 * and the uninstall registry key before changing anything, and restores every snapshot if any
 * later step throws. Uninstall relies on the InstallState that Install wrote. OwnShortcut decides
 * which shortcuts may be overwritten or deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValmeTix.Setup
{
    // Per-user retail installer.
    // Installs into %LocalAppData%\Programs\ValmeTixDailyMedsVitalsRetail and creates its own
    // Start Menu shortcut. Retail application data is preserved.

    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Used in the title, the state file, DisplayVersion and the Stage call. Install checks the
        /// payload against its own "0.1.76." literal.
        /// </summary>
        private const string Version = "0.1.76";
        private const string Product = "Daily Meds & Vitals";
        /// <summary>
        /// The key sits under HKEY_CURRENT_USER, so no administrator rights are needed. Register
        /// writes it, Install snapshots and restores it, and Uninstall deletes the whole subtree.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValmeTixDailyMedsVitalsRetail";

        /// <summary>
        /// Every relative path in the state file is resolved under this folder through
        /// InstallerFiles.SafePath.
        /// </summary>
        private readonly string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "ValmeTixDailyMedsVitalsRetail");
        /// <summary>
        /// Per-user Start Menu subfolder. Uninstall deletes it only when nothing is left in it.
        /// </summary>
        private readonly string menu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "ValmeTix Software");
        // The shortcut in the per-user desktop folder.
        private string DesktopLink
        {
            get
            {
                // The getter runs on each read, so the snapshot, WriteShortcut and rollback each
                // resolve the name again from the files present at that moment, with OwnShortcut
                // as the ownership test.
                return ShortcutNames.Resolve(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Daily Meds & Vitals.lnk"),
                    InstallerFiles.ProductId, File.Exists, OwnShortcut);
            }
        }
        private string MenuLink
        {
            get
            {
                // Resolved the same way as DesktopLink, but inside the menu folder.
                return ShortcutNames.Resolve(
                    Path.Combine(menu, "Daily Meds & Vitals.lnk"),
                    InstallerFiles.ProductId, File.Exists, OwnShortcut);
            }
        }
        /// <summary>
        /// Only displayed. Nothing in this class writes to or deletes this folder.
        /// </summary>
        private readonly string data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValmeTixDailyMedsVitalsRetail");
        /// <summary>
        /// Fixed at construction. It picks the texts, hides the desktop checkbox when removing, and
        /// chooses Uninstall or Install in Execute.
        /// </summary>
        private readonly bool removing;
        private CheckBox desktop;
        private static readonly Color Gold = Color.FromArgb(255, 205, 74);
        private Button action;
        private Button open;
        private Label state;

        public SetupForm(bool remove)
        {
            this.removing = remove;
            Text = (remove ? "Uninstall " : "Install ") + Product + " " + Version;
            Font = new Font("Segoe UI", 12F);
            BackColor = Color.Black;
            ForeColor = Gold;
            StartPosition = FormStartPosition.CenterScreen;

            // Size within the visible working area (below the taskbar), with a resizable
            // minimum, so maximizing never runs the window off-screen.
            AutoScaleMode = AutoScaleMode.Dpi;
            Rectangle workArea = Screen.PrimaryScreen.WorkingArea;
            // On a 700x500 working area the minimum stays 640x460 and the size becomes 668x468,
            // because the 32-pixel margin limits the width from 800 and the height from 600.
            MinimumSize = new Size(Math.Min(640, workArea.Width - 32), Math.Min(460, workArea.Height - 32));
            Size = new Size(Math.Min(800, workArea.Width - 32), Math.Min(600, workArea.Height - 32));
            try
            {
                // Extraction can throw. In that case the form keeps its default icon, and nothing
                // else depends on it.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20) };
            Controls.Add(scroll);
            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            scroll.Controls.Add(body);
            // Only builds a label, and the caller adds it. UseMnemonic false keeps the "&" in
            // "Daily Meds & Vitals" literal instead of turning it into an access-key underline. A
            // maximum height of 0 lets the text wrap at the width and grow downward.
            Func<string, Label> add = delegate(string text)
            {
                return new Label
                {
                    Text = text,
                    AutoSize = true,
                    UseMnemonic = false,
                    MaximumSize = new Size(700, 0),
                    Margin = new Padding(4, 4, 4, 12)
                };
            };
            var title = add(Product + " " + Version);
            title.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
            body.Controls.Add(title);
            body.Controls.Add(add(remove
                ? "Remove this ValmeTix retail app and its shortcuts. Other Daily Meds & Vitals installations are untouched."
                : "Install the ValmeTix retail app for this Windows user. Other Daily Meds & Vitals installations remain separate."));
            body.Controls.Add(add("Program folder"));
            var location = new TextBox
            {
                ReadOnly = true,
                Text = root,
                Width = 700,
                BackColor = Color.FromArgb(12, 48, 28),
                ForeColor = Gold,
                BorderStyle = BorderStyle.FixedSingle
            };
            body.Controls.Add(location);
            body.Controls.Add(add("Retail application data folder - preserved during installation and uninstall"));
            var records = new TextBox
            {
                ReadOnly = true,
                Text = data,
                Width = 700,
                BackColor = Color.FromArgb(12, 48, 28),
                ForeColor = Gold,
                BorderStyle = BorderStyle.FixedSingle
            };
            body.Controls.Add(records);
            desktop = new CheckBox
            {
                Text = "Create a desktop shortcut",
                AutoSize = true,
                Checked = false,
                Visible = !remove,
                Margin = new Padding(4, 14, 4, 12)
            };
            body.Controls.Add(desktop);
            state = add(remove
                ? "Close Daily Meds & Vitals before uninstalling."
                : "Close the retail Daily Meds & Vitals application before installing. Other installations can remain open. No administrator account is required.");
            body.Controls.Add(state);
            scroll.ClientSizeChanged += delegate
            {
                // Keeps the text boxes and wrapping labels inside the visible width. A client
                // width of 760 gives 704, and the width never drops below 120.
                int width = Math.Max(120, scroll.ClientSize.Width - 56);
                location.Width = width;
                records.Width = width;
                foreach (Control item in body.Controls)
                {
                    if (item is Label) item.MaximumSize = new Size(width, 0);
                }
            };
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(16),
                WrapContents = true
            };
            Controls.Add(buttons);
            // The scroll panel's DockStyle.Fill is processed after its bottom-docked sibling and
            // otherwise covers the installer's only buttons.
            buttons.BringToFront();
            // Execute disables this button while it works and re-enables it only on failure.
            action = Button(remove ? "Uninstall" : "Install", delegate { Execute(); });
            buttons.Controls.Add(action);
            open = Button("Open app", delegate { Launch(); });
            // Stays hidden unless Launch fails, so the user can retry opening the app.
            open.Visible = false;
            buttons.Controls.Add(open);
            var close = Button("Close", delegate { Close(); });
            buttons.Controls.Add(close);
            // Escape closes the window through this button.
            CancelButton = close;
            Shown += delegate { action.Focus(); };
        }

        /// <summary>
        /// The method shares its name with the Windows Forms type. Inside it, "new Button" still
        /// means the type. Every button gets the same colours and a 140x42 minimum.
        /// </summary>
        private Button Button(string text, Action run)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(140, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(12, 48, 28),
                ForeColor = Gold,
                Margin = new Padding(4)
            };
            button.Click += delegate(object sender, EventArgs e) { run(); };
            return button;
        }

        /// <summary>
        /// The owner may be null. The dialog then centres on screen with a default font. A
        /// read-only multiline text box lets long error text scroll and be selected.
        /// </summary>
        public static void Message(Form owner, string text, string title)
        {
            using (var dialog = new Form())
            {
                dialog.Text = title;
                dialog.Font = owner == null ? new Font("Segoe UI", 12F) : owner.Font;
                dialog.BackColor = Color.Black;
                dialog.ForeColor = Gold;
                dialog.Size = new Size(720, 440);
                // Centered on the installer when one exists.
                dialog.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                Rectangle workArea = Screen.PrimaryScreen.WorkingArea;
                // Clamps the 720x440 default to the working area, the same way the main form is
                // sized.
                dialog.Size = new Size(Math.Min(dialog.Width, workArea.Width - 32), Math.Min(dialog.Height, workArea.Height - 32));
                var contents = new TextBox
                {
                    Text = text,
                    ReadOnly = true,
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    BackColor = Color.Black,
                    ForeColor = Gold,
                    BorderStyle = BorderStyle.None
                };
                dialog.Controls.Add(contents);
                var close = new Button
                {
                    Text = "OK",
                    Dock = DockStyle.Bottom,
                    Height = 48,
                    BackColor = Color.FromArgb(12, 48, 28),
                    ForeColor = Gold,
                    FlatStyle = FlatStyle.Flat
                };
                close.Click += delegate { dialog.Close(); };
                dialog.Controls.Add(close);
                dialog.CancelButton = close;
                dialog.Shown += delegate
                {
                    // Collapses any selection in the text and puts focus on OK, so Enter closes
                    // the dialog.
                    contents.Select(0, 0);
                    close.Focus();
                };
                dialog.ShowDialog(owner);
            }
        }

        private static string ShortcutTarget(string path)
        {
            object shell = null;
            object shortcut = null;
            try
            {
                // Late-bound WScript.Shell. Passing true makes a missing ProgID throw.
                // CreateShortcut on an existing .lnk opens it, so TargetPath reads its current
                // target.
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                shortcut = ((dynamic)shell).CreateShortcut(path);
                return Convert.ToString(((dynamic)shortcut).TargetPath);
            }
            finally
            {
                // Both COM objects are released even when a call above throws.
                if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        private bool OwnShortcut(string path)
        {
            // A name with no file counts as ours, so WriteShortcut may create it. An existing link
            // counts only if its full target lies under root plus a separator, the relative part
            // passes InstallerFiles.Owned, and the file name equals Exe exactly. For example, a
            // target in "ValmeTixDailyMedsVitalsRetailOld\..." fails the prefix test because the
            // separator is required.
            if (!File.Exists(path)) return true;
            InstallerFiles.NoReparse(path);
            string target = Path.GetFullPath(ShortcutTarget(path));
            return target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && InstallerFiles.Owned(target.Substring(root.Length + 1))
                && Path.GetFileName(target) == InstallerFiles.Exe;
        }

        private void WriteShortcut(string path, string target)
        {
            // Refuses to replace a link that points somewhere else. An unowned name aborts the
            // install and triggers rollback.
            if (!OwnShortcut(path)) throw new IOException("A different shortcut already uses this name: " + path);
            InstallerFiles.NoReparse(Path.GetDirectoryName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            object shell = null;
            object shortcut = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                shortcut = ((dynamic)shell).CreateShortcut(path);
                ((dynamic)shortcut).TargetPath = target;
                ((dynamic)shortcut).WorkingDirectory = Path.GetDirectoryName(target);
                ((dynamic)shortcut).Description = Product;
                ((dynamic)shortcut).IconLocation = target + ",0";
                ((dynamic)shortcut).Save();
            }
            finally
            {
                if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        private void Register(string exe)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", Product);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", "ValmeTix Software");
                key.SetValue("InstallLocation", root);
                key.SetValue("DisplayIcon", exe + ",0");
                // The quoted path and the --uninstall switch point at the helper copy that Install
                // places in root.
                key.SetValue("UninstallString", "\"" + Path.Combine(root, "Uninstall.exe") + "\" --uninstall");
                // Both values are DWORD 1.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        private void Install()
        {
            // Prefers a payload folder beside the running setup, and falls back to a build output
            // folder.
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload");
            if (!Directory.Exists(source)) source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "source", "bin", "Release", "net48");
            string sourceExe = Path.Combine(source, InstallerFiles.Exe);
            if (!File.Exists(sourceExe)
                || !FileVersionInfo.GetVersionInfo(sourceExe).FileVersion.StartsWith("0.1.76.", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Build version 0.1.76 from this package before installing it.");
            }
            // Every help file must be present in the source before anything is touched.
            if (InstallerFiles.HelpFiles.Any(file => !File.Exists(Path.Combine(source, file))))
                throw new FileNotFoundException("The beta help files are missing. Use a complete beta package.");
            InstallState prior = InstallerFiles.ReadState(root);
            // Helper or temporary state files with no readable state mean this folder was not set
            // up in a form it recognises. It stops here, before any snapshot or change.
            if (prior == null && (File.Exists(Path.Combine(root, "Uninstall.exe")) || File.Exists(Path.Combine(root, InstallerFiles.StateName + ".tmp"))))
                throw new IOException("Unrecognized setup files are present in the program folder. No files were replaced.");
            // Snapshot before the first mutation and restore synchronously if any step fails.
            string statePath = Path.Combine(root, InstallerFiles.StateName);
            string helper = Path.Combine(root, "Uninstall.exe");
            string release = null;
            InstallerFiles.NoReparse(helper);
            InstallerFiles.NoReparse(statePath);
            // These snapshots are what the catch block hands back to RestoreBytes. They are taken
            // in the order state, helper, menu link, desktop link, registry, all before Stage
            // runs.
            byte[] oldState = InstallerFiles.Bytes(statePath);
            byte[] oldHelper = InstallerFiles.Bytes(helper);
            byte[] oldMenu = InstallerFiles.Bytes(MenuLink);
            byte[] oldDesktop = InstallerFiles.Bytes(DesktopLink);
            // The per-user uninstall entry is the one state not confined to the program folder or shell links.
            RegistryImage oldRegistry = RegistryImage.Read(UninstallKey);
            try
            {
                // Stage reports the new release folder through release, so the catch can delete
                // it. The last argument points to cloud-backup-service.json beside the previous
                // active executable, or is null on a first install.
                string[] files = InstallerFiles.Stage(source, root, Version, out release,
                    prior == null ? null : Path.Combine(Path.GetDirectoryName(InstallerFiles.SafePath(root, prior.ActiveExe)), "cloud-backup-service.json"));
                // Staged paths use forward slashes. Single throws unless exactly one of them ends
                // in the executable name, and that throw also rolls back.
                string activeRelative = files.Single(path => path.EndsWith("/" + InstallerFiles.Exe, StringComparison.Ordinal));
                string activeExe = InstallerFiles.SafePath(root, activeRelative);
                InstallerFiles.NoReparse(helper);
                File.Copy(Application.ExecutablePath, helper, true);
                WriteShortcut(MenuLink, activeExe);
                // The desktop link is written when the box is checked or when the desktop snapshot
                // is non-null, so an upgrade keeps an existing desktop shortcut even with the box
                // unchecked.
                if (desktop.Checked || oldDesktop != null) WriteShortcut(DesktopLink, activeExe);
                InstallState state = new InstallState
                {
                    ProductId = InstallerFiles.ProductId,
                    Version = Version,
                    ActiveExe = activeRelative,
                    Files = prior == null ? files.Concat(new[] { "Uninstall.exe" }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                        : prior.Files.Concat(files).Concat(new[] { "Uninstall.exe" }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                };
                InstallerFiles.WriteState(root, state);
                // The registry entry is the last change. If it fails, everything before it is
                // still rolled back.
                Register(activeExe);
            }
            catch (Exception failure)
            {
                // Restore independently so one failed step can't block the rest; a rollback failure must
                // never be reported as the only error — keep the original, and name anything left broken.
                var rollbackFailures = new List<string>();
                // Catches each restore step's error on its own and collects the message, so the
                // remaining steps still run.
                Action<Action> tryStep = work =>
                {
                    try { work(); }
                    catch (Exception error) { rollbackFailures.Add(error.Message); }
                };
                tryStep(() => InstallerFiles.RestoreBytes(statePath, oldState));
                tryStep(() => InstallerFiles.RestoreBytes(helper, oldHelper));
                tryStep(() => InstallerFiles.RestoreBytes(MenuLink, oldMenu));
                tryStep(() => InstallerFiles.RestoreBytes(DesktopLink, oldDesktop));
                tryStep(() => RegistryImage.Restore(UninstallKey, oldRegistry));
                // The release folder exists only if Stage got far enough to assign it.
                if (release != null && Directory.Exists(release)) tryStep(() => Directory.Delete(release, true));
                tryStep(() =>
                {
                    string releases = Path.Combine(root, "releases");
                    // Folders are removed only when empty. A failed first install leaves no empty
                    // program folder, while an earlier installation's files stay.
                    if (Directory.Exists(releases) && !Directory.EnumerateFileSystemEntries(releases).Any()) Directory.Delete(releases);
                    if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
                });
                // The original exception is kept as the inner exception. Its message leads,
                // followed by the rollback outcome.
                throw new IOException(failure.Message + (rollbackFailures.Count == 0
                    ? " Previous installation settings were restored."
                    : " Rollback needs attention: " + string.Join("; ", rollbackFailures)), failure);
            }
        }

        private void Uninstall()
        {
            InstallState state = InstallerFiles.ReadState(root);
            // Without a readable state, nothing is removed and the registry entry stays.
            if (state == null) throw new IOException("No production installation was found.");
            // Every listed path is resolved before any deletion, so an entry SafePath rejects
            // stops the uninstall before anything is removed.
            foreach (string file in state.Files) InstallerFiles.SafePath(root, file);
            // Ownership is decided before the program files are removed. A link pointing elsewhere
            // is left in place.
            bool ownsMenu = OwnShortcut(MenuLink), ownsDesktop = OwnShortcut(DesktopLink);
            InstallerFiles.RemoveOwned(root, state);
            if (ownsMenu && File.Exists(MenuLink)) File.Delete(MenuLink);
            if (ownsDesktop && File.Exists(DesktopLink)) File.Delete(DesktopLink);
            // The shared ValmeTix Software menu folder is removed only when nothing else is left in
            // it.
            if (Directory.Exists(menu) && !Directory.EnumerateFileSystemEntries(menu).Any()) Directory.Delete(menu);
            // Passing false means an already-missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }

        private void Execute()
        {
            action.Enabled = false;
            state.Text = removing ? "Removing program files…" : "Installing program files and shortcuts…";
            // The work runs on the UI thread, so the status text is repainted before it starts.
            Refresh();
            try
            {
                // The gate is disposed before Launch starts the new app.
                using (new AppGate())
                {
                    if (removing) Uninstall(); else Install();
                }
                state.Text = removing
                    ? "Uninstalled. Your health records, settings, photos and backups were kept."
                    : "Installed. Open the app using the new Daily Meds & Vitals shortcut.";
                if (removing) Close(); else Launch();
            }
            catch (Exception error)
            {
                // Any failure from Install or Uninstall lands here. The button is re-enabled so
                // the user can try again.
                state.Text = "Setup did not complete. Your health-data folder was not changed.";
                Message(this, error.Message, "Setup needs attention");
                action.Enabled = true;
            }
        }

        private void Launch()
        {
            try
            {
                // Reads the state again, so this also works from the Open app button after a
                // failed launch.
                InstallState state = InstallerFiles.ReadState(root);
                if (state == null) throw new IOException("Install the C# app first.");
                // Starts the active executable directly, without the shell, with root as the
                // working folder. Disposing the Process releases only the handle, not the started
                // app.
                ProcessStartInfo start = new ProcessStartInfo(InstallerFiles.SafePath(root, state.ActiveExe));
                start.WorkingDirectory = root;
                start.UseShellExecute = false;
                using (Process process = Process.Start(start))
                {
                    if (process == null) throw new IOException("Windows did not start the production app.");
                }
                Close();
            }
            catch (Exception error)
            {
                open.Visible = true;
                Message(this, error.Message, "Could not open app");
            }
        }
    }
}
