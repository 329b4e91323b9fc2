/*
 * Builds the Enter Vitals tab and keeps it in step with the chosen period, date and enabled
 * trackers. BuildVitals lays out the header, two scrolling columns and the footer, then wires the
 * handlers. A new period rebuilds the scheduled-medication checklist through PopulateChecklist,
 * and a new date reruns UpdateTrackerVisibility. Both refresh methods return early until
 * BuildVitals has created their controls. AdjustScheduledMedicationHeight sizes the checklist
 * after every rebuild because the grid has no scroll bars of its own.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm {
        /// <summary>
        /// Enter Vitals: period, date and time; readings on the left; pain, function, notes and
        /// the scheduled-medication checklist on the right.
        /// </summary>
        private void BuildVitals() {
            // The item order matters: the last step of BuildVitals selects by the index
            // DisplayTime.DefaultPeriod returns, and the selected text is what Scheduled matches
            // against.
            period = new GoldComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            period.Items.AddRange(new object[] { "Morning", "Afternoon", "Evening", "Vitals only" });
            vitalsDate = DatePicker();
            vitalsTime = TimePicker();
            TableLayoutPanel header = EntryHeaderLayout.Create(period, vitalsDate, vitalsTime);
            header.AutoSize = true;
            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0) };
            Button current = Button("Current Date/Time", () => { DateTime now = DateTime.Now; vitalsDate.Value = now; vitalsTime.Value = now; });
            current.Tag = "Primary";
            EntryHeaderLayout.AlignAction(header, actions, current);

            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Panel leftScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }, rightScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            FlowLayoutPanel left = Flow(true), right = Flow(true);
            left.Dock = DockStyle.Top; right.Dock = DockStyle.Top;
            leftScroll.Controls.Add(left); rightScroll.Controls.Add(right);
            body.Controls.Add(leftScroll, 0, 0); body.Controls.Add(rightScroll, 1, 0);
            vitalLeft = new EntryFields(left);
            vitalLeft.CompactText("Systolic", "Systolic (mmHg)");
            vitalLeft.CompactText("Diastolic", "Diastolic (mmHg)");
            vitalLeft.CompactText("Pulse", "Pulse (bpm)");
            vitalLeft.CompactText("SpO2", "Blood Oxygen (SpO2 %)");
            vitalLeft.CompactText("BodyTemp", UnitLabel("BodyTemp", "Temperature"));
            vitalLeft.CompactText("BloodSugar", UnitLabel("BloodSugar", "Blood sugar"));
            vitalLeft.CompactText("Weight", UnitLabel("Weight", "Weight"));

            FlowLayoutPanel scores = Flow(true); scores.Padding = new Padding(0); right.Controls.Add(scores);
            vitalRight = new EntryFields(scores);
            vitalRight.Score("Pain", "Pain (0–10, optional)", () => ShowScaleGuide("Pain"));
            vitalRight.Score("Function", "Function (0–10, optional)", () => ShowScaleGuide("Function"));
            vitalRight.Text("Notes", "Notes", true);
            // Keeps the score fields at least 380 pixels wide. A client width of 500 gives 470,
            // while 300 gives 380 and the right column scrolls sideways.
            rightScroll.SizeChanged += delegate { scores.Width = Math.Max(380, rightScroll.ClientSize.Width - 30); };

            FlowLayoutPanel scheduledBox = Flow(true); scheduledBox.Padding = new Padding(0); right.Controls.Add(scheduledBox);
            scheduledBox.Controls.Add(new Label { Text = "Scheduled medications: check each one taken, or give a reason for skipping it.", AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 8, 0, 6) });
            // With ScrollBars set to None, AdjustScheduledMedicationHeight must grow the grid to
            // fit. EditOnEnter lets a single click tick a box.
            checklist = new DataGridView { Width = 560, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, EditMode = DataGridViewEditMode.EditOnEnter, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ScrollBars = ScrollBars.None };
            checklist.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Taken", HeaderText = "Taken", FillWeight = 22 });
            checklist.Columns.Add(new DataGridViewTextBoxColumn { Name = "Medication", HeaderText = "Medication", ReadOnly = true, FillWeight = 100 });
            // Skip all reads these columns by position, Cells[0] and Cells[2], so reordering them
            // breaks it.
            checklist.Columns.Add(new DataGridViewTextBoxColumn { Name = "SkipReason", HeaderText = "Reason if skipped", FillWeight = 78 });
            // A ticked box counts at once, so Save reads the state the user sees.
            checklist.CurrentCellDirtyStateChanged += delegate { if (checklist.IsCurrentCellDirty && checklist.CurrentCell is DataGridViewCheckBoxCell) checklist.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            scheduledBox.Controls.Add(checklist);
            scheduledBox.Controls.Add(Button("Skip all (note required)", () => {
                // Ends any open edit first, so a half-typed cell cannot overwrite the values set
                // below. Every box is unticked, but a reason the user already typed is kept; only
                // blank reasons get the default text. The flag stays set until PopulateChecklist
                // rebuilds the rows.
                checklist.EndEdit();
                foreach (DataGridViewRow row in checklist.Rows) { row.Cells[0].Value = false; if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[2].Value))) row.Cells[2].Value = "Skipped all — see note"; }
                skipAllWithNote = true;
                vitalRight.Inputs["Notes"].Focus();
            }));

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(header, 0, 0); root.Controls.Add(actions, 0, 1); root.Controls.Add(body, 0, 2);
            vitalsTab.Controls.Add(root);
            // Added after the Fill layout. WinForms docks later-added controls first, so the
            // footer takes the bottom and root fills what is left.
            FlowLayoutPanel footer = Footer(vitalsTab);
            Button save = Button("Save Vitals", () => Run(SaveVitals)); save.Tag = "Primary";
            footer.Controls.Add(save);
            footer.Controls.Add(Button("Clear", ClearVitals));
            // The handlers are attached before SelectedIndex is set. Changing the index from -1
            // then fires PopulateChecklist, so the checklist is filled from the start. A date
            // change rebuilds no checklist rows.
            period.SelectedIndexChanged += delegate { PopulateChecklist(); };
            vitalsDate.ValueChanged += delegate { UpdateTrackerVisibility(); };
            period.SelectedIndex = DisplayTime.DefaultPeriod(DateTime.Now);
        }

        /// <summary>
        /// One row for each active medication scheduled in the chosen period; the row's Tag is its
        /// Medication.
        /// </summary>
        private void PopulateChecklist() {
            // Each call discards the ticks and reasons on screen and clears skipAllWithNote. With
            // the Scheduled tracker off, the grid is left empty and shrinks to its header.
            if (checklist == null) return;
            checklist.Rows.Clear();
            skipAllWithNote = false;
            if (TrackerEnabled("Scheduled"))
                foreach (Medication med in Scheduled(period.Text)) {
                    // With a dose of "5 mg", the row shows the medication's text followed by " · 5
                    // mg"; a blank dose adds nothing.
                    int index = checklist.Rows.Add(false, med.ToString() + (med.Get("Dose") == "" ? "" : " · " + med.Get("Dose")), "");
                    checklist.Rows[index].Tag = med;
                }
            AdjustScheduledMedicationHeight();
        }

        /// <summary>
        /// Shows each vitals input only while its tracker is on; Weight also needs a weight day
        /// without a weight recorded yet.
        /// </summary>
        private void UpdateTrackerVisibility() {
            if (vitalLeft == null) return;
            string[] on = EnabledTrackers();
            // Hides the input's parent, so its caption goes with it. A key not in the fields, or
            // an input without a parent, is skipped silently.
            Action<EntryFields, string, bool> show = (fields, key, visible) => { Control input; if (fields.Inputs.TryGetValue(key, out input) && input.Parent != null) input.Parent.Visible = visible; };
            show(vitalLeft, "Systolic", on.Contains("BP")); show(vitalLeft, "Diastolic", on.Contains("BP"));
            foreach (string key in new[] { "Pulse", "BodyTemp", "SpO2", "BloodSugar" }) show(vitalLeft, key, on.Contains(key));
            DateTime day = vitalsDate.Value;
            // Weight shows only when the Weight tracker is on, the picked date is a weight day,
            // and no weight is yet recorded for that date.
            show(vitalLeft, "Weight", on.Contains("Weight") && IsWeightDay(day) && !HasWeightForDate(day));
            show(vitalRight, "Pain", on.Contains("PainFunction")); show(vitalRight, "Function", on.Contains("PainFunction"));
            // The checklist's parent is the box holding its caption and the Skip all button, so
            // they hide together.
            if (checklist != null && checklist.Parent != null) checklist.Parent.Visible = on.Contains("Scheduled");
        }

        /// <summary>
        /// Fits the checklist to its header and rows, so every scheduled medication shows without
        /// an inner scroll bar.
        /// </summary>
        private void AdjustScheduledMedicationHeight() {
            if (checklist == null || checklist.IsDisposed) return;
            // For example, a font height of 15 gives rows of at least 37 pixels. With a 30-pixel
            // header and three rows, the grid is 30 + 3 × 37 + 4 = 145 pixels tall.
            int height = Math.Max(scheduledRowHeight, Font.Height + 22);
            foreach (DataGridViewRow row in checklist.Rows) row.Height = height;
            checklist.Height = checklist.ColumnHeadersHeight + checklist.Rows.Count * height + 4;
        }
    }
}
