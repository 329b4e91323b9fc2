/*
 * Drives local and encrypted cloud backups and issue reports from the main form. Automatic local
 * backups run from a ten-minute timer through AutomaticBackup.Run. Shared running flags keep them
 * from overlapping a save, synchronization or other backup, and they run at most once a day per
 * folder unless started manually. Cloud uploads are checked from a one-minute timer that limits
 * itself to an hourly check and uploads only when CloudBackupClient.Due agrees. The report dialog
 * screenshots a page, collects issue text and saves a package or e-mail draft locally.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm {
        /// <summary>
        /// Later calls return early once the timer exists, so only one timer ticks; the first run
        /// happens immediately rather than after ten minutes.
        /// </summary>
        private void StartAutomaticBackups() {
            if (automaticBackupTimer != null) return;
            // Checks every ten minutes; RunAutomaticBackup itself makes at most one set of copies a
            // day for a folder.
            automaticBackupTimer = new System.Windows.Forms.Timer { Interval = 600000 };
            automaticBackupTimer.Tick += delegate { RunAutomaticBackup(false); };
            automaticBackupTimer.Start();
            RunAutomaticBackup(false);
        }

        /// <summary>
        /// Manual runs ("Back up now") refresh today's copies and report the result; automatic runs
        /// make the day's copies once and report only through the status line.
        /// </summary>
        private void RunAutomaticBackup(bool manual) {
            // Timer ticks can arrive while the form is closing, so a disposed form does nothing.
            if (IsDisposed || Disposing) return;
            string folder = Setting("automaticBackupFolder", "");
            if (!Setting("automaticBackupEnabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase) || folder == "") {
                if (manual) AppDialog.Show(this, "Turn on automatic backups, choose a folder and Save Settings first.", "Automatic backups");
                UpdateAutomaticBackupStatus(); return;
            }
            // An automatic run is skipped once today's check has succeeded for this folder; a new
            // date or folder makes the next tick run again, and manual runs always proceed.
            if (!manual && automaticBackupDay == DateTime.Today && automaticBackupCheckedFolder == folder) return;
            // All background work shares these flags; a busy automatic run simply waits for the
            // next tick.
            if (automaticBackupRunning || cloudBackupRunning || cloudSyncRunning || environmentalRunning || environmentalBackfillRunning) {
                if (manual) AppDialog.Show(this, "Wait for the current save, synchronization or backup to finish.", "Automatic backups");
                return;
            }
            automaticBackupRunning = true; UpdateAutomaticBackupStatus();
            string message;
            try {
                AutomaticBackupResult result = AutomaticBackup.Run(store, folder, DateTime.Now, manual);
                // Day and folder are recorded only on success, so a failed automatic run is
                // retried on the next tick.
                automaticBackupDay = DateTime.Today; automaticBackupCheckedFolder = folder;
                // For example, 2 daily and 1 weekly copies pruned adds " (3 older copies removed)"
                // after the daily path; with nothing pruned the parenthesis is left out.
                message = "Automatic backup " + (result.DailyCreated || result.WeeklyCreated ? "created" : "already current") + ": " + result.DailyPath + (result.DailyPruned + result.WeeklyPruned > 0 ? " (" + (result.DailyPruned + result.WeeklyPruned) + " older copies removed)" : "") + ".";
            }
            catch (Exception exception) { message = "Automatic backup failed: " + exception.Message; }
            finally { automaticBackupRunning = false; }
            // The status is refreshed first to leave the running state, then overwritten with this
            // run's message.
            UpdateAutomaticBackupStatus();
            if (automaticBackupStatus != null && !automaticBackupStatus.IsDisposed) automaticBackupStatus.Text = message;
            if (manual) AppDialog.Show(this, message, "Automatic backups");
        }

        private void UpdateAutomaticBackupStatus() {
            if (automaticBackupStatus == null || automaticBackupStatus.IsDisposed) return;
            string folder = Setting("automaticBackupFolder", "");
            // The conditions are tested in order: off, no folder, running, not yet run in this
            // session, then the last day checked.
            automaticBackupStatus.Text = !Setting("automaticBackupEnabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase) ? "Automatic backups are off."
                : folder == "" ? "Choose a backup folder, then Save Settings."
                : automaticBackupRunning ? "Backing up…"
                : automaticBackupDay == DateTime.MinValue ? "No automatic backup has run since the app opened."
                : "Automatic backups checked " + automaticBackupDay.ToString("yyyy-MM-dd") + " in " + AutomaticBackup.ManagedFolder(folder) + ".";
        }

        private void BuildEncryptedBackupSettings(TableLayoutPanel stack) {
            FlowLayoutPanel section = SettingsSection(stack, "Encrypted Cloud Backup");
            section.Controls.Add(SettingsText("Optional paid service: a daily upload encrypted on this device with your recovery code. Sign in, review the price, enable, restore or delete from the Cloud Backup window."));
            section.Controls.Add(Button("Cloud Backup…", delegate { Run(ShowCloudBackup); }));
            encryptedBackupStatus = SettingsText("");
            section.Controls.Add(encryptedBackupStatus);
            UpdateEncryptedBackupStatus();
        }

        private void UpdateEncryptedBackupStatus() {
            if (encryptedBackupStatus == null || encryptedBackupStatus.IsDisposed) return;
            try {
                // A new client is created and disposed for each refresh; any error from it becomes
                // the status text.
                using (var client = new CloudBackupClient(store))
                    encryptedBackupStatus.Text = client.Account == "" ? "Cloud backup: no account signed in on this device."
                        : "Cloud backup account: " + client.SavedAccountEmail + ". Uploads " + (client.Enabled ? "enabled" : "paused") + ". Last upload (UTC): " + (client.LastSuccess == "" ? "none" : client.LastSuccess) + ".";
            }
            catch (Exception exception) { encryptedBackupStatus.Text = exception.Message; }
        }

        private void StartEncryptedBackups() {
            if (cloudBackupTimer != null) return;
            cloudBackupTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            cloudBackupTimer.Tick += async delegate {
                // The timer ticks every minute, but the next-attempt time lets a tick act at most
                // once an hour.
                if (IsDisposed || Disposing || DateTime.UtcNow < cloudBackupNextAttempt) return;
                // One check an hour; the upload itself happens once a day (CloudBackupClient.Due).
                cloudBackupNextAttempt = DateTime.UtcNow.AddHours(1);
                // Errors while checking Due are dropped; the next hourly check tries again.
                try { using (var client = new CloudBackupClient(store)) if (!client.Due()) return; }
                catch (Exception) { return; }
                // The upload runs with its own client inside EncryptedAction, and the status is
                // refreshed only when that call returns true.
                if (await EncryptedAction(delegate { using (var client = new CloudBackupClient(store)) client.Upload(); }, null, false)) UpdateEncryptedBackupStatus();
            };
            cloudBackupTimer.Start();
        }

        /// <summary>
        /// Adds "Report an issue" to a dialog once; it writes a report package (optionally with a
        /// screenshot of the dialog) or an unsent e-mail draft.
        /// </summary>
        private void AddBetaDialogReport(Form dialog) {
            // The Tag marks both the report dialog itself and an added link, so the report dialog
            // gets no link and no dialog gets two.
            if (Convert.ToString(dialog.Tag) == "BetaReport" || dialog.Controls.OfType<LinkLabel>().Any(link => Convert.ToString(link.Tag) == "BetaReport")) return;
            var report = new LinkLabel { Text = "Report an issue", Tag = "BetaReport", Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleRight, Height = Math.Max(26, dialog.Font.Height + 8), LinkColor = gold, ActiveLinkColor = Color.DeepSkyBlue, VisitedLinkColor = gold };
            report.LinkClicked += delegate { Run(delegate { ShowBetaReport(dialog); }); };
            dialog.Controls.Add(report);
        }

        private void ShowBetaReport(Form page) {
            byte[] screenshot = null;
            // Math.Max keeps the bitmap at least 1 by 1, since Bitmap rejects a zero width or
            // height.
            using (var bitmap = new Bitmap(Math.Max(1, page.Width), Math.Max(1, page.Height)))
            using (var png = new MemoryStream()) { page.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(png, ImageFormat.Png); screenshot = png.ToArray(); }
            using (var dialog = new Form { Text = "Report an issue", Tag = "BetaReport", Size = new Size(720, 680), StartPosition = FormStartPosition.CenterParent, Font = Font, AutoScaleMode = AutoScaleMode.None }) {
                var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; dialog.Controls.Add(scroll);
                var body = Flow(true); body.Dock = DockStyle.Top; scroll.Controls.Add(body);
                var fields = new EntryFields(body);
                foreach (var input in new[] { fields.Text("Title", "Issue title"), fields.Text("Actual", "What happened", true), fields.Text("Expected", "Expected result", true), fields.Text("Steps", "Steps to reproduce", true) }) input.Width = 620;
                var attach = new CheckBox { Text = "Include a screenshot of \"" + page.Text + "\" (it may show health data)", AutoSize = true, Margin = new Padding(4, 8, 4, 8) };
                body.Controls.Add(attach);
                body.Controls.Add(new Label { Text = "Nothing is sent. Save a report package or an unsent e-mail draft, then send it yourself.", AutoSize = true, MaximumSize = new Size(620, 0) });
                // Built when saving, so the text reflects the fields' current values and the time
                // of saving.
                Func<string> text = () => BetaReport.Text(fields.Value("Title"), page.Text, fields.Value("Expected"), fields.Value("Actual"), fields.Value("Steps"), DateTime.UtcNow);
                // A failure to build the diagnostic report does not block the package; null is
                // passed in its place.
                Func<string, byte[]> package = reportText => { string debug; try { debug = DiagnosticReport(); } catch (Exception) { debug = null; } return BetaReport.Package(reportText, debug, attach.Checked ? screenshot : null); };
                // Content is built before the file dialog opens, so a build error appears before a
                // file is chosen; cancelling the file dialog keeps the report dialog open, while a
                // completed save closes it.
                Action<string, string, Func<byte[]>> save = (filter, name, bytes) => {
                    byte[] content = bytes();
                    using (var target = new SaveFileDialog { Filter = filter, FileName = name + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss"), AddExtension = true }) {
                        if (target.ShowDialog(dialog) != DialogResult.OK) return;
                        BetaReport.Write(target.FileName, content);
                        status.Text = "Issue report saved: " + target.FileName;
                        dialog.Close();
                    }
                };
                var footer = Footer(dialog);
                var savePackage = Button("Save report package", () => Run(() => save("Report package (*.zip)|*.zip", "DailyMedsVitals-Issue", () => package(text()))));
                savePackage.Tag = "Primary"; footer.Controls.Add(savePackage);
                // The draft embeds the report text and a package built from that same text, so
                // both describe one moment.
                footer.Controls.Add(Button("Save e-mail draft", () => Run(() => save("E-mail draft (*.eml)|*.eml", "DailyMedsVitals-Issue", () => { string reportText = text(); return Encoding.UTF8.GetBytes(BetaReport.EmailDraft(fields.Value("Title"), reportText, package(reportText))); }))));
                footer.Controls.Add(Button("Cancel", () => dialog.Close()));
                ThemeControl(dialog);
                dialog.ShowDialog(page);
            }
        }
    }
}
