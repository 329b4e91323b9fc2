/*
 * Builds and drives the form's entry screens: the combined vitals-and-medication save, the
 * single-entry tab with its type list and per-type fields, and a scale guide dialog. SaveVitals
 * validates the inputs, packs them into one slash-separated raw record string and hands it off for
 * storage. Save is the shared final step that checks license access and duplicates before writing
 * and refreshing. On the single-entry tab, the type list's selection decides which fields
 * BuildSingleFields creates, and a one-second timer refreshes PRN timing only while PRN is
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals
{
    internal sealed partial class MainForm : Form
    {
        private void ShowScaleGuide(string scale)
        {
            // The working area is captured once and reused below to keep the dialog fully on the
            // screen that holds this form.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Width and height are the working area minus a 40-pixel margin, clamped between 240
            // and 760 or 700; on a 1366x768 area this gives 760x700.
            Size size = new Size(Math.Min(760, Math.Max(240, area.Width - 40)), Math.Min(700, Math.Max(240, area.Height - 40)));
            // MinimumSize never exceeds the chosen size, so a small screen cannot force the dialog
            // larger than its working area.
            using (Form dialog = new Form { Text = scale == "Pain" ? "Pain — ratings and examples" : "Function — personal scale guide", StartPosition = FormStartPosition.CenterParent, Size = size, MinimumSize = new Size(Math.Min(520, size.Width), Math.Min(360, size.Height)), Font = Font, AutoScaleMode = AutoScaleMode.None, ShowInTaskbar = false, MinimizeBox = false })
            {
                RichTextBox text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false, BorderStyle = BorderStyle.None, Text = ScaleGuides.Text(scale), AccessibleName = scale + " ratings and examples" };
                Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
                body.Controls.Add(text);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                Button close = Button("Close", () => dialog.Close());
                // Cancel as the dialog result, together with CancelButton below, lets Escape close
                // the guide as well as the button.
                close.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(close);
                dialog.Controls.Add(body);
                dialog.Controls.Add(buttons);
                dialog.CancelButton = close;
                // ThemeControl runs first so the black background and gold text set afterwards
                // override whatever colors it applied.
                ThemeControl(dialog);
                dialog.BackColor = Color.Black;
                body.BackColor = Color.Black;
                buttons.BackColor = Color.Black;
                text.BackColor = Color.Black;
                text.ForeColor = gold;
                text.Font = Font;
                // Placing the caret at the start leaves the guide scrolled to its top with no text
                // highlighted.
                text.SelectionStart = 0;
                text.SelectionLength = 0;
                dialog.Shown += (sender, e) =>
                {
                    // After the dialog is centered on its parent it may extend past the screen;
                    // this moves it back inside the working area and shrinks it if it is still
                    // larger.
                    dialog.Bounds = new Rectangle(Math.Max(area.Left, Math.Min(dialog.Left, area.Right - dialog.Width)), Math.Max(area.Top, Math.Min(dialog.Top, area.Bottom - dialog.Height)), Math.Min(dialog.Width, area.Width), Math.Min(dialog.Height, area.Height));
                    text.Focus();
                };
                dialog.ShowDialog(this);
            }
        }

        private void ClearVitals()
        {
            // Blanks every input on both vitals panels before the date, time and period are reset
            // to the current moment.
            foreach (Control input in vitalLeft.Inputs.Values.Concat(vitalRight.Inputs.Values)) input.Text = "";
            DateTime now = DateTime.Now;
            vitalsDate.Value = now;
            vitalsTime.Value = now;
            // The period is chosen from the current time, so the checklist rebuilt next shows that
            // period's medications.
            period.SelectedIndex = DisplayTime.DefaultPeriod(now);
            PopulateChecklist();
            ApplyTheme();
            status.Text = "Ready.";
        }

        private bool Confirm(string text)
        {
            return AppDialog.Show(this, text, "Confirm entry", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private bool ConfirmMoment(DateTime moment)
        {
            // Entries up to five minutes ahead of the clock pass without a prompt, which allows
            // for small clock differences; anything later needs a Yes.
            return moment <= DateTime.Now.AddMinutes(5) || Confirm("This entry is dated in the future. Save it anyway?");
        }

        private void SaveVitals()
        {
            // Commits any pending checkbox or reason edit so the row values read below are
            // current.
            checklist.EndEdit();
            if (skipAllWithNote && checklist.Rows.Count > 0)
            {
                // With the skip-all-needs-note setting on, a checklist where no row is ticked is
                // rejected unless Notes has text; an empty checklist skips this check.
                if (checklist.Rows.Cast<DataGridViewRow>().All(row => !Convert.ToBoolean(row.Cells[0].Value)) && string.IsNullOrWhiteSpace(vitalRight.Value("Notes")))
                    throw new Exception("A note is required when skipping all medications.");
            }
            DateTime moment = CombineDateAndTime(vitalsDate.Value, vitalsTime.Value);
            if (!ConfirmMoment(moment)) return;
            // A mismatch between the entry time and the chosen medication period is allowed only
            // after the user confirms it.
            if (DisplayTime.PeriodMismatch(period.Text, moment) && !Confirm("Entry time is " + DisplayTime.Stamp(moment) + ", but Medication period is " + period.Text + ". Save with this period and the displayed medication checklist? Choose No to correct it.")) return;

            // Each reading is range-checked by the panel and comes back as an empty string when
            // left blank.
            string systolic = vitalLeft.Number("Systolic", "Systolic", 1, 350, false);
            string diastolic = vitalLeft.Number("Diastolic", "Diastolic", 1, 250, false);
            string pulse = vitalLeft.Number("Pulse", "Pulse", 1, 300, false);
            string bodyTemp = CanonicalNumber(vitalLeft, "BodyTemp", "BodyTemp", "Temperature", 80, 115, false);
            string spo2 = vitalLeft.Number("SpO2", "Blood Oxygen (SpO2)", 0, 100, false);
            string bloodSugar = CanonicalNumber(vitalLeft, "BloodSugar", "BloodSugar", "Blood sugar", 1, 1000, false);
            string pain = TrackerEnabled("PainFunction") ? vitalRight.Number("Pain", "Pain", 0, 10, false) : "";
            string function = TrackerEnabled("PainFunction") ? vitalRight.Number("Function", "Function", 0, 10, false) : "";
            // Weight is read only when its tracker is on, the date is a weight day and that date
            // has no weight yet; in any other case it stays empty and is left out of the record.
            string weight = TrackerEnabled("Weight") && IsWeightDay(moment) && !HasWeightForDate(moment) ? CanonicalNumber(vitalLeft, "Weight", "Weight", "Weight", 1, 1500, false) : "";
            // Rejects a save only when every reading is blank and there is also no scheduled
            // medication to record.
            if (new[] { systolic, diastolic, pulse, bodyTemp, spo2, bloodSugar, pain, function, weight }.All(value => value == "") && checklist.Rows.Count == 0)
                throw new Exception("Enter a reading or select a scheduled medication.");
            // Blood pressure is all-or-nothing: one half without the other throws.
            if ((systolic == "") != (diastolic == ""))
                throw new Exception("Enter both systolic and diastolic, or leave both blank.");

            List<string> scheduled = new List<string>();
            List<string> taken = new List<string>();
            List<string> skipped = new List<string>();
            // Every checklist row is listed as scheduled; unticked rows must carry a reason and
            // are stored as name and reason joined by a colon.
            foreach (DataGridViewRow row in checklist.Rows)
            {
                string name = ((Medication)row.Tag).Get("Name");
                scheduled.Add(name);
                if (Convert.ToBoolean(row.Cells[0].Value))
                {
                    taken.Add(name);
                }
                else
                {
                    string reason = Convert.ToString(row.Cells[2].Value).Trim();
                    if (reason == "") throw new Exception("Enter a reason for skipping " + name + ".");
                    skipped.Add(name + ": " + reason);
                }
            }
            // Runs after every validation so the unusual-reading prompt appears only for an entry
            // that could otherwise be saved.
            if (!ConfirmUnusual(systolic, diastolic, bloodSugar, spo2, bodyTemp)) return;

            // Each named period maps to a fixed code; any other period text becomes "000".
            string periodCode = period.Text == "Morning" ? "111" : period.Text == "Afternoon" ? "333" : period.Text == "Evening" ? "222" : "000";
            // Builds the raw record: date/time, period code, then blood pressure and pulse joined
            // by dots, for example 120, 80 and a blank pulse give "120.80.", followed by sugar,
            // SpO2, temperature, pain and function, with blanks kept as empty segments.
            string raw = moment.ToString("yyyy-MM-dd/HHmm", CultureInfo.InvariantCulture) + "/" + periodCode + "/" + systolic + "." + diastolic + "." + pulse + "/" + bloodSugar + "/" + spo2 + "/" + bodyTemp + "/" + pain + "/" + function;
            // Weight is the only reading appended conditionally, with an " lb" suffix.
            if (weight != "") raw += "/" + weight + " lb";
            // Medication lists are joined with "|" and encoded, and the three segments are always
            // present even when the lists are empty.
            raw += "/MedsScheduled:" + Record.Encode(string.Join("|", scheduled)) + "/MedsTaken:" + Record.Encode(string.Join("|", taken)) + "/MedsSkipped:" + Record.Encode(string.Join("|", skipped));
            if (vitalRight.Value("Notes") != "") raw += "/Notes:" + Record.Encode(vitalRight.Value("Notes"));
            SaveVitalsWithEnvironment(raw, moment);
        }

        private bool ConfirmUnusual(string sys, string dia, string sugar, string spo, string temp)
        {
            // Blank readings parse to null, and a comparison with null is false, so a missing
            // value is never treated as unusual.
            double? systolic = Record.Numeric(sys);
            double? diastolic = Record.Numeric(dia);
            double? bloodSugar = Record.Numeric(sugar);
            double? oxygen = Record.Numeric(spo);
            double? temperature = Record.Numeric(temp);
            // For example, systolic 210 or SpO2 82 trips the prompt, while systolic 120 with SpO2
            // blank does not.
            bool unusual = systolic < 70 || systolic > 200
                || diastolic < 40 || diastolic > 130
                || bloodSugar < 40 || bloodSugar > 400
                || oxygen < 85
                || temperature < 94 || temperature > 104;
            return !unusual || Confirm("One or more readings are unusual. Save exactly as entered?");
        }

        private bool Save(string raw)
        {
            LicenseAccessState access;
            try
            {
                // Access is worked out from trial state, stored license data and the current UTC
                // time.
                access = LicenseAccessPolicy.EvaluateForApp(TrialState.Open(), LemonLicenseClient.Load(), DateTime.UtcNow);
            }
            catch (Exception)
            {
                // An exception while evaluating falls back to VerificationRequired; whether that
                // state permits new entries is decided by WouldAllowNewEntries.
                access = LicenseAccessState.VerificationRequired;
            }
            if (!LicenseAccessPolicy.WouldAllowNewEntries(access))
            {
                // Blocked access stops only the new entry, and the message points the user to
                // settings.
                AppDialog.Show(this, "New entries are paused: " + LicenseAccessPolicy.Description(access) + "\n\nOpen Settings > License & Subscription to activate or validate your license. Existing records, corrections, and exports remain available.", "License verification required", MessageBoxButtons.OK, MessageBoxIcon.None);
                return false;
            }
            // Compares the exact raw string with every loaded record; answering Yes keeps the
            // existing one and saves nothing, while No saves a second identical copy.
            if (records.Any(record => record.Raw == raw) && Confirm("This exact entry already exists. Keep the existing entry?")) return false;
            // Alerts are raised from the parsed record before it is written to the store.
            ShowClinicianTriggerAlerts(Record.Parse(raw));
            store.SaveRecord(raw);
            // Reloading before RefreshAll means the screens are rebuilt from the stored data,
            // including the new record.
            ReloadData();
            RefreshAll();
            status.Text = "Saved.";
            UpdateCloudStatus();
            // Returns true only after the record is written and the screens and cloud sync are
            // updated.
            ScheduleAutomaticCloudSync();
            return true;
        }

        private void BuildSingle()
        {
            // The type column fits the widest label plus 64 pixels of room, but never less than
            // 300.
            int typeWidth = Math.Max(300, types.Max(choice => TextRenderer.MeasureText(choice.Label, Font).Width) + 64);
            // The initial size gives the container room for the splitter distance set next; that
            // distance ends up between 300 and 390, and Panel1 keeps its width when the window is
            // resized.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1000, 600), FixedPanel = FixedPanel.Panel1, SplitterDistance = Math.Min(390, typeWidth), SplitterWidth = 8 };
            singleTab.Controls.Add(split);
            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(18, 8, 8, 8) };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            split.Panel1.Controls.Add(left);
            left.Controls.Add(new Label { Text = "Choose entry type", AutoSize = true, Margin = new Padding(0, 0, 0, 8) }, 0, 0);
            // Owner drawing lets DrawSingleTypeItem paint each entry; the item height grows with
            // the font so labels are not clipped.
            typeList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Math.Max(44, Font.Height + 18), BorderStyle = BorderStyle.None };
            typeList.DrawItem += DrawSingleTypeItem;
            left.Controls.Add(typeList, 0, 1);

            GoldGroupBox group = new GoldGroupBox { Dock = DockStyle.Fill, Text = "Selected entry", Padding = new Padding(16, 12, 12, 12), Tag = "SurfacePanel" };
            split.Panel2.Controls.Add(group);
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Tag = "SurfacePanel" };
            group.Controls.Add(scroll);
            // The scroll panel and the EntryFields wrapper are kept in fields so later rebuilds
            // replace only the field controls.
            singleScroll = scroll;
            FlowLayoutPanel fields = Flow(true);
            fields.Dock = DockStyle.Top;
            fields.Tag = "SurfacePanel";
            scroll.Controls.Add(fields);
            single = new EntryFields(fields);

            FlowLayoutPanel toolbar = Toolbar(singleTab);
            singleDate = DatePicker();
            singleTime = TimePicker();
            toolbar.Controls.Add(new Label { Text = "Entry date", AutoSize = true, Margin = new Padding(4, 10, 4, 0) });
            toolbar.Controls.Add(singleDate);
            toolbar.Controls.Add(new Label { Text = "Entry time", AutoSize = true, Margin = new Padding(14, 10, 4, 0) });
            toolbar.Controls.Add(singleTime);
            // Sets both pickers to the same instant so date and time always match.
            Button currentButton = Button("Current Date/Time", () =>
            {
                DateTime now = DateTime.Now;
                singleDate.Value = now;
                singleTime.Value = now;
            });
            currentButton.Tag = "Primary";
            toolbar.Controls.Add(currentButton);
            singleCurrentButton = currentButton;

            // These size, layout and visibility events all re-run the PRN field layout, so it
            // follows any change in available width.
            scroll.SizeChanged += (s, e) => LayoutSinglePrnFields();
            fields.Layout += (s, e) => LayoutSinglePrnFields();
            toolbar.Layout += (s, e) => LayoutSinglePrnFields();
            singleTab.VisibleChanged += (s, e) => LayoutSinglePrnFields();

            FlowLayoutPanel footer = Footer(singleTab);
            Button saveButton = Button("Save Individual Entry", () => Run(SaveSingle));
            saveButton.Tag = "Primary";
            footer.Controls.Add(saveButton);
            // Clear resets the date and time and rebuilds the fields for the selected type,
            // discarding what was typed.
            footer.Controls.Add(Button("Clear", () =>
            {
                DateTime now = DateTime.Now;
                singleDate.Value = now;
                singleTime.Value = now;
                BuildSingleFields();
            }));

            // A change of type rebuilds the fields, and Invalidate repaints the list so the old
            // and new selection colors update.
            typeList.SelectedIndexChanged += (s, e) =>
            {
                BuildSingleFields();
                typeList.Invalidate();
            };
            // Fills the list after the handler above is attached, so the initial selection already
            // builds its fields.
            RebuildSingleTypeList();

            prnTimingTimer = new Timer { Interval = 1000 };
            // The timer runs for the life of the tab but does work only while PRN is the selected
            // type.
            prnTimingTimer.Tick += (s, e) => { if (SelectedType == "PRN") UpdatePrnTimingDisplay(); };
            prnTimingTimer.Start();
        }

        private void DrawSingleTypeItem(object sender, DrawItemEventArgs e)
        {
            // Ignores out-of-range indexes, such as the -1 passed when the list is empty.
            if (e.Index < 0 || e.Index >= typeList.Items.Count) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // Selected items use a fixed blue with white text in both themes; other items follow
            // the Light setting.
            Color back = selected ? Color.FromArgb(30, 125, 225) : Light ? Color.Gainsboro : Color.FromArgb(38, 53, 70);
            Color fore = selected ? Color.White : Light ? Color.Black : Color.White;
            using (SolidBrush brush = new SolidBrush(back))
                e.Graphics.FillRectangle(brush, e.Bounds);
            using (Pen border = new Pen(Color.FromArgb(100, 130, 158), 1f))
                e.Graphics.DrawRectangle(border, new Rectangle(e.Bounds.X, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 1), Math.Max(1, e.Bounds.Height - 1)));
            // The text is inset 10 pixels on each side and centered vertically on a single line.
            Rectangle textBounds = new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 20, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, typeList.GetItemText(typeList.Items[e.Index]), typeList.Font, textBounds, fore, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        }

        private void RebuildSingleTypeList()
        {
            if (typeList == null) return;
            // The current key is saved first so the same type can be reselected after the list is
            // rebuilt.
            string previous = SelectedType;
            string[] enabled = EnabledTrackers();
            string[] order = TrackerOrder();
            typeList.Items.Clear();
            bool prnAdded = false;
            foreach (string key in order)
            {
                string displayKey = key;
                // Scheduled is never offered here.
                if (key == "Scheduled") continue;
                if (key == "PRN" || key == "PumpBolus")
                {
                    // PRN and PumpBolus share one "PRN" item, placed where the first of the two
                    // appears in the tracker order; it is skipped if already added or if neither
                    // tracker is enabled.
                    if (prnAdded || !enabled.Contains("PRN") && !enabled.Contains("PumpBolus")) continue;
                    displayKey = "PRN";
                    prnAdded = true;
                }
                else if (!enabled.Contains(key))
                {
                    continue;
                }
                // Keys without a matching Choice are dropped.
                Choice choice = types.FirstOrDefault(candidate => candidate.Key == displayKey);
                if (choice != null) typeList.Items.Add(choice);
            }
            for (int i = 0; i < typeList.Items.Count; i++)
            {
                // Setting SelectedIndex raises SelectedIndexChanged, which rebuilds the fields for
                // that type.
                if (((Choice)typeList.Items[i]).Key == previous)
                {
                    typeList.SelectedIndex = i;
                    return;
                }
            }
            // If the previous type is gone, the first item is selected; an empty list leaves
            // nothing selected.
            if (typeList.Items.Count > 0) typeList.SelectedIndex = 0;
        }

        private string SelectedType
        {
            // Returns an empty string before the list exists or when nothing is selected, so
            // callers can compare without null checks.
            get { return typeList != null && typeList.SelectedItem != null ? ((Choice)typeList.SelectedItem).Key : ""; }
        }

        private static bool IsSymptomType(string key)
        {
            // Nine keys share the symptom field layout in BuildSingleFields.
            return new[] { "NV", "Bowel", "Bladder", "AD", "Fall", "Skin", "Dizziness", "NeuroImplant", "OtherEvent" }.Contains(key);
        }

        private static string SymptomEventLabel(string key)
        {
            // Only NV has its own prompt; every other symptom key uses the generic label.
            return key == "NV" ? "Nausea / vomiting" : "What happened";
        }

        private static string[] SymptomEventChoices(string key)
        {
            switch (key)
            {
                case "NV": return new[] { "Nausea only", "Vomited once", "Vomited multiple times", "Unable to keep fluids down" };
                case "Bowel": return new[] { "Normal", "Constipation", "Diarrhea", "Accident", "No bowel movement", "Other" };
                case "Bladder": return new[] { "Normal", "Urgency", "Leak / accident", "Retention", "Cloudy / odor", "Possible UTI", "Other" };
                case "AD": return new[] { "Suspected episode", "Confirmed episode", "Headache / flushing", "High blood pressure", "Other" };
                case "Fall": return new[] { "Near-fall", "Fall - no injury", "Fall - possible injury", "Fall - medical care needed" };
                case "Skin": return new[] { "Redness", "Pressure area", "Open area", "Rash", "Bruise", "Other" };
                case "Dizziness": return new[] { "Dizziness", "Lightheadedness", "Near-fainting", "Fainted" };
                case "NeuroImplant": return new[] { "New neurological symptom", "Pump concern", "Stimulator concern", "Device alarm", "Other" };
                // OtherEvent and any unlisted key get this generic list.
                default: return new[] { "Symptom", "Event", "Other" };
            }
        }

        private void BuildSingleFields()
        {
            // The PRN combo and timing label are cleared so nothing keeps a reference to controls
            // from a previous type.
            single.Clear();
            prn = null;
            prnTimingLabel = null;
            string type = SelectedType;
            if (type == "BP")
            {
                single.Text("Systolic", "Systolic", false);
                single.Text("Diastolic", "Diastolic", false);
                if (TrackerEnabled("Pulse")) single.Text("Pulse", "Pulse (optional)", false);
            }
            else if (new[] { "Pulse", "BloodSugar", "SpO2", "BodyTemp", "Weight" }.Contains(type))
            {
                // A single-value type stores its reading under the one key "Value"; only the label
                // changes, with units for temperature, weight and blood sugar.
                single.Text("Value", type == "Pulse" ? "Pulse (beats/min)" : type == "BodyTemp" ? UnitLabel("BodyTemp", "Temperature") : type == "Weight" ? UnitLabel("Weight", "Weight") : type == "SpO2" ? "Blood Oxygen (SpO2) (%)" : UnitLabel("BloodSugar", "Blood sugar"), false);
            }
            else if (type == "Environment")
            {
                single.Text("OutdoorTemp", UnitLabel("OutdoorTemp", "Outdoor temperature"), false);
                single.Text("Humidity", "Humidity (%)", false);
                single.Text("Pressure", UnitLabel("Pressure", "Pressure"), false);
                single.Text("PressureChange", UnitLabel("PressureChange", "24-hour change"), false);
                single.Text("Rain", UnitLabel("Rain", "Rainfall"), false);
                single.Text("Kp", "Space weather Kp", false);
            }
            else if (type == "PainFunction")
            {
                single.Score("Pain", "Pain (0–10, optional)", () => ShowScaleGuide("Pain"));
                single.Score("Function", "Function (0–10, optional)", () => ShowScaleGuide("Function"));
            }
            else if (type == "SelfCare")
            {
                single.Combo("Care", "Self Care item", new[] { "Shower", "Skin / Pressure Check", "Oral Care", "Stretching / Range of Motion", "Orthotic Insert Rotation", "Stimulator Charging" }, false);
            }
            else if (type == "Injection")
            {
                // Injection builds its own fields and returns before the shared Notes field and
                // theme call below.
                BuildScheduledInjectionFields(null);
                return;
            }
            else if (type == "PRN")
            {
                prn = new ComboBox { Width = 600, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
                prn.Items.AddRange(AsNeededMedications().Cast<object>().ToArray());
                // The "not listed" option is added only when the PRN tracker itself is on, not
                // when only PumpBolus is enabled.
                if (TrackerEnabled("PRN")) prn.Items.Add(new Choice("unlisted", "Medication not listed"));
                SizeMedicationDropDown(prn);
                single.Add("Medication", "Medication", prn);
                // Layout is re-run once the combo has a handle so its width is measured against
                // the real control.
                prn.HandleCreated += (s, e) => LayoutSinglePrnFields();
                prn.SelectedIndexChanged += (s, e) => BuildPrnFields();
                // Selecting the first item raises SelectedIndexChanged, which builds the fields
                // for that medication; this branch also returns before Notes.
                if (prn.Items.Count > 0) prn.SelectedIndex = 0;
                return;
            }
            else if (type == "Exercise")
            {
                ComboBox exerciseStatus = single.Combo("Status", "Exercise status", new[] { "Completed", "Skipped" }, false);
                single.Text("Distance", UnitLabel("Distance", "Distance"), false);
                single.Text("WorkoutTime", "Workout time (minutes:seconds)", false);
                single.Text("PausedTime", "Paused time (optional)", false);
                foreach (string field in new[] { "Steps", "AverageHeartRate", "MaximumHeartRate", "PainBefore", "PainAfter", "FunctionBefore", "FunctionAfter" })
                    single.Text(field, field + " (optional)", false);
                single.Combo("Effort", "Effort (optional)", new[] { "", "Light", "Moderate", "Hard", "Very hard" }, false);
                single.Combo("Reason", "Reason for skipping", new[] { "Heat", "Rain", "Pain/Function", "Other" }, false);
                // Visibility is applied now and again on each status change, so the fields start
                // in the right state.
                exerciseStatus.SelectedIndexChanged += (s, e) => ExerciseVisibility();
                ExerciseVisibility();
            }
            else if (IsSymptomType(type))
            {
                single.Score("Severity", "Severity (0–10)", null);
                single.Combo("Event", SymptomEventLabel(type), SymptomEventChoices(type), true);
                single.Combo("Treatment", "Treatment / action", SymptomTreatmentChoices, true);
                single.Combo("Response", "Response", SymptomResponseChoices, true);
                if (type == "Bowel")
                {
                    // At least 150 pixels tall, or room for about six lines at the current font.
                    CheckedListBox signs = new CheckedListBox { Width = 600, Height = Math.Max(150, Font.Height * 6 + 24), CheckOnClick = true, IntegralHeight = false };
                    signs.Items.AddRange(BowelAlertSigns);
                    single.Add("BowelAlertSigns", "Clinician-Set Triggers — bowel signs (optional)", signs);
                }
            }
            // Every type that reaches here gets a Notes field last, and ApplyTheme colors the
            // newly created controls.
            single.Text("Notes", "Notes", true);
            ApplyTheme();
        }

        private void ExerciseVisibility()
        {
            // Status and Notes always stay visible; Reason shows only when not completed, and
            // every other field only when completed.
            bool completed = single.Value("Status") == "Completed";
            foreach (KeyValuePair<string, Control> pair in single.Inputs)
            {
                if (pair.Key != "Status" && pair.Key != "Notes")
                    pair.Value.Parent.Visible = pair.Key == "Reason" ? !completed : completed;
            }
        }
    }
}
