/*
 * Builds the main window and several of its features: optional environmental data attached to
 * vitals entries, weekly scheduled injections, license status and background refresh, a dark title
 * bar, and small control factories. The constructor reads settings from the local store, recovers
 * the journal and reloads data before it runs the one-time injection tracker migration. It then
 * creates the tabs in a fixed order and builds each one before theming and refreshing them.
 * Background work starts only in Shown, once the window exists. The environmentalRunning flag is
 * shared by the environmental check, the environmental save and FormClosing, which refuses to
 * close while it or cloudBackupRunning is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Formats a location for display, and the Place line appears only when Label is non-empty.
        /// Coordinates use invariant culture with up to seven decimals, so 45.5 prints as 45.5 and
        /// 45.12345678 rounds to 45.1234568, never with a comma as the decimal separator.
        /// </summary>
        private static string EnvironmentalLocationText(EnvironmentalLocation location)
        {
            return (location.Label == "" ? "" : "Place: " + location.Label + Environment.NewLine) + "Location: " + location.Latitude.ToString("0.#######", CultureInfo.InvariantCulture) + ", " + location.Longitude.ToString("0.#######", CultureInfo.InvariantCulture) + Environment.NewLine + "Entry time zone: " + location.TimeZoneId;
        }
        /// <summary>
        /// Checks the environmental services without saving anything. Because the method is async
        /// void, every failure has to be caught here.
        /// </summary>
        private async void TestEnvironmentalData(EnvironmentalLocation location)
        {
            // This re-entry guard is shared with SaveVitalsWithEnvironment, so a second click
            // while any environmental operation runs is ignored without feedback.
            if (environmentalRunning) return;
            environmentalRunning = true;
            // Disabling the whole tab control blocks further entries until the finally block
            // enables it again.
            tabs.Enabled = false;
            status.Text = "Checking environmental services…";
            try
            {
                // Validation and the time zone lookup both throw on bad input, and those
                // exceptions reach the catch below and appear as a dialog.
                location.Validate();
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(location.TimeZoneId);
                DateTime utc = DateTime.UtcNow;
                // The local time comes from the entry's own time zone rather than the machine's,
                // and the same UTC instant is passed alongside it. The first boolean here is true,
                // where the save path passes false.
                EnvironmentalResult result = await EnvironmentalData.Fetch(location, TimeZoneInfo.ConvertTimeFromUtc(utc, zone), utc, null, store, "", true, true);
                // The form may have closed during the await, so every UI update after it is
                // guarded against a disposed form.
                if (!IsDisposed && !Disposing)
                {
                    status.Text = result.Summary;
                    AppDialog.Show(this, result.Summary + Environment.NewLine + "No health entry was created." + Environment.NewLine + "Sources: NOAA / National Weather Service; NOAA SWPC. Nearby-station observations may differ from your location.", "Environmental connection check");
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed && !Disposing) AppDialog.Show(this, exception.Message, "Environmental connection check");
            }
            finally
            {
                // The flag is cleared in finally so a failed fetch never leaves it set and
                // blocking later saves.
                environmentalRunning = false;
                if (!IsDisposed && !Disposing) tabs.Enabled = true;
            }
        }
        /// <summary>
        /// Saves a vitals entry and can append environmental fields first. When the
        /// environmentEnabled setting is anything other than true (case-insensitive), the entry is
        /// saved synchronously through Run and no fetch is made.
        /// </summary>
        private async void SaveVitalsWithEnvironment(string raw, DateTime when)
        {
            // A save requested while an environmental fetch is running is dropped without
            // feedback, so the entry stays in the form.
            if (environmentalRunning) return;
            if (!Setting("environmentEnabled", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                // The vitals fields are cleared only when Save reports success, so a rejected
                // entry keeps its input.
                Run(() => { if (Save(raw)) ClearVitals(); });
                return;
            }
            environmentalRunning = true;
            tabs.Enabled = false;
            status.Text = "Retrieving optional environmental data…";
            try
            {
                EnvironmentalLocation location = null;
                EnvironmentalResult result;
                // The inner try isolates environmental failure: a missing saved location or a
                // failed fetch yields a default result instead of blocking the health entry from
                // being saved.
                try
                {
                    location = SavedEnvironmentalLocation();
                    result = await EnvironmentalData.Fetch(location, when, DateTime.UtcNow, null, store, "", false, true);
                }
                catch (Exception)
                {
                    // The entry is still saved, with whatever a default EnvironmentalResult
                    // contributes as suffix and summary.
                    result = new EnvironmentalResult();
                }
                // If the window closed during the fetch, the entry is not saved at all.
                if (IsDisposed || Disposing) return;
                raw += result.Suffix;
                // location stays null only when SavedEnvironmentalLocation threw, so the location
                // and time zone fields are added whenever a location was read, even if the fetch
                // afterwards failed. Invariant culture keeps the stored text, for example
                // 45.5,-122.6, independent of the user's locale, and each value is encoded before
                // being joined with the slash-separated markers.
                if (location != null) raw += "/EnvironmentLocation:" + Record.Encode(location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + location.Longitude.ToString(CultureInfo.InvariantCulture)) + "/EnvironmentTimeZone:" + Record.Encode(location.TimeZoneId);
                // Exceptions thrown by Save itself fall to the outer catch and are shown as a
                // dialog.
                if (Save(raw)) { ClearVitals(); status.Text = "Saved locally. " + result.Summary; }
            }
            catch (Exception exception)
            {
                if (!IsDisposed && !Disposing) AppDialog.Show(this, exception.Message, "Entry could not be saved");
            }
            finally
            {
                environmentalRunning = false;
                if (!IsDisposed && !Disposing) tabs.Enabled = true;
            }
        }
        /// <summary>
        /// Selects the active medications whose data marks them as weekly injections. The query is
        /// evaluated lazily, so each enumeration reflects the current meds list.
        /// </summary>
        private IEnumerable<Medication> ScheduledInjections()
        {
            return meds.Where(m => m.Active && InjectionSchedule.IsWeekly(m.Data));
        }
        /// <summary>
        /// Legacy handling is allowed only when this medication is testosterone and it is the only
        /// testosterone medication in the whole list, inactive ones included. With two or more,
        /// every one of them gets false.
        /// </summary>
        private bool AllowLegacyInjection(Medication med)
        {
            return InjectionSchedule.IsTestosterone(med.Data) && meds.Count(m => InjectionSchedule.IsTestosterone(m.Data)) == 1;
        }
        /// <summary>
        /// Adds Injection to the enabled trackers after the existing entries, uses Distinct to
        /// avoid a duplicate, and writes settings to the store immediately.
        /// </summary>
        private void EnableInjectionTracker()
        {
            if (TrackerEnabled("Injection")) return;
            settings["enabledTrackers"] = EnabledTrackers().Concat(new[] { "Injection" }).Distinct().ToArray();
            settings["trackerSetupVersion"] = 2;
            store.Write("settings.json", settings);
        }
        private void InitializeInjectionTracker()
        {
            // Protect users who previously turned Injection off. Existing scheduled medications
            // require one explicit tracker-enablement migration; later user changes are respected.
            if (settings.ContainsKey("injectionTrackerSetupVersion")) return;
            // The tracker is enabled only if a scheduled injection exists at migration time, but
            // the marker below is written either way, so this migration runs once per settings
            // file.
            if (ScheduledInjections().Any()) EnableInjectionTracker();
            settings["injectionTrackerSetupVersion"] = 1;
            store.Write("settings.json", settings);
        }
        /// <summary>
        /// Switches to the Single Entry tab and selects the Injection type. When the tracker is
        /// disabled it shows guidance and changes nothing.
        /// </summary>
        private void OpenScheduledInjection()
        {
            if (!TrackerEnabled("Injection"))
            {
                AppDialog.Show(this, "Enable Scheduled Injections in Settings → Tracking and Triggers → Choose trackers and order.", "Scheduled Injections");
                return;
            }
            tabs.SelectedTab = singleTab;
            // The type list is rebuilt first so the Injection choice is present before the search.
            // If no item has that key, the selection is left as it was.
            RebuildSingleTypeList();
            for (var i = 0; i < typeList.Items.Count; i++)
            {
                Choice choice = (Choice)typeList.Items[i];
                if (choice.Key == "Injection") { typeList.SelectedIndex = i; break; }
            }
        }
        /// <summary>
        /// Rebuilds the single-entry panel for a scheduled injection. selectedId picks the
        /// medication, and an unknown or null id falls back to the first one. A change of combo
        /// selection calls this method again, so the fields, due date and status text are
        /// recomputed for the newly chosen medication.
        /// </summary>
        private void BuildScheduledInjectionFields(string selectedId)
        {
            single.Clear();
            // Reset so a label from an earlier build is not laid out again.
            prnTimingLabel = null;
            // A new combo is created on every rebuild, and the selection handler below is attached
            // to this new instance only.
            prn = new ComboBox(){ Width = 600, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
            Medication[] medications = ScheduledInjections().ToArray();
            prn.Items.AddRange(medications.Cast<object>().ToArray());
            if (medications.Length > 0)
            {
                int index = Array.FindIndex(medications, m => m.Get("Id") == selectedId);
                // With three injections and selectedId matching the third, index is 2; with no
                // match FindIndex returns -1 and the first is chosen. The selection is set before
                // the change handler is attached, so it does not trigger a rebuild.
                prn.SelectedIndex = index < 0 ? 0 : index;
            }
            SizeMedicationDropDown(prn);
            single.Add("Medication", "Scheduled injection", prn);
            Medication med = prn.SelectedItem as Medication;
            // Without a configured injection, only the guidance text and Notes are shown, with no
            // dose, site or skip button.
            if (med == null)
            {
                prnTimingLabel = SettingsText("No active weekly injection is configured. Add or edit its medication with Timing group Weekly, Frequency Every 7 days and Dosage form Injection.");
                single.Panel.Controls.Add(prnTimingLabel);
            }
            else
            {
                // The dose choices come from the medication's PrnDoseChoices and Dose values, and
                // the box is prefilled with its configured dose.
                single.Combo("Dose", "Dose taken", Choices(med, "PrnDoseChoices", "Dose"), true).Text = med.Get("Dose");
                single.Combo("Site", "Injection site", new[] { "Left lower glute", "Left thigh", "Right lower glute", "Right thigh" }, true);
                TextBox late = single.Text("OriginallyDue", "Originally due date, if late (YYYY-MM-DD)", false);
                DateTime? due = InjectionSchedule.Due(med.Data, records, AllowLegacyInjection(med));
                bool review = InjectionSchedule.NeedsReview(med.Data, records, AllowLegacyInjection(med));
                DateTime instant = CombineDateAndTime(singleDate.Value, singleTime.Value);
                // The originally-due field is prefilled only when the due date falls before the
                // selected entry date. A due date three days earlier fills it; a due date on or
                // after the entry date leaves it blank.
                if (due.HasValue && due.Value < instant.Date) late.Text = due.Value.ToString("yyyy-MM-dd");
                // The review state takes precedence over a due date, and when neither exists the
                // text asks for a first due date or a record of an actual administration.
                prnTimingLabel = SettingsText(review ? "Schedule needs review after a skipped injection. Edit that skipped record in History to set its next planned date, or record the actual administration." :
                    due.HasValue ? "Next due: " + due.Value.ToString("yyyy-MM-dd") + ". Every 7 days is calculated from the last recorded administration date." :
                    "No prior administration or first due date is available. Set First injection due date in the medication, or record the administration you actually gave.");
                single.Panel.Controls.Add(prnTimingLabel);
            }
            // The skip button captures this med, so it always skips the medication that was shown
            // when the panel was built.
            if (med != null) single.Panel.Controls.Add(Button("Skip Dose", () => Run(() => SkipScheduledInjection(med))));
            single.Text("Notes", "Notes", true);
            // The rebuild runs from inside the combo's own selection event and passes the new id,
            // so the chosen medication stays selected in the replacement combo.
            prn.SelectedIndexChanged += delegate { Medication current = prn.SelectedItem as Medication; BuildScheduledInjectionFields(current == null ? null : current.Get("Id")); };
            // Layout runs again when the combo's handle is created, in addition to the immediate
            // call below.
            prn.HandleCreated += delegate { LayoutSinglePrnFields(); };
            ApplyTheme();
            LayoutSinglePrnFields();
        }
        /// <summary>
        /// Builds the injection record from the panel values and saves it. It throws when no
        /// medication is selected, leaving the caller to show the message.
        /// </summary>
        private void SaveScheduledInjection(DateTime when)
        {
            Medication med = prn == null ? null : prn.SelectedItem as Medication;
            if (med == null) throw new Exception("Choose an active scheduled injection.");
            string raw = InjectionSchedule.Build(med.Data, when, single.Value("Dose"), single.Value("Site"), single.Value("OriginallyDue"), single.Value("Notes"));
            DateTime? due = InjectionSchedule.Due(med.Data, records, AllowLegacyInjection(med));
            // An administration dated before the computed due date needs confirmation, and
            // declining returns without saving. Only the date part of when is compared, so an
            // entry on the due day itself is accepted without a prompt.
            if (due.HasValue && when.Date < due.Value && !Confirm("The saved schedule shows the next injection due " + due.Value.ToString("yyyy-MM-dd") + ". Record this earlier administration anyway?")) return;
            // The panel is cleared only after a successful save.
            if (Save(raw)) ClearSingleAfterSave();
        }
        /// <summary>
        /// Opens a modal dialog that records a skipped dose for the current due date. It throws
        /// before the dialog opens if no due date can be computed.
        /// </summary>
        private void SkipScheduledInjection(Medication med)
        {
            DateTime? due = InjectionSchedule.Due(med.Data, records, AllowLegacyInjection(med));
            if (!due.HasValue) throw new Exception("No due date is available. Set the first due date in Medications, or edit the last skipped record's next planned date in History.");
            // The skip uses the date and time chosen on the single-entry panel, read once before
            // the dialog opens.
            DateTime when = CombineDateAndTime(singleDate.Value, singleTime.Value);
            Form dialog = new Form{ Text = "Skip scheduled injection", Font = Font, Size = new Size(700, 610), StartPosition = FormStartPosition.CenterParent };
            try
            {
                FlowLayoutPanel panel = Flow(true); panel.Dock = DockStyle.Fill; panel.AutoScroll = true; dialog.Controls.Add(panel);
                EntryFields fields = new EntryFields(panel);
                panel.Controls.Add(SettingsText(med.Get("Name") + " — scheduled " + due.Value.ToString("yyyy-MM-dd") + ". This records a skipped dose, not an administration."));
                fields.Text("Reason", "Reason skipped (required)", true);
                fields.Text("NextPlannedDate", "Next planned date (YYYY-MM-DD, optional)", false);
                fields.Text("Notes", "Notes", true);
                panel.Controls.Add(SettingsText("Leave next planned date blank to mark Schedule needs review. No next date is calculated automatically."));
                FlowLayoutPanel footer = Footer(dialog);
                // ConfirmMoment runs first, and declining leaves the dialog open. The record
                // stores the original due date as text. After a successful save the dialog closes
                // and the injection panel is rebuilt, so its due date and review state reflect the
                // new record. Errors are shown by Run while the dialog stays open.
                footer.Controls.Add(Button("Save skipped dose", () => Run(() => { if (!ConfirmMoment(when)) return; string raw = InjectionSchedule.BuildSkipped(med.Data, when, due.Value.ToString("yyyy-MM-dd"), fields.Value("Reason"), fields.Value("NextPlannedDate"), fields.Value("Notes")); if (Save(raw)) { dialog.Close(); BuildScheduledInjectionFields(med.Get("Id")); } })));
                footer.Controls.Add(Button("Cancel", () => dialog.Close()));
                ThemeControl(dialog);
                FitContactDialog(dialog);
                // ShowDialog blocks until the dialog closes, and the finally disposes it whether
                // it closed normally or an exception was thrown.
                dialog.ShowDialog(this);
            }
            finally { dialog.Dispose(); }
        }
        /// <summary>
        /// Adds the scheduled-injection block to the Today summary. Each medication that needs
        /// review, or is due today or earlier, adds a row and a missing entry and sets pending.
        /// When no medication qualifies, lines is untouched and no header appears.
        /// </summary>
        private void AddInjectionToday(List<string> lines, List<string> missing, ref bool pending)
        {
            if (!TrackerEnabled("Injection")) return;
            List<string> rows = new List<string>();
            foreach (Medication med in ScheduledInjections())
            {
                bool legacy = AllowLegacyInjection(med);
                // Review takes precedence over any due date: such a medication is reported once as
                // needing review, and its due date is not checked.
                if (InjectionSchedule.NeedsReview(med.Data, records, legacy))
                {
                    rows.Add(med.Get("Name") + ": SCHEDULE NEEDS REVIEW (dose skipped)");
                    missing.Add(med.Get("Name") + " schedule review");
                    pending = true;
                    continue;
                }
                DateTime? due = InjectionSchedule.Due(med.Data, records, legacy);
                // Future due dates and medications without a due date are skipped. Due tomorrow is
                // skipped, due today prints DUE TODAY, and due yesterday prints OVERDUE.
                if (!due.HasValue || due.Value > DateTime.Today) continue;
                rows.Add(med.Get("Name") + ": " + (due.Value < DateTime.Today ? "OVERDUE — " : "DUE TODAY — ") + due.Value.ToString("yyyy-MM-dd"));
                missing.Add(med.Get("Name"));
                pending = true;
            }
            if (rows.Count == 0) return;
            lines.Add("SCHEDULED INJECTIONS:");
            lines.AddRange(rows);
            // The blank line separates this block from the next section.
            lines.Add("");
        }
        /// <summary>
        /// Starts a one-minute WinForms timer once, and later calls do nothing while the timer
        /// exists. Each tick awaits the refresh, whose own checks decide whether the license
        /// service is contacted.
        /// </summary>
        private void StartLicenseRefresh()
        {
            if (licenseRefreshTimer != null) return;
            licenseRefreshTimer = new Timer { Interval = 60_000 };
            licenseRefreshTimer.Tick += async delegate { await RefreshLicenseInBackgroundAsync(); };
            licenseRefreshTimer.Start();
        }
        /// <summary>
        /// Runs throttled background license validation. It returns early when a refresh is already
        /// running, the form is closing, fewer than five minutes have passed since the last
        /// attempt, no instance is activated, or the stored status is active and was validated less
        /// than twelve hours ago.
        /// </summary>
        private async Task RefreshLicenseInBackgroundAsync()
        {
            if (licenseRefreshRunning || IsDisposed || Disposing) return;
            DateTime now = DateTime.UtcNow;
            if (now - lastLicenseRefreshAttemptUtc < TimeSpan.FromMinutes(5)) return;
            LemonLicenseClient client = LemonLicenseClient.Load();
            if (String.IsNullOrEmpty(client.InstanceId)) return;
            if (String.Equals(client.Status, "active", StringComparison.OrdinalIgnoreCase) && client.LastValidatedUtc != DateTime.MinValue && now - client.LastValidatedUtc < TimeSpan.FromHours(12)) return;
            // The attempt time is recorded before the call, so a failing validation is not retried
            // for five minutes. With an attempt at minute 0, ticks at minutes 1 to 4 return early
            // and minute 5 may try again.
            lastLicenseRefreshAttemptUtc = now;
            licenseRefreshRunning = true;
            // Validation errors are swallowed so a timer tick never raises a dialog, and the
            // running flag is reset in finally.
            try { await client.ValidateAsync(); }
            catch (Exception) { }
            finally { licenseRefreshRunning = false; }
        }
        /// <summary>
        /// Builds the license section of Settings. Trial details, stored license status and the
        /// access assessment are shown in labels that one shared delegate refreshes. Each button
        /// handler calls that delegate in finally, so the display matches the client's state after
        /// success or failure.
        /// </summary>
        private void BuildLicenseSettingsPreview(TableLayoutPanel stack)
        {
            FlowLayoutPanel section = SettingsSection(stack, "License & Subscription");
            LemonLicenseClient client = LemonLicenseClient.Load();
            FlowLayoutPanel trialInfo = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            section.Controls.Add(trialInfo);
            try
            {
                // Trial state errors are caught so Settings still builds, and the fallback text
                // replaces the two trial lines.
                TrialState trialState = TrialState.Open();
                trialInfo.Controls.Add(SettingsText("Trial started (UTC): " + trialState.StartedUtc.ToString("yyyy-MM-dd HH:mm") + " | Ends (UTC): " + trialState.ExpiresUtc.ToString("yyyy-MM-dd HH:mm")));
                // A clock warning takes precedence over expiry, and expiry takes precedence over
                // the days-remaining text.
                trialInfo.Controls.Add(SettingsText(trialState.ClockWarning ? "Trial clock/state could not be verified. No health data is affected." : trialState.IsExpired ? "14-day evaluation period ended." : "Evaluation time remaining: " + trialState.DaysRemaining + " day(s)."));
            }
            catch (Exception) { trialInfo.Controls.Add(SettingsText("Trial status unavailable; health records remain accessible.")); }
            trialInfo.Controls.Add(SettingsText("No account or credit card required for the 14-day evaluation."));
            section.Controls.Add(SettingsText("Annual license: $12 for one year, up to three device activations."));
            section.Controls.Add(SettingsText("Online license validation is available. New entries require an unexpired trial, a recently validated active license, or a previously validated active license within the 72-hour offline grace period. Existing records, corrections and exports remain available. Renewals and cancellations are reflected on a subsequent successful online validation; offline checks cannot confirm changes until reconnected."));
            Label storedLicenseLabel = SettingsText("");
            section.Controls.Add(storedLicenseLabel);
            section.Controls.Add(SettingsText("Use Validate license after a renewal or cancellation. A successful online check refreshes current license status; network failures do not erase records or licensing information."));
            Label accessAssessmentLabel = SettingsText("");
            section.Controls.Add(accessAssessmentLabel);
            Action refreshLicenseDisplay = delegate
            {
                // The trial details are visible only while no license instance is stored on this
                // device.
                trialInfo.Visible = String.IsNullOrEmpty(client.InstanceId);
                storedLicenseLabel.Text = String.IsNullOrEmpty(client.InstanceId) ? "No license activated on this device." : "License stored; last checked (UTC): " + client.LastValidatedUtc.ToString("yyyy-MM-dd HH:mm") + "; status: " + (client.Status ?? "unknown");
                // The trial state is reopened on each refresh, and any failure falls back to a
                // fixed message.
                try { accessAssessmentLabel.Text = "Access assessment: " + LicenseAccessPolicy.Description(LicenseAccessPolicy.EvaluateForApp(TrialState.Open(), client, DateTime.UtcNow)); }
                catch (Exception) { accessAssessmentLabel.Text = "Access assessment unavailable; records remain accessible."; }
            };
            refreshLicenseDisplay();
            // The key box masks its input and is cleared only after a successful activation.
            TextBox keyInput = new TextBox { Width = 380, UseSystemPasswordChar = true, Margin = new Padding(4) };
            section.Controls.Add(keyInput);
            // This local label shadows the form's status bar field within the method, so license
            // messages appear inside the section and not in the status bar.
            Label status = SettingsText("License operations do not read or transmit health records.");
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight };
            Button activate = new Button { Text = "Activate license", AutoSize = true };
            Button validate = new Button { Text = "Validate license", AutoSize = true };
            Button deactivate = new Button { Text = "Deactivate device", AutoSize = true };
            buttons.Controls.Add(activate); buttons.Controls.Add(validate); buttons.Controls.Add(deactivate);
            Button recover = new Button { Text = "Recover license key", AutoSize = true };
            // Opens the recovery page in the default browser through the shell, and Run shows a
            // message if that fails.
            recover.Click += delegate { Run(() => Process.Start(new ProcessStartInfo("https://licensing.example/recover-license") { UseShellExecute = true })); };
            buttons.Controls.Add(recover);
            section.Controls.Add(buttons);
            section.Controls.Add(status);
            // Each button is disabled during its own request and re-enabled in finally, which
            // blocks repeated clicks on that button while the other buttons stay usable.
            activate.Click += async delegate
            {
                activate.Enabled = false;
                try { status.Text = await client.ActivateAsync(keyInput.Text); keyInput.Clear(); }
                catch (Exception exception) { status.Text = exception.Message; }
                finally { refreshLicenseDisplay(); activate.Enabled = true; }
            };
            validate.Click += async delegate
            {
                validate.Enabled = false;
                status.Text = "Checking license with Lemon Squeezy...";
                // The result is shown both in the label and in a message box, with a warning icon
                // when validation fails.
                try { string result = await client.ValidateAsync(); status.Text = result; MessageBox.Show(this, result, "License validation", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (Exception exception) { status.Text = "Validation failed: " + exception.Message; MessageBox.Show(this, status.Text, "License validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { refreshLicenseDisplay(); validate.Enabled = true; }
            };
            deactivate.Click += async delegate
            {
                deactivate.Enabled = false;
                try { status.Text = await client.DeactivateAsync(); }
                catch (Exception exception) { status.Text = exception.Message; }
                finally { refreshLicenseDisplay(); deactivate.Enabled = true; }
            };
            section.Controls.Add(SettingsText("Existing health records and export remain accessible. No health records are stored in license metadata."));
        }
        /// <summary>
        /// Requests a dark title bar from the desktop window manager. It returns when the form has
        /// no handle yet, so it is called from Shown, where the handle exists.
        /// </summary>
        private void ApplyDarkTitleBar(Form form)
        {
            if (form == null || !form.IsHandleCreated) return;
            try
            {
                int enabled = 1;
                // Windows 10 1809+, Windows 10 2004+, and Windows 11 attribute values.
                if (DwmSetWindowAttribute(form.Handle, 20, ref enabled, sizeof(int)) != 0)
                    DwmSetWindowAttribute(form.Handle, 19, ref enabled, sizeof(int));
            }
            // The guarded calls above cover unsupported attribute rejection. Catch only
            // load failures because they are not attribute-specific and would otherwise
            // escape WinForms' Shown event and terminate startup.
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        /// <summary>
        /// These fields start at MinValue or fixed text and hold state for the background work
        /// started in Shown.
        /// </summary>
        private DateTime automaticBackupDay = DateTime.MinValue;
        private string automaticBackupCheckedFolder = "";
        private DateTime cloudBackupNextAttempt = DateTime.MinValue;
        private string lastEnvironmentalBackfill = "No background check yet.";
        private DateTime nextWeatherHistory = DateTime.MinValue;
        private readonly TabControl tabs = new DarkHeaderTabControl{Dock=DockStyle.Fill};
        private readonly Label status = new Label{Dock=DockStyle.Bottom,Height=34,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(10,0,0,0)};
        private readonly Color gold=Color.FromArgb(255,205,74);
        private readonly Dictionary<string,Font> accentFonts=new Dictionary<string,Font>();
        private int scheduledRowHeight=46;
        private DateTime lastLicenseRefreshAttemptUtc = DateTime.MinValue;
        private readonly Dictionary<int,Font> uiFonts=new Dictionary<int,Font>();
        /// <summary>
        /// Order matters here: the store must exist before settings are read, and settings are
        /// initialized and written before journal recovery and the data reload. Data must be loaded
        /// before the injection migration inspects medications.
        /// </summary>
        public MainForm()
        {
            Text = "Daily Meds & Vitals 0.1.76";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(1050, 760);
            Size = new Size(1100, 900);
            BackColor = Color.FromArgb(28, 40, 54);
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.BackColor = Color.FromArgb(28, 40, 54);
            tabs.Padding = new Point(12, 6);
            tabs.DrawItem += DrawTab;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            // All data lives in a per-user folder under local application data.
            store = new Store(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeTixDailyMedsVitalsRetail"));
            cloud = new FirebaseCloud(store);
            settings = store.Read("settings.json", new Dictionary<string, object>()) as Dictionary<string, object>;
            // A settings file whose JSON root is not an object stops construction instead of
            // letting the form run with empty settings.
            if (settings == null) throw new InvalidDataException("Settings are not a JSON object.");
            BetaProfile.Initialize(settings);
            store.Write("settings.json", settings);
            store.RecoverJournal();
            ApplyGlobalFontSetting();
            ReloadData();
            // Runs after ReloadData because it enumerates the loaded medications.
            InitializeInjectionTracker();
            // tabs is added before status so that status docks first along the bottom and the Fill
            // tab control takes the remaining space.
            Controls.Add(tabs);
            Controls.Add(status);
            // Tabs appear in the order they are created here.
            vitalsTab = Tab("Enter Vitals");
            todayTab = Tab("Today");
            singleTab = Tab("Single Entry / PRN");
            medsTab = Tab("Medications");
            historyTab = Tab("History");
            contactsTab = Tab("Contacts");
            settingsTab = Tab("Settings");
            BuildVitals();
            BuildToday();
            BuildSingle();
            BuildMeds();
            BuildHistory();
            BuildContacts();
            BuildSettings();
            // These three tabs refresh when they are selected, so their contents are current when
            // shown.
            tabs.SelectedIndexChanged += delegate
            {
                if (tabs.SelectedTab == contactsTab) RefreshContactsTab();
                if (tabs.SelectedTab == todayTab) RefreshToday();
                if (tabs.SelectedTab == historyTab) RefreshHistory();
            };
            ApplyTheme();
            RefreshAll();
            // Saved bounds are applied after theming and refresh, and FormClosing writes them
            // back.
            RestoreBoundsFromSettings();
            status.Text = "Ready.";
            // Work that needs the window handle, and all background work, waits for Shown.
            Shown += delegate
            {
                ApplyDarkTitleBar(this);
                AdjustScheduledMedicationHeight();
                // Mono's grid makes its first row current when it binds and when its handle is made. Reading
                // Handle makes it now, so the saved History row, restored once the grid has a size, stays current.
                if (historyGrid.Handle != IntPtr.Zero) historyGrid.CurrentCell = null;
                RefreshHistory();
                UpdateCloudStatus();
                ScheduleAutomaticCloudSync();
                StartAutomaticBackups();
                StartEncryptedBackups();
                StartEnvironmentalBackfill();
                StartWeatherHistory();
                StartLicenseRefresh();
            };
            // Closing is cancelled while an environmental save or a cloud backup is running, so
            // neither is interrupted.
            FormClosing += (sender, e) =>
            {
                if (environmentalRunning || cloudBackupRunning)
                {
                    e.Cancel = true;
                    AppDialog.Show(this, "Please wait for the current save or backup operation to finish.", "Environmental data");
                    return;
                }
                try
                {
                    // When the window is maximized or minimized, RestoreBounds supplies the
                    // normal-size rectangle, so the next launch gets a usable size together with
                    // the maximized flag.
                    Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    settings["windowX"] = bounds.X;
                    settings["windowY"] = bounds.Y;
                    settings["windowWidth"] = bounds.Width;
                    settings["windowHeight"] = bounds.Height;
                    settings["windowMaximized"] = WindowState == FormWindowState.Maximized;
                    SaveHistoryPreferences();
                    store.Write("settings.json", settings);
                }
                catch (Exception exception)
                {
                    // A failed settings write shows a message but does not cancel closing.
                    AppDialog.Show(this, exception.Message, "Could not save window position");
                }
            };
        }
        /// <summary>
        /// Creates a tab page and appends it, so the order of calls sets the tab order.
        /// </summary>
        private TabPage Tab(string title)
        {
            TabPage page = new TabPage(title){ BackColor = Color.Black, UseVisualStyleBackColor = false };
            tabs.TabPages.Add(page);
            return page;
        }
        private static FlowLayoutPanel Flow(bool vertical = true)
        {
            // Vertical panels never wrap, and horizontal panels wrap onto new rows.
            return new FlowLayoutPanel{ AutoSize = true, FlowDirection = vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight, WrapContents = !vertical, Padding = new Padding(12) };
        }
        private static Button Button(string title, Action action)
        {
            // UseMnemonic is off, so an ampersand in a title is shown literally.
            Button button = new Button{ Text = title, UseMnemonic = false, AutoSize = true, MinimumSize = new Size(100, 38), Margin = new Padding(4), FlatStyle = FlatStyle.Flat, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            button.Click += delegate { action(); };
            return button;
        }
        /// <summary>
        /// Runs an action and shows any exception message in a dialog owned by the active form,
        /// such as an open skip dialog, falling back to this form.
        /// </summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception exception)
            {
                AppDialog.Show(Form.ActiveForm ?? this, exception.Message, "Daily Meds & Vitals", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        private static GoldDateTimePicker DatePicker()
        {
            return new GoldDateTimePicker{ Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 190 };
        }
        private static GoldDateTimePicker TimePicker()
        {
            // Uses 12-hour time with AM/PM and spin buttons instead of a calendar drop-down.
            return new GoldDateTimePicker{ Format = DateTimePickerFormat.Custom, CustomFormat = "hh:mm tt", ShowUpDown = true, Width = 175 };
        }
        private static DateTime CombineDateAndTime(DateTime date, DateTime time)
        {
            // Takes only the calendar date from date and only the time of day from time. Midnight
            // on one day combined with a time value of 14:30 on any other day gives the first day
            // at 14:30.
            return date.Date + time.TimeOfDay;
        }
        private FlowLayoutPanel Toolbar(Control parent)
        {
            // Creates a horizontal, top-docked toolbar that is added to parent before being
            // returned.
            FlowLayoutPanel toolbar = Flow(false);
            toolbar.Dock = DockStyle.Top;
            parent.Controls.Add(toolbar);
            return toolbar;
        }
    }
}
