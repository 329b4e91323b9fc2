/*
 * Builds the main form's Settings tab and the dialogs it opens: weight-tracking days, read-only
 * diagnostics, and complete backup creation and restore. BuildSettings stacks one section per row
 * with SettingsSection, and each control starts from a stored value read through Setting with a
 * default. The theme, unit, font, reminder, environmental and automatic-backup choices stay in
 * controls and captured local variables until Save Settings. Save Settings validates them, copies
 * them into the shared settings dictionary and writes settings.json through store. Restore
 * replaces the stored data, re-reads settings, disposes the tab's contents and calls BuildSettings
 * again so every control reflects the restored values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Opens a modal dialog listing the seven weekdays, pre-checked from WeightDays(). Save
        /// days writes weightDays and weightDaysSetupVersion to settings.json straight away,
        /// without waiting for Save Settings, and then calls UpdateTrackerVisibility so the Enter
        /// Vitals layout follows the new days.
        /// </summary>
        private void ShowWeightDays()
        {
            using (Form d = new Form()
            {
                Text = "Weight tracking days",
                Size = new Size(520, 460),
                MinimumSize = new Size(420, 330),
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi,
                Font = Font
            })
            {
                // Three rows: the description and the footer size to their content, and the
                // checked list takes all the remaining height, so resizing the dialog only
                // stretches the list.
                TableLayoutPanel outer = new TableLayoutPanel()
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                d.Controls.Add(outer);

                Label description = new Label()
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    Text = "Choose each day when Weight should appear on Enter Vitals. Earlier history is unchanged.",
                    Padding = new Padding(12),
                    Margin = new Padding(0)
                };
                outer.Controls.Add(description, 0, 0);

                CheckedListBox days = new CheckedListBox()
                {
                    Dock = DockStyle.Fill,
                    CheckOnClick = true,
                    IntegralHeight = false,
                    Margin = new Padding(0)
                };
                // Contains compares exact strings, so a stored day is pre-checked only when it
                // matches one of the English names below exactly; a stored "monday" would leave
                // Monday unchecked.
                string[] sequence = WeightDays();
                // The list is always shown Sunday first, and CheckedItems returns the checked days
                // in this same order, so the saved array is Sunday-first whatever order the user
                // clicked them in.
                foreach (string day in new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" })
                    days.Items.Add(day, sequence.Contains(day));
                outer.Controls.Add(days, 0, 1);

                FlowLayoutPanel footer = Flow(false);
                footer.Dock = DockStyle.Fill;
                footer.AutoSize = true;
                footer.Margin = new Padding(0);
                footer.Padding = new Padding(12, 8, 12, 8);
                footer.Controls.Add(Button("Save days", delegate ()
                {
                    Run(delegate ()
                    {
                        // With no day checked this saves an empty array rather than removing the
                        // key.
                        settings["weightDays"] = days.CheckedItems.Cast<string>().ToArray();
                        settings["weightDaysSetupVersion"] = 1;
                        // Steps run in sequence, so if the write throws, the visibility update,
                        // the status text and the close are all skipped and the dialog stays open.
                        store.Write("settings.json", settings);
                        UpdateTrackerVisibility();
                        status.Text = "Weight tracking days saved.";
                        d.DialogResult = DialogResult.OK;
                        d.Close();
                    });
                }));
                // Cancel closes without touching settings, so the previously saved days remain in
                // force.
                footer.Controls.Add(Button("Cancel", delegate () { d.Close(); }));
                outer.Controls.Add(footer, 0, 2);

                ThemeControl(d);
                d.ShowDialog(this);
            }
        }
        /// <summary>
        /// Collects the record counts for history, medications and the history audit, adds the OS
        /// and runtime versions, the window's client size, its DPI and its font size, and passes
        /// them all to BetaReport.Debug for formatting. A failed store read is not caught here; it
        /// propagates to the caller.
        /// </summary>
        private string DiagnosticReport()
        {
            int h = store.History().Count;
            int m = store.Objects("medications.json").Count;
            int a = store.HistoryAudit().Count;
            return BetaReport.Debug(Environment.OSVersion.VersionString, Environment.Version.ToString(), h, m, a, ClientSize.Width, ClientSize.Height, DeviceDpi, Font.SizeInPoints);
        }
        private void ShowDiagnostics()
        {
            using (Form d = new Form()
            {
                Text = "Diagnostics — read-only",
                Size = new Size(760, 560),
                MinimumSize = new Size(550, 400),
                StartPosition = FormStartPosition.CenterParent,
                Font = Font,
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                string report;
                // Any failure while building the report is replaced by a fixed message, so the
                // dialog still opens and shows text even when a data file cannot be read.
                try { report = DiagnosticReport(); }
                catch (Exception) { report = "Diagnostics could not read one or more local data files. No changes were made."; }
                TextBox text = new TextBox()
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Text = report,
                    Tag = "DarkReadOnly"
                };
                d.Controls.Add(text);
                FlowLayoutPanel footer = Footer(d);
                footer.Controls.Add(Button("Copy Diagnostics", delegate ()
                {
                    // Copies whatever the text box holds, which is either the report or the
                    // fallback message.
                    Run(delegate () { Clipboard.SetText(text.Text); });
                }));
                footer.Controls.Add(Button("Export Diagnostics", delegate ()
                {
                    Run(delegate ()
                    {
                        using (SaveFileDialog save = new SaveFileDialog())
                        {
                            save.Title = "Export diagnostics";
                            save.Filter = "Text files (*.txt)|*.txt";
                            // The suggested file name is fixed and contains no date, so repeated
                            // exports to the same folder offer the same name.
                            save.FileName = "DailyMedsVitals-Diagnostics-0.1.76.txt";
                            // Nothing is written unless the user confirms; File.WriteAllText
                            // replaces any existing file of that name.
                            if (save.ShowDialog(d) == DialogResult.OK) File.WriteAllText(save.FileName, text.Text);
                        }
                    });
                }));
                footer.Controls.Add(Button("Close", delegate () { d.Close(); }));
                ThemeControl(d);
                d.ShowDialog(this);
            }
        }
        private void CreateCompleteBackup()
        {
            // Refuses while either cloud flag is set. The exception text is what the wrapping Run
            // call receives.
            if (cloudSyncRunning || cloudBackupRunning) throw new Exception("Wait for synchronization to finish before creating a backup.");
            using (SaveFileDialog save = new SaveFileDialog()
            {
                Title = "Create Complete Backup",
                Filter = "Complete backup (*.zip)|*.zip",
                DefaultExt = "zip",
                AddExtension = true,
                FileName = "DailyMedsVitals-CSharp-Backup-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".zip"
            })
            {
                // Cancelling the dialog returns quietly without creating anything.
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // Checked again because synchronization can start while the modal save dialog is
                // open.
                if (cloudSyncRunning || cloudBackupRunning) throw new Exception("Wait for synchronization to finish before creating a backup.");
                CompleteBackup.Create(store, save.FileName);
                AppDialog.Show(this, "Complete backup created and verified. It contains readable health data; keep it private. Login credentials are excluded.", "Backup saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Reads the chosen archive into a snapshot first, so the confirmation can show its counts
        /// and a damaged file throws before any local data changes. It then restores through
        /// CompleteBackup.Restore and rebuilds every part of the form that depends on the restored
        /// data.
        /// </summary>
        private void RestoreCompleteBackup()
        {
            if (cloudSyncRunning || cloudBackupRunning) throw new Exception("Wait for synchronization to finish before restoring a backup.");
            using (OpenFileDialog open = new OpenFileDialog()
            {
                Title = "Restore Complete Backup",
                Filter = "Complete backup (*.zip)|*.zip"
            })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                BackupSnapshot snapshot = CompleteBackup.Read(open.FileName);
                // The counts come from the snapshot arrays. For example, 120 history entries, 4
                // medications and 30 audit actions appear in the message as 120, 4 and 30.
                if (!Confirm("Restore this C# complete backup? It contains " + snapshot.History.Length + " history record(s), " + snapshot.Medications.Length + " medication(s), and " + snapshot.Audit.Length + " audit action(s).\n\nThis replaces local C# history, medications and preferences, and clears unsaved entry forms. Only this application data folder is replaced. Other installations are unchanged. Create a current backup first if needed.")) return;
                // The flags are rechecked after the confirmation because synchronization may have
                // started while it was showing.
                if (cloudSyncRunning || cloudBackupRunning) throw new Exception("Synchronization started while the dialog was open. Wait for it to finish, then restore again.");
                CompleteBackup.Restore(store, snapshot, null);
                // The in-memory dictionary still holds the pre-restore preferences, so it is
                // re-read before any Setting call builds controls from it.
                settings = store.Read("settings.json", new Dictionary<string, object>()) as Dictionary<string, object>;
                ReloadData();
                // Disposing a child removes it from Controls, so the count drops on each pass and
                // the loop ends once the tab is empty. Without this loop, BuildSettings would add
                // a second wrap panel beside the old one.
                while (settingsTab.Controls.Count > 0)
                    settingsTab.Controls[0].Dispose();
                BuildSettings();
                // ClearVitals empties the entry forms, as the confirmation text promised, before
                // the single-entry type list and fields are rebuilt from the restored data.
                ClearVitals();
                RebuildSingleTypeList();
                BuildSingleFields();
                // Theme is applied after all rebuilding so the newly created controls are styled
                // too.
                ApplyTheme();
                RefreshAll();
                UpdateCloudStatus();
                AppDialog.Show(this, "Local backup restored. Review the restored data.", "Restore completed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Adds a titled group box as a new auto-sized row at the bottom of stack and returns its
        /// top-down content panel for the caller to fill. Whenever the box's size or font changes,
        /// or a control is added, it re-fits labels, button rows and text boxes to the box's inner
        /// width.
        /// </summary>
        private FlowLayoutPanel SettingsSection(TableLayoutPanel stack, string title)
        {
            GoldGroupBox group = new GoldGroupBox()
            {
                Text = title,
                Tag = "SettingsSection",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 12),
                Padding = new Padding(12, 8, 12, 10)
            };
            FlowLayoutPanel content = new FlowLayoutPanel()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Tag = "SettingsSurface"
            };
            group.Controls.Add(content);
            // RowCount++ yields the old count, so starting from 0 the first section lands in row 0
            // and the third in row 2, while RowCount always stays one past the last used row.
            int row = stack.RowCount++;
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(group, 0, row);

            // Resizing children inside fit can raise the group's SizeChanged again; this flag
            // makes such nested calls return at once instead of recursing.
            bool fitting = false;
            EventHandler fit = delegate (object sender, EventArgs e)
            {
                if (fitting || group.IsDisposed) return;
                fitting = true;
                try
                {
                    // The fixed padding is reapplied before measuring, so the width below is
                    // always computed with the same 24-pixel horizontal inset.
                    group.Padding = new Padding(12, 8, 12, 10);
                    // The inner width has a floor of 180 pixels. A client width of 500 gives 476,
                    // and a client width of 150 gives 180 rather than 126.
                    int width = Math.Max(180, group.ClientSize.Width - group.Padding.Horizontal);
                    foreach (Control item in content.Controls)
                    {
                        // A maximum height of 0 leaves height unlimited, so auto-sized labels wrap
                        // at this width and grow taller instead of widening the section.
                        if (item is Label) item.MaximumSize = new Size(width, 0);
                        FlowLayoutPanel buttonRow = item as FlowLayoutPanel;
                        if (buttonRow != null)
                        {
                            // Setting both the minimum and maximum to the same width fixes the
                            // row's width, so a flow row of buttons wraps onto further lines when
                            // the buttons do not fit.
                            buttonRow.MaximumSize = new Size(width, 0);
                            buttonRow.MinimumSize = new Size(width, 0);
                            buttonRow.Width = width;
                        }
                        // Only labels, flow rows and text boxes are fitted; check boxes and other
                        // controls keep their own size.
                        if (item is TextBox) item.Width = width;
                    }
                }
                finally { fitting = false; }
            };
            group.SizeChanged += fit;
            group.FontChanged += fit;
            // Each control added later is fitted immediately, so sections never need to call fit
            // themselves.
            content.ControlAdded += delegate (object sender, ControlEventArgs e) { fit(null, EventArgs.Empty); };
            return content;
        }

        /// <summary>
        /// Creates an auto-sized label tagged SettingsText; its wrapping width is set by the
        /// enclosing section's fit handler when it is added.
        /// </summary>
        private Label SettingsText(string text)
        {
            return new Label()
            {
                Text = text,
                AutoSize = true,
                Tag = "SettingsText",
                Margin = new Padding(4, 2, 4, 6)
            };
        }

        /// <summary>
        /// Fills settingsTab with a scrolling column of sections, in the order they are created
        /// here. The Save Settings button goes into a footer attached to the tab itself, so it
        /// stays visible outside the scrolling area.
        /// </summary>
        private void BuildSettings()
        {
            Panel settingsWrap = new Panel()
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18, 16, 18, 4)
            };
            settingsTab.Controls.Add(settingsWrap);

            TableLayoutPanel stack = new TableLayoutPanel()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settingsWrap.Controls.Add(stack);

            // These two run first, so their sections sit at the top of the stack above Appearance.
            BuildCustomerPrivacySettings(stack);
            BuildLicenseSettingsPreview(stack);

            // Appearance
            FlowLayoutPanel appearance = SettingsSection(stack, "Appearance");
            FlowLayoutPanel themeRow = Flow(false);
            themeRow.Padding = new Padding(0);
            themeRow.Margin = new Padding(0);
            // All four radio buttons share one container, so they are mutually exclusive. Tag
            // carries the value that Save stores. If the stored theme matches no option, none
            // starts checked and Save's First call throws until one is picked.
            foreach (string option in new[] { "Dark", "Black Background", "Light", "Follow system" })
                themeRow.Controls.Add(new RadioButton()
                {
                    Text = option,
                    Tag = option,
                    AutoSize = true,
                    Checked = Setting("theme", "Black Background") == option,
                    Margin = new Padding(4, 4, 22, 4)
                });
            appearance.Controls.Add(themeRow);

            FlowLayoutPanel measurement = SettingsSection(stack, "Vitals and Units");
            FlowLayoutPanel unitRow = Flow(false);
            unitRow.Padding = new Padding(0);
            unitRow.Margin = new Padding(0);
            // Exactly one unit button starts checked because the two Checked values are opposites
            // of MetricUnits. Its Tag, "U.S." or "Metric", is what Save passes to
            // ApplyMeasurementChoice.
            unitRow.Controls.Add(new RadioButton()
            {
                Text = "US / Imperial",
                Tag = "U.S.",
                AutoSize = true,
                Checked = !MetricUnits,
                Margin = new Padding(4, 4, 26, 4)
            });
            unitRow.Controls.Add(new RadioButton()
            {
                Text = "Metric (SI)",
                Tag = "Metric",
                AutoSize = true,
                Checked = MetricUnits,
                Margin = new Padding(4, 4, 26, 4)
            });
            measurement.Controls.Add(unitRow);
            measurement.Controls.Add(SettingsText("U.S.: °F, lb, miles, mg/dL. Metric: °C, kg, km, mmol/L. Blood pressure remains mmHg."));

            FlowLayoutPanel font = SettingsSection(stack, "Font Size");
            FlowLayoutPanel row = Flow(false);
            row.Padding = new Padding(0);
            row.Margin = new Padding(0);
            Label fontText = SettingsText("App text size");
            fontText.Margin = new Padding(4, 9, 14, 4);
            row.Controls.Add(fontText);
            ComboBox size = new ComboBox()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240,
                Tag = "SettingsInput",
                Margin = new Padding(4)
            };
            // Keys are invariant digit strings compared against the stored text, and only the 16
            // entry gets the "Maximum" prefix.
            foreach (int value in new[] { 9, 10, 11, 12, 14, 16 })
            {
                Choice choice = new Choice(value.ToString(CultureInfo.InvariantCulture), (value == 16 ? "Maximum — " : "") + value + " pt");
                size.Items.Add(choice);
                if (choice.Key == Setting("fontSize", "11")) size.SelectedItem = choice;
            }
            // Index 2 is the 11 pt entry, the same as the default, so an unlisted stored value
            // such as "13" falls back to 11 pt.
            if (size.SelectedIndex < 0) size.SelectedIndex = 2;
            row.Controls.Add(size);
            font.Controls.Add(row);

            FlowLayoutPanel general = SettingsSection(stack, "Reminders");
            CheckBox remindersEnabled = new CheckBox()
            {
                Text = "Reminders enabled",
                AutoSize = true,
                Checked = Setting("reminders", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
                Margin = new Padding(4)
            };
            general.Controls.Add(remindersEnabled);
            general.Controls.Add(SettingsText("Show outstanding daily items and Today / Pending while the app is open. This does not schedule Windows notifications. Save Settings applies changes."));

            FlowLayoutPanel env = SettingsSection(stack, "Environmental Data (Optional)");
            CheckBox environmentEnabled = new CheckBox()
            {
                Text = "Include environmental data with vitals",
                AutoSize = true,
                Checked = Setting("environmentEnabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase),
                Margin = new Padding(4)
            };
            env.Controls.Add(environmentEnabled);
            CheckBox backfillEnabled = new CheckBox()
            {
                Text = "Automatically retry missing environmental data",
                AutoSize = true,
                Checked = Setting("environmentBackfillEnabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
                Margin = new Padding(4)
            };
            env.Controls.Add(backfillEnabled);
            env.Controls.Add(SettingsText("While open: retry one due entry at a time, at least 6 hours apart, up to 3 background attempts within 7 days. Only entries with their original saved location/time zone qualify. Recovered readings are audited corrections. Check missing data now bypasses the automatic wait and attempt cap; each click checks one entry."));
            env.Controls.Add(Button("Check missing data now", delegate () { RunEnvironmentalBackfill(true); }));
            // The field is pointed at the label built in this pass, so status updates reach the
            // current tab even after a restore rebuilds it.
            environmentalBackfillStatus = SettingsText("");
            env.Controls.Add(environmentalBackfillStatus);
            UpdateEnvironmentalBackfillStatus();
            // This local is captured by the Set location, Test connection and Save handlers. Set
            // location switches it to true, and Save both checks it and stores it.
            bool environmentConfigured = Setting("environmentLocationConfigured", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            // The same instance is passed to ConfigureWeatherLocation, used to redraw the label,
            // copied for the connection test and read by Save, so all four see one shared
            // location.
            EnvironmentalLocation environmentLocation = SavedEnvironmentalLocation();
            Label environmentLabel = SettingsText(environmentConfigured ? EnvironmentalLocationText(environmentLocation) : "Location not set. Choose Set location (town or ZIP) before enabling environmental data.");
            env.Controls.Add(environmentLabel);
            FlowLayoutPanel envButtons = Flow(false);
            envButtons.Padding = new Padding(0);
            envButtons.Controls.Add(Button("Set location (town or ZIP)", delegate ()
            {
                Run(delegate ()
                {
                    if (ConfigureWeatherLocation(environmentLocation, environmentConfigured))
                    {
                        environmentConfigured = true;
                        environmentLabel.Text = EnvironmentalLocationText(environmentLocation);
                    }
                });
            }));
            envButtons.Controls.Add(Button("Test connection", delegate ()
            {
                Run(delegate ()
                {
                    // Testing is refused until a location has been configured, whether it was
                    // stored earlier or set in this session.
                    if (!environmentConfigured) throw new Exception("Set location first.");
                    // The test gets a fresh object holding only the latitude, longitude and time
                    // zone; the label is not copied.
                    TestEnvironmentalData(new EnvironmentalLocation() { Latitude = environmentLocation.Latitude, Longitude = environmentLocation.Longitude, TimeZoneId = environmentLocation.TimeZoneId });
                });
            }));
            env.Controls.Add(envButtons);
            env.Controls.Add(SettingsText("Optional NOAA / NWS observations use a nearby station within 100 km. Coordinates and dates are sent; health readings and notes are not. History refreshes hourly while this app is open and enabled, with a rolling 10-day local cache. Recent service history is collected immediately; gaps may remain when the app is closed. Missing fields stay Unavailable, never zero. Pressure uses mean sea level only. Save Settings applies changes. Test connection requests data even when disabled."));
            env.Controls.Add(SettingsText("Space weather: NOAA SWPC observed Kp. Recorded weather includes its source, station and observation times. Rebuildable weather cache is excluded from Complete Backup; readings already saved in health records remain included. Legacy Open-Meteo records retain CC BY 4.0 attribution."));

            FlowLayoutPanel tracking = SettingsSection(stack, "Tracking and Triggers");
            FlowLayoutPanel trackingButtons = Flow(false);
            trackingButtons.Padding = new Padding(0);
            trackingButtons.Margin = new Padding(0);
            trackingButtons.Controls.Add(Button("Choose trackers and order", delegate () { ShowTrackerSetup(); }));
            trackingButtons.Controls.Add(Button("Weight tracking days", delegate () { ShowWeightDays(); }));
            // Only the clinician-trigger dialog is routed through Run; the other two dialogs are
            // opened directly.
            trackingButtons.Controls.Add(Button("Clinician-Set Triggers", delegate () { Run(ShowClinicianTriggers); }));
            tracking.Controls.Add(trackingButtons);

            FlowLayoutPanel cloudSection = SettingsSection(stack, "Cloud Sync");
            cloudSection.Controls.Add(SettingsText("Automatic cloud synchronization is not provided. Encrypted cloud backup is an optional separate service."));
            // The encrypted-backup builder adds its own sections to the same stack, so they appear
            // directly after Cloud Sync.
            BuildEncryptedBackupSettings(stack);

            FlowLayoutPanel backup = SettingsSection(stack, "Backup and Restore");
            FlowLayoutPanel backupButtons = Flow(false);
            backupButtons.Padding = new Padding(0);
            backupButtons.Margin = new Padding(0);
            Button createBackup = Button("Create Complete Backup", delegate () { Run(CreateCompleteBackup); });
            createBackup.Tag = "Primary";
            backupButtons.Controls.Add(createBackup);
            backupButtons.Controls.Add(Button("Restore Complete Backup", delegate () { Run(RestoreCompleteBackup); }));
            backup.Controls.Add(backupButtons);
            backup.Controls.Add(SettingsText("Backups include health records, medications, preferences and the audit trail. They exclude Firebase credentials and sign-in tokens."));

            FlowLayoutPanel automaticBackup = SettingsSection(stack, "Automatic Backups");
            CheckBox backupEnabled = new CheckBox()
            {
                Text = "Automatic backups enabled",
                AutoSize = true,
                Checked = Setting("automaticBackupEnabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase),
                Margin = new Padding(4)
            };
            automaticBackup.Controls.Add(backupEnabled);
            automaticBackup.Controls.Add(SettingsText("Keep 14 daily and 8 weekly copies. Backups run while the app is open; Back up now refreshes today's copies. Save Settings applies changes."));
            // Held only in this local and the label until Save Settings writes it; an empty string
            // shows as "not selected".
            string backupFolder = Setting("automaticBackupFolder", "");
            Label folderLabel = SettingsText("Folder: " + (backupFolder == "" ? "not selected" : backupFolder));
            automaticBackup.Controls.Add(folderLabel);
            FlowLayoutPanel backupFolderButtons = Flow(false);
            backupFolderButtons.Padding = new Padding(0);
            backupFolderButtons.Margin = new Padding(0);
            backupFolderButtons.Controls.Add(Button("Choose folder", delegate ()
            {
                Run(delegate ()
                {
                    using (FolderBrowserDialog folder = new FolderBrowserDialog()
                    {
                        Description = "Choose an automatic-backup folder outside the live C# data folder",
                        SelectedPath = backupFolder,
                        ShowNewFolderButton = true
                    })
                    {
                        if (folder.ShowDialog(this) != DialogResult.OK) return;
                        // Validation comes before the assignment, so a rejected folder throws and
                        // the previous folder and label are left unchanged.
                        AutomaticBackup.ValidateFolder(store, folder.SelectedPath);
                        backupFolder = folder.SelectedPath;
                        folderLabel.Text = "Folder: " + backupFolder;
                    }
                });
            }));
            backupFolderButtons.Controls.Add(Button("Open folder", delegate ()
            {
                Run(delegate ()
                {
                    AutomaticBackup.ValidateFolder(store, backupFolder);
                    // The folder opened in Explorer is the managed folder derived from the chosen
                    // one. CreateDirectory does nothing if it already exists, so Explorer always
                    // gets a path that exists.
                    string managed = AutomaticBackup.ManagedFolder(backupFolder);
                    Directory.CreateDirectory(managed);
                    Process.Start("explorer.exe", managed);
                });
            }));
            // Passes true here, while Save Settings calls the same method with false.
            backupFolderButtons.Controls.Add(Button("Back up now", delegate () { RunAutomaticBackup(true); }));
            automaticBackup.Controls.Add(backupFolderButtons);
            automaticBackupStatus = SettingsText("");
            automaticBackup.Controls.Add(automaticBackupStatus);
            UpdateAutomaticBackupStatus();


            // Local data
            FlowLayoutPanel data = SettingsSection(stack, "Local Data and Diagnostics");
            FlowLayoutPanel dataButtons = Flow(false);
            dataButtons.Padding = new Padding(0);
            dataButtons.Margin = new Padding(0);
            dataButtons.Controls.Add(Button("Open data folder", delegate ()
            {
                Run(delegate ()
                {
                    // The data folder is created first if it does not exist yet, so Explorer
                    // always opens a real path.
                    Directory.CreateDirectory(store.DirectoryPath);
                    Process.Start("explorer.exe", store.DirectoryPath);
                });
            }));
            dataButtons.Controls.Add(Button("Diagnostics (read-only)", delegate () { ShowDiagnostics(); }));
            data.Controls.Add(dataButtons);
            data.Controls.Add(SettingsText("Data folder: " + store.DirectoryPath));
            FlowLayoutPanel bottom = Footer(settingsTab);
            Button save = Button("Save Settings", delegate ()
            {
                Run(delegate ()
                {
                    // All validation runs before the first assignment, so a throw here leaves the
                    // settings dictionary and settings.json unchanged. The folder is validated
                    // only when automatic backups are enabled, and the location only when
                    // environmental data is enabled.
                    if (backupEnabled.Checked) AutomaticBackup.ValidateFolder(store, backupFolder);
                    if (environmentEnabled.Checked)
                    {
                        if (!environmentConfigured) throw new Exception("Set your environmental location before enabling retrieval.");
                        environmentLocation.Validate();
                    }
                    // First throws when no radio button in the row is checked, which also stops
                    // the save before anything is stored.
                    RadioButton unitChoice = unitRow.Controls.OfType<RadioButton>().First(delegate (RadioButton item) { return item.Checked; });
                    RadioButton themeChoice = themeRow.Controls.OfType<RadioButton>().First(delegate (RadioButton item) { return item.Checked; });
                    ApplyMeasurementChoice(Convert.ToString(unitChoice.Tag));
                    settings["theme"] = Convert.ToString(themeChoice.Tag);
                    // The font size is stored as an integer, while the form read it back as text
                    // through Setting.
                    settings["fontSize"] = int.Parse(((Choice)size.SelectedItem).Key);
                    // Always stored as false, so automatic cloud sync stays off after every save.
                    settings["cloudAutomaticSync"] = false;
                    settings["automaticBackupEnabled"] = backupEnabled.Checked;
                    settings["automaticBackupFolder"] = backupFolder;
                    settings["reminders"] = remindersEnabled.Checked;
                    settings["environmentEnabled"] = environmentEnabled.Checked;
                    settings["environmentLocationConfigured"] = environmentConfigured;
                    settings["environmentBackfillEnabled"] = backfillEnabled.Checked;
                    // Invariant formatting keeps a decimal point whatever the system culture, so
                    // 40.5 is stored as "40.5" and never as "40,5".
                    settings["environmentLatitude"] = environmentLocation.Latitude.ToString(CultureInfo.InvariantCulture);
                    settings["environmentLongitude"] = environmentLocation.Longitude.ToString(CultureInfo.InvariantCulture);
                    settings["environmentTimeZone"] = environmentLocation.TimeZoneId;
                    settings["environmentLocationName"] = environmentLocation.Label;
                    // One write after every key is set. The follow-up steps then reapply the
                    // theme, refresh Today and the cloud status, update the status text, and run
                    // the automatic backup and backfill status.
                    store.Write("settings.json", settings);
                    ApplyTheme();
                    RefreshToday();
                    UpdateCloudStatus();
                    ScheduleAutomaticCloudSync();
                    status.Text = "Settings saved.";
                    RunAutomaticBackup(false);
                    UpdateEnvironmentalBackfillStatus();
                });
            });
            save.Tag = "Primary";
            // A fixed minimum keeps the primary button large even when the footer is narrow.
            save.MinimumSize = new Size(340, 44);
            bottom.Controls.Add(save);
            UpdateCloudStatus();
        }

        /// <summary>
        /// Returns UpdatedAt as a long, or 0 when the dictionary is null, the key is missing, the
        /// value is null, or its invariant text does not parse as a whole number. A stored 12.0
        /// double becomes "12" and returns 12, while 12.5 becomes "12.5" and returns 0.
        /// </summary>
        private static long AuditUpdatedAt(Dictionary<string, object> action)
        {
            object value;
            if (action == null || !action.TryGetValue("UpdatedAt", out value) || value == null) return 0;
            long result;
            if (!long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result)) return 0;
            return result;
        }
        /// <summary>
        /// Has an empty body, so the calls made after saving, restoring and building settings do
        /// nothing.
        /// </summary>
        private void UpdateCloudStatus()
        {
        }
        private void ScheduleAutomaticCloudSync()
        {
        }
        /// <summary>
        /// Starts no synchronization; it only shows a notice when showResult is true and otherwise
        /// returns without doing anything.
        /// </summary>
        private void RunCloudSyncAsync(bool showResult)
        {
            if (showResult) AppDialog.Show(this, "Automatic cloud synchronization is not provided.", "Cloud sync", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
    }
}
