/*
 * Manages clinician-set contact triggers for the main form. A list dialog shows the saved
 * reading/text triggers plus one bowel row built from settings. A per-trigger editor builds and
 * validates a single trigger, and a separate bowel dialog edits the bowel signs, interval and
 * clinician. Reading/text changes stay in a local list until "Save triggers" writes them to
 * settings.json, while the bowel editor writes its settings at once. EvaluateBowelContactTriggers
 * compares a new bowel entry with the configured signs and interval and shows an alert dialog when
 * anything matches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// The rules are read from settings once, and add, edit and remove act only on this local
        /// list. Closing or cancelling the dialog without "Save triggers" leaves settings
        /// unchanged, because settings is only assigned inside the save handler.
        /// </summary>
        private void ShowClinicianTriggers() {
            var rules = ClinicianTrigger.Read(settings);
            using(Form dialog = new Form { Text = "Saved Triggers", Size = new Size(980,650), Font = Font, StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None })
            using(GoldContextMenuStrip addMenu = new GoldContextMenuStrip { Font = Font }) {
                DataGridView grid = Grid(); dialog.Controls.Add(grid);
                // Each column name doubles as its key and its header text, except "Name", which is
                // shown as "Trigger". The sort combo's items match these keys so they can be used
                // as column keys.
                foreach(string c in new[] { "Enabled","Name","Type","Clinician","Condition","Plan" }) { grid.Columns.Add(c,c=="Name"?"Trigger":c); grid.Columns[c].SortMode = DataGridViewColumnSortMode.Automatic; }
                FlowLayoutPanel view = Toolbar(dialog); view.Controls.Add(new Label { Text="Sort by", AutoSize=true });
                ComboBox sort = new ComboBox { Width=200, DropDownStyle=ComboBoxStyle.DropDownList }; sort.Items.AddRange(new object[]{"Clinician","Name","Type"}); sort.SelectedItem="Name"; view.Controls.Add(sort);
                Label hint = new Label { Text="Add or edit a saved trigger. Save triggers applies reading/text list changes. Bowel changes save in their editor.", AutoSize=true };
                // The hint's maximum width follows the dialog width less 48, with a floor of 100,
                // so the text wraps instead of widening the toolbar. It starts at 850 until the
                // first resize.
                view.Controls.Add(hint); dialog.ClientSizeChanged += delegate { hint.MaximumSize = new Size(Math.Max(100,dialog.ClientSize.Width - 48),0); }; hint.MaximumSize = new Size(850,0);
                // Rebuilds every row from the local rules list on each call. Each trigger row's
                // Tag holds its ClinicianTrigger, and the bowel row's Tag holds the string
                // "bowel". Edit, remove and the clinician link tell the row kinds apart by testing
                // whether the Tag casts to ClinicianTrigger.
                Action refresh = delegate {
                    grid.Rows.Clear();
                    foreach(ClinicianTrigger r in rules) { int row = grid.Rows.Add(r.Enabled?"Yes":"No", r.Name, TriggerTypeLabel(r), ClinicianName(r.ClinicianId), TriggerCondition(r), r.Instructions); grid.Rows[row].Tag = r; }
                    string[] signs = EnabledBowelAlertSigns(); int days = BowelNoMovementDays();
                    // The bowel row appears only when at least one sign is enabled or the interval
                    // is positive. For example, two signs A and B with days 3 give the condition
                    // "A, B; no movement ≥3 days". Days 0 gives just "A, B".
                    if(signs.Length > 0 || days > 0) { int row = grid.Rows.Add("Yes","Bowel signs and interval","Bowel",ClinicianName(Setting("bowelTriggerClinicianId","")), String.Join(", ", signs) + (days>0 ? "; no movement ≥" + days + " days" : ""), "Configured bowel contact plan"); grid.Rows[row].Tag = "bowel"; }
                    ThemeControl(grid);
                    // Swaps each Clinician cell for a link cell holding the same name, so a click
                    // raises CellContentClick and opens the contact card.
                    foreach(DataGridViewRow row in grid.Rows) row.Cells["Clinician"] = new DataGridViewLinkCell { Value = row.Cells["Clinician"].Value, LinkColor = gold, VisitedLinkColor = gold, ActiveLinkColor = Color.DeepSkyBlue };
                    // sort.Text is a column key because the combo items match the column names.
                    // The ascending sort is applied again after every rebuild, since Rows.Clear
                    // and Rows.Add discard the previous ordering.
                    if(sort.SelectedItem != null) grid.Sort(grid.Columns[sort.Text], System.ComponentModel.ListSortDirection.Ascending);
                };
                Action edit = delegate {
                    if(grid.CurrentRow == null) return;
                    ClinicianTrigger old = grid.CurrentRow.Tag as ClinicianTrigger;
                    // A row without a ClinicianTrigger tag is the bowel row. It opens the bowel
                    // editor, which saves on its own, and then refreshes so the row reflects any
                    // new settings.
                    if(old == null) { ShowBowelAlertSettings(); refresh(); return; }
                    ClinicianTrigger changed = EditClinicianTrigger(old);
                    // The edited copy keeps the original Id, so removing the old object and adding
                    // the new one replaces it. The list position changes, but the display order
                    // comes from the grid sort.
                    if(changed != null) { rules.Remove(old); rules.Add(changed); refresh(); }
                };
                addMenu.Items.Add("Bowel signs and interval", null, delegate { Run(delegate { ShowBowelAlertSettings(); refresh(); }); });
                addMenu.Items.Add("Reading or text condition", null, delegate { Run(delegate { ClinicianTrigger r = EditClinicianTrigger(null); if(r != null) { rules.Add(r); refresh(); } }); });
                // The button's own click action is empty. Its added Click handler drops the menu
                // just below the button.
                FlowLayoutPanel actions = Footer(dialog); Button add = Button("Add trigger", delegate {}); add.Click += delegate { addMenu.Show(add, new Point(0,add.Height)); }; actions.Controls.Add(add);
                actions.Controls.Add(Button("Edit selected", delegate { Run(edit); }));
                actions.Controls.Add(Button("Remove selected", delegate { Run(delegate {
                    if(grid.CurrentRow == null) return; ClinicianTrigger old = grid.CurrentRow.Tag as ClinicianTrigger;
                    // The bowel row cannot be removed from this list. The user is pointed to the
                    // bowel editor instead. Removing a trigger row only takes it out of the local
                    // list until the next save.
                    if(old == null) { AppDialog.Show(dialog, "Clear the selected signs and interval in the bowel editor, then save its settings.", "Bowel triggers", MessageBoxButtons.OK, MessageBoxIcon.None); ShowBowelAlertSettings(); }
                    else rules.Remove(old); refresh();
                }); }));
                Button save = Button("Save triggers", delegate { Run(delegate {
                    // Works on a copy of settings. If store.Write throws, the assignment and Close
                    // are skipped, so the in-memory settings and the open dialog stay as they
                    // were. The copy also carries any bowel settings already saved from the bowel
                    // editor.
                    Dictionary<string,object> candidate = new Dictionary<string,object>(settings);
                    candidate["clinicianTriggers"] = rules.Select(t => t.Data()).ToArray(); store.Write("settings.json", candidate); settings = candidate; dialog.Close();
                }); }); save.Tag = "Primary"; actions.Controls.Add(save); actions.Controls.Add(Button("Cancel", delegate { dialog.Close(); }));
                sort.SelectedIndexChanged += delegate { refresh(); };
                // A header click arrives with index -1 and is ignored. Double-clicking the
                // Clinician column does not edit, because that column's link opens the contact
                // instead.
                grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if(e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name != "Clinician") Run(edit); };
                grid.CellContentClick += delegate(object sender, DataGridViewCellEventArgs e) { if(e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "Clinician") Run(delegate {
                    ClinicianTrigger rule = grid.Rows[e.RowIndex].Tag as ClinicianTrigger;
                    // The bowel row has no trigger object, so its clinician comes from the
                    // bowelTriggerClinicianId setting.
                    string id = rule == null ? Setting("bowelTriggerClinicianId","") : rule.ClinicianId;
                    ContactCard clinician = ContactBook.Clinician(Contacts(), id, "");
                    // When no contact matches the id, including an empty id, the click does
                    // nothing.
                    if(clinician != null) ShowContact(clinician);
                }); };
                refresh(); ThemeControl(dialog); FitContactDialog(dialog); dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Systolic and Diastolic share the "Blood pressure" label. Other numeric fields use their
        /// field label. Text triggers use the label for their scope, falling back to "Recorded
        /// text" for the empty "any entry" scope or for a scope with no tracker label.
        /// </summary>
        private string TriggerTypeLabel(ClinicianTrigger rule) {
            if(rule.Field == "Systolic" || rule.Field == "Diastolic") return "Blood pressure";
            if(rule.IsNumeric) return TriggerFieldLabel(rule.Field);
            return TrackerLabels.ContainsKey(rule.Scope)? TrackerLabels[rule.Scope] : "Recorded text";
        }
        /// <summary>
        /// Returns null when the dialog is closed or cancelled. Otherwise it returns a new
        /// validated trigger and never modifies the original, so the caller decides whether to
        /// replace it.
        /// </summary>
        private ClinicianTrigger EditClinicianTrigger(ClinicianTrigger original) {
            ClinicianTrigger result = null;
            using(Form dialog = new Form { Text = original == null ? "Add clinician-set trigger" : "Edit clinician-set trigger", Size = new Size(720,710), MinimumSize = new Size(620,480), StartPosition = FormStartPosition.CenterParent, Font = Font, AutoScaleMode = AutoScaleMode.None }) {
                Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; dialog.Controls.Add(page);
                FlowLayoutPanel body = Flow(true); body.Dock = DockStyle.Top; page.Controls.Add(body);
                EntryFields fields = new EntryFields(body);
                TextBox name = fields.Text("Name","Trigger name",false); name.Width = 540; name.Text = original == null ? "" : original.Name;
                ComboBox clin = ClinicianPicker(original == null ? "" : original.ClinicianId); fields.Add("Clinician","Clinician",clin);
                // The first choice has an empty key and means any entry type. The entry types,
                // plus an added "Vitals" choice, follow it, sorted by label ignoring case.
                ComboBox scope = new ComboBox { Width=540, DropDownStyle=ComboBoxStyle.DropDownList }; scope.Items.Add(new Choice("","Any entry with this field")); scope.Items.AddRange(types.Concat(new[] { new Choice("Vitals","Enter Vitals") }).OrderBy(t => t.Label, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray()); scope.SelectedIndex = 0;
                // If the original scope matches no item, the selection stays on the "any entry"
                // choice at index 0.
                if(original != null) for(int i=0;i<scope.Items.Count;i++) if(((Choice)scope.Items[i]).Key == original.Scope) scope.SelectedIndex = i;
                fields.Add("Scope","Entry type",scope);
                ComboBox fld = new ComboBox { Width=540, DropDownStyle=ComboBoxStyle.DropDownList }; foreach(string k in ClinicianTrigger.NumericFields.Concat(ClinicianTrigger.TextFields).OrderBy(k => TriggerFieldLabel(k), StringComparer.OrdinalIgnoreCase)) fld.Items.Add(new Choice(k,TriggerFieldLabel(k))); fields.Add("Field","Reading or recorded text field",fld);
                ComboBox comp = new ComboBox { Width=540, DropDownStyle=ComboBoxStyle.DropDownList, Sorted=true }; fields.Add("Comparison","Condition",comp);
                TextBox value = fields.Text("Value","Threshold or text to match",false); value.Width=540;
                CheckBox enabled = new CheckBox { Text="Enabled", AutoSize=true, Checked=original == null || original.Enabled }; body.Controls.Add(enabled);
                TextBox inst = fields.Text("Instructions","Clinician's instructions",true); inst.Width=540; inst.Height=140; inst.Text=original==null?"":original.Instructions;
                // Runs whenever the field changes. It rebuilds the comparison list for numeric or
                // text fields, clears the chosen comparison and the value, and relabels the value
                // box with the field's display unit when there is one.
                Action update = delegate { comp.Items.Clear(); bool numeric = fld.SelectedItem != null && ClinicianTrigger.NumericFields.Contains(((Choice)fld.SelectedItem).Key);
                    if(numeric) { comp.Items.Add(new Choice(">=","At or above (≥)")); comp.Items.Add(new Choice("<=","At or below (≤)")); comp.Items.Add(new Choice(">","Above (>)")); comp.Items.Add(new Choice("<","Below (<)")); comp.Items.Add(new Choice("=","Exactly (=)")); }
                    else { comp.Items.Add(new Choice("equals","Text equals (ignores case)")); comp.Items.Add(new Choice("contains","Text contains (ignores case)")); } comp.SelectedIndex=-1; value.Text="";
                    string unit = numeric ? UnitConversions.Unit(((Choice)fld.SelectedItem).Key, MetricUnits) : "";
                    fields.SetLabel("Value",numeric?"Threshold"+(unit==""?"":" ("+unit+")")+" — use a decimal point":"Text to match in the recorded field"); };
                fld.SelectedIndexChanged += delegate { update(); };
                // The order matters here. Selecting the field fires update, which refills the
                // comparisons and clears the value, so the operator and the value must be restored
                // afterwards. Numeric thresholds are stored in canonical units and are converted
                // to the current display units before being shown.
                if(original != null) { for(int i=0;i<fld.Items.Count;i++) if(((Choice)fld.Items[i]).Key == original.Field) fld.SelectedIndex=i; for(int i=0;i<comp.Items.Count;i++) if(((Choice)comp.Items[i]).Key == original.Operator) comp.SelectedIndex=i; value.Text = original.IsNumeric ? UnitConversions.Format(UnitConversions.ToDisplay(original.Field, original.Threshold, MetricUnits)) : original.MatchText; }
                FlowLayoutPanel actions = Footer(dialog); Button ok = Button("Use trigger", delegate { Run(delegate {
                    // The scope and clinician combos are cast without a null check. Scope always
                    // has a selection because index 0 is preselected.
                    if(fld.SelectedItem == null || comp.SelectedItem == null) throw new Exception("Choose a field and condition.");
                    // Editing keeps the original Id. Adding creates a GUID in "N" format, which is
                    // 32 hex digits with no hyphens. MatchText takes the raw value text even for
                    // numeric fields.
                    ClinicianTrigger item = new ClinicianTrigger { Id = original == null ? Guid.NewGuid().ToString("N") : original.Id, Name = name.Text.Trim(), Field = ((Choice)fld.SelectedItem).Key, Operator = ((Choice)comp.SelectedItem).Key, Scope = ((Choice)scope.SelectedItem).Key, Enabled = enabled.Checked, Instructions = inst.Text.Trim(), MatchText = value.Text, ClinicianId = ((Choice)clin.SelectedItem).Key };
                    // Parsing uses the invariant culture, so "37.5" is accepted while "37,5"
                    // fails. NaN and infinity are rejected. The entered number is treated as a
                    // display-unit value and converted to canonical units before it is stored.
                    if(item.IsNumeric) { double entered; if(!Double.TryParse(value.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out entered) || Double.IsNaN(entered) || Double.IsInfinity(entered)) throw new Exception("Enter a finite numeric threshold using a decimal point."); item.Threshold = UnitConversions.ToCanonical(item.Field, entered, MetricUnits); }
                    // Validate runs last, and result is set only if it does not throw. A rejected
                    // trigger therefore leaves the dialog open and returns nothing.
                    item.Validate(); result = item; dialog.Close(); }); }); ok.Tag="Primary"; actions.Controls.Add(ok); actions.Controls.Add(Button("Cancel", delegate { dialog.Close(); }));
                ThemeControl(dialog); dialog.ShowDialog(this);
            }
            return result;
        }
        private string[] EnabledBowelAlertSigns() { return SettingList("bowelAlertSigns", new string[0]); }
        /// <summary>
        /// Blank, non-numeric, zero or negative settings all yield 0, which callers treat as the
        /// interval check being off.
        /// </summary>
        private int BowelNoMovementDays() { int days; return int.TryParse(Setting("bowelNoMovementDays",""), out days) && days > 0 ? days : 0; }
        /// <summary>
        /// Signs match the configured list ignoring case. The interval check runs only for a "No
        /// bowel movement" event. It finds the latest other bowel event at or before the given time
        /// and counts calendar days. For example, a last movement on the 1st at 23:00 and an entry
        /// on the 4th at 08:00 give a gap of 3, which matches a threshold of 3. With no earlier
        /// bowel event there is no interval match.
        /// </summary>
        private void EvaluateBowelContactTriggers(DateTime when, string eventName, string[] selectedSigns) {
            var matches = new List<string>(); string[] configured = EnabledBowelAlertSigns();
            foreach(string sign in selectedSigns ?? new string[0]) if(configured.Contains(sign, StringComparer.OrdinalIgnoreCase)) matches.Add(sign);
            int days = BowelNoMovementDays();
            if(days > 0 && eventName.Equals("No bowel movement", StringComparison.OrdinalIgnoreCase)) {
                Record previous = records.Where(r => r.Kind == "Symptoms / Events" && r.Get("Category") == "Bowel" && !r.Get("Event").Equals("No bowel movement", StringComparison.OrdinalIgnoreCase) && r.Moment <= when).OrderByDescending(r => r.Moment).FirstOrDefault();
                if(previous != null) { int gap = (when.Date - previous.Moment.Date).Days; if(gap >= days) matches.Add("No bowel movement for " + gap + " days (configured threshold: " + days + ")"); }
            }
            // Distinct uses the default case-sensitive comparison, so it only removes exact
            // duplicate sign strings before they are listed in the alert.
            if(matches.Count > 0) ShowBowelContactAlert(matches.Distinct().ToArray());
        }
        private void ShowBowelContactAlert(string[] matches) {
            string message = "This bowel entry matches your configured contact-clinician trigger(s):\r\n\r\n• " + String.Join("\r\n• ", matches)
                + "\r\n\r\nFollow the contact plan you chose for these triggers. If symptoms feel urgent or severe, seek urgent/emergency care.";
            string clinician = ClinicianName(Setting("bowelTriggerClinicianId","")); if(clinician != "") message += "\r\n\r\nClinician: " + clinician;
            // The size scales with the font height and is clamped. For example, a font height of
            // 20 gives a width of 20×34 = 680, raised to 720, and a height of 20×18 = 360, raised
            // to 400.
            int width = Math.Max(720, Math.Min(980, this.Font.Height * 34)); int height = Math.Max(400, Math.Min(700, this.Font.Height * 18));
            using(Form dialog = new Form { Text="Clinician-Set Trigger — Bowel", StartPosition=FormStartPosition.CenterParent, Size=new Size(width,height), MinimumSize=new Size(Math.Min(width,720),Math.Min(height,400)), AutoScaleMode=AutoScaleMode.Dpi, Font=this.Font, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, ShowInTaskbar=false }) {
                TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(20),Margin=new Padding(0)};
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
                root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Label body=new Label{Text=message,Dock=DockStyle.Fill,AutoSize=false,TextAlign=ContentAlignment.TopLeft,Padding=new Padding(8),Margin=new Padding(0,0,0,12)};
                root.Controls.Add(body,0,0);
                // OK is also set as the AcceptButton below, so pressing Enter closes the alert.
                FlowLayoutPanel actions=Flow(false); actions.Dock=DockStyle.Fill; actions.AutoSize=true; actions.Padding=new Padding(0); actions.Margin=new Padding(0); Button ok=Button("OK",delegate{ dialog.DialogResult=DialogResult.OK; dialog.Close(); }); ok.Tag="Primary"; actions.Controls.Add(ok);
                root.Controls.Add(actions,0,1); dialog.Controls.Add(root); dialog.AcceptButton=ok; ThemeControl(dialog); dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Edits the bowel clinician, the no-movement interval and the enabled signs. The bowel row
        /// in the trigger list and EvaluateBowelContactTriggers both read these settings.
        /// </summary>
        private void ShowBowelAlertSettings() {
            using(Form dialog=new Form{Text="Clinician-Set Triggers — Bowel",Size=new Size(720,650),MinimumSize=new Size(580,470),StartPosition=FormStartPosition.CenterParent,AutoScaleMode=AutoScaleMode.Dpi,Font=this.Font})
            {
                TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(12)};
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); dialog.Controls.Add(root);
                FlowLayoutPanel top=Flow(true);
                top.Padding=new Padding(0);
                top.Controls.Add(new Label{Text="Choose bowel signs and interval. Clinician is optional.",AutoSize=true});
                ComboBox bowelClinician=ClinicianPicker(Setting("bowelTriggerClinicianId",""));
                top.Controls.Add(bowelClinician);
                root.Controls.Add(top,0,0);
                FlowLayoutPanel intervalRow=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Margin=new Padding(0,0,0,12)};
                intervalRow.Controls.Add(new Label{Text="No bowel movement for",AutoSize=true,Margin=new Padding(0,7,8,0)});
                TextBox days=new TextBox{Width=80,Text=Setting("bowelNoMovementDays","")};
                intervalRow.Controls.Add(days);
                intervalRow.Controls.Add(new Label{Text="days (leave blank to disable)",AutoSize=true,Margin=new Padding(8,7,0,0)});
                root.Controls.Add(intervalRow,0,1);
                CheckedListBox list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,IntegralHeight=false};
                string[] enabled=EnabledBowelAlertSigns();
                // Only the signs in BowelAlertSigns are offered, and they are checked when found
                // in the configured list, ignoring case. A configured sign outside that list is
                // not shown and is dropped on save, because the saved list is built from the
                // checked items only.
                foreach(string sign in BowelAlertSigns) list.Items.Add(sign, enabled.Contains(sign,StringComparer.OrdinalIgnoreCase));
                root.Controls.Add(list,0,2);
                // The days value must be blank or 1 to 30, and it is checked before any setting is
                // assigned. Blank is stored as an empty string, which BowelNoMovementDays reads as
                // 0, meaning disabled. These settings go to disk at once, separately from the
                // trigger list's Save, on a copy that is swapped in only after the write succeeds.
                FlowLayoutPanel actions=Flow(false); actions.AutoSize=true; Button save=Button("Save triggers",delegate{ Run(delegate { string dayText=days.Text.Trim(); if(dayText!="") { int d; if(!int.TryParse(dayText,out d)||d<1||d>30) throw new Exception("No-bowel-movement days must be blank or from 1 to 30."); } Dictionary<string,object> candidate=new Dictionary<string,object>(settings); candidate["bowelTriggerClinicianId"]=((Choice)bowelClinician.SelectedItem).Key; candidate["bowelNoMovementDays"]=dayText; candidate["bowelAlertSigns"]=list.CheckedItems.Cast<string>().ToArray(); store.Write("settings.json", candidate); settings=candidate; dialog.DialogResult=DialogResult.OK; dialog.Close(); }); }); save.Tag="Primary";
                // Cancel closes without writing anything. Callers in the trigger list refresh
                // after this dialog either way.
                actions.Controls.Add(save); actions.Controls.Add(Button("Cancel",delegate{ dialog.Close(); })); root.Controls.Add(actions,0,3); ThemeControl(dialog); dialog.ShowDialog(this);
            }
        }
    }
}
