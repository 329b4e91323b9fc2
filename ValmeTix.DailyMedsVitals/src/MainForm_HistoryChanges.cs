/*
 * Builds the History tools for the main form: CSV export, a plain-text record snapshot, a details
 * viewer, the edit and delete (VOID) dialogs, a read-only audit trail viewer, and the metric and
 * date-range filter behind the History list. These pieces share the form's `records`, its `metric`
 * and `range` combo text, `historyGrid`, `settings`, `store` and the cloud sync flags.
 * `RecordSnapshot` is the common formatter; the details viewer, the change dialog, its review
 * preview and the audit viewer all call it. A History change goes from selecting a row, through
 * the edit or VOID dialog and the review dialog, to `store.SaveHistoryAction`, and then the data
 * is reloaded and the edited row is selected again.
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
        /// Both candidate lists and the unit setting are captured before the dialog opens, so the
        /// counts shown in the radio labels and the unit note match exactly what gets written.
        /// </summary>
        private void ExportHistoryCsv() {
            var visible = VisibleRecords().ToList();
            // Unlike `VisibleRecords`, this list ignores the History metric and range filters and
            // takes every loaded record, newest first.
            var active = records.OrderByDescending(r => r.Moment).ToList();
            bool metricUnits = MetricUnits;
            using (Form dialog = new Form()) {
                dialog.Text="Export History CSV"; dialog.Size=new Size(680,360); dialog.StartPosition=FormStartPosition.CenterParent; dialog.Font=Font;
                dialog.AutoScaleMode = AutoScaleMode.None; dialog.MinimizeBox=false; dialog.ShowInTaskbar=false;
                FlowLayoutPanel body=Flow(true); body.Dock=DockStyle.Fill; body.AutoScroll=true; dialog.Controls.Add(body);
                RadioButton visibleChoice=new RadioButton{Text="Records shown in History (" + visible.Count.ToString() + ")",AutoSize=true,Checked=true};
                RadioButton activeChoice=new RadioButton{Text="All active history (" + active.Count.ToString() + ")",AutoSize=true};
                body.Controls.Add(visibleChoice); body.Controls.Add(activeChoice);
                body.Controls.Add(new Label{Text="Units: " + (metricUnits ? "Metric (SI)" : "US / Imperial") + ". Export includes readings, medication details and full notes. Corrected and VOID originals stay in the audit trail and are excluded from this export.",AutoSize=true,MaximumSize=new Size(590,0),Margin=new Padding(3,12,3,12)});
                // Giving the button a `DialogResult` makes `ShowDialog` return OK when it closes
                // the dialog; Cancel and the window close box return other results, which end the
                // export.
                FlowLayoutPanel footer=Footer(dialog); Button choose=Button("Choose file",()=>dialog.Close()); choose.DialogResult=DialogResult.OK; choose.Tag="Primary"; footer.Controls.Add(choose);
                Button cancel=Button("Cancel",()=>dialog.Close()); cancel.DialogResult=DialogResult.Cancel; footer.Controls.Add(cancel);
                dialog.CancelButton=cancel; ThemeControl(dialog);
                if (dialog.ShowDialog(this)!=DialogResult.OK) return;
                var selected = activeChoice.Checked ? active : visible;
                // An empty selection, for example a History filter with nothing in range, throws
                // before any file dialog opens.
                if (selected.Count==0) throw new Exception("There are no records in the selected export. Choose another History filter or all active history.");
                using (SaveFileDialog dlg=new SaveFileDialog()) {
                    dlg.Title="Save History CSV"; dlg.Filter="CSV files (*.csv)|*.csv"; dlg.DefaultExt="csv"; dlg.AddExtension=true; dlg.OverwritePrompt=true;
                    // The suggested file name carries a local timestamp down to the second, so
                    // repeated exports do not propose the same name.
                    dlg.FileName="DailyMedsVitals-History-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".csv";
                    if (dlg.ShowDialog(this)!=DialogResult.OK) return;
                    HistoryCsv.Save(dlg.FileName,selected,metricUnits);
                    status.Text="Exported " + selected.Count.ToString() + " history record(s) to CSV.";
                    AppDialog.Show(this,"Exported " + selected.Count.ToString() + " history record(s)." + Environment.NewLine + dlg.FileName,"CSV export saved",MessageBoxButtons.OK,MessageBoxIcon.None);
                }
            }
        }
        /// <summary>
        /// Returns early if any of the three controls is still null, so nothing partial is written
        /// to settings. The selected row is remembered by its `Raw` text, and each column width by
        /// the column name.
        /// </summary>
        private void SaveHistoryPreferences() {
            if (metric==null || range==null || historyGrid==null)return;
            settings["historyMetric"]=metric.Text;
            settings["historyRange"]=range.Text;
            if(historyGrid.CurrentRow!=null && historyGrid.CurrentRow.Tag is Record)settings["historySelectedRaw"]=((Record)historyGrid.CurrentRow.Tag).Raw;
            foreach(DataGridViewColumn c in historyGrid.Columns)settings["historyWidth_"+c.Name]=c.Width;
        }
        /// <summary>
        /// An unrecognized record is shown as its parse error plus the original raw text. Any other
        /// record becomes a date line, a type line, and one line for each field that is present;
        /// fields with no value are skipped.
        /// </summary>
        private string RecordSnapshot(Record r) {
            if(!r.Recognized)return "Unrecognized record (preserved): "+r.Error+Environment.NewLine+"Original: "+r.Raw;
            List<string> lines=new List<string>();
            // The invariant culture keeps the AM/PM text and digits the same whatever the system
            // locale is.
            lines.Add(r.Moment.ToString("yyyy-MM-dd hh:mm tt",CultureInfo.InvariantCulture));
            lines.Add("Record type: "+(r.Type=="SpO2"?"Blood Oxygen (SpO2)":r.Type=="InjectionSkipped"?"Skipped injection":r.Type));
            foreach(string key in new[]{"Systolic","Diastolic","Pulse","BloodSugar","BodyTemp","SpO2","Weight","Pain","Function","Distance","Severity","AverageHeartRate","MaximumHeartRate","Steps","PainBefore","PainAfter","FunctionBefore","FunctionAfter","OutdoorTemp","Humidity","Pressure","PressureChange","Rain","Kp"}){
                // `DisplayRecord` returns null for a missing reading and, when it returns a value,
                // converts it to the current unit system.
                double? value=UnitConversions.DisplayRecord(r,key,MetricUnits);
                // The "0.##" format drops trailing zeros and rounds to two places, so 120 prints
                // as "120" and 37.456 as "37.46". A unit beginning with "/" is joined with no
                // space; any other unit is added after a space.
                if(value!=null){string unit=UnitConversions.Unit(key,MetricUnits);lines.Add((key=="SpO2"?"Blood Oxygen (SpO2)":key)+": "+value.Value.ToString("0.##",CultureInfo.InvariantCulture)+(unit==""?"":(unit.StartsWith("/")?unit:" "+unit)));}
            }
            foreach(string key in new[]{"Status","Medication","Dose","Reason","Event","Category","Treatment","Response","Site","Notes","MedsTaken","MedsSkipped","WorkoutTime","PausedTime","AveragePace","Effort","OriginallyDue","NextPlannedDate"}){
                // Average pace is computed by `UnitConversions.Pace` for the current units rather
                // than read from the raw field. Every other text field is read directly, and empty
                // values are left out.
                string value=key=="AveragePace"?UnitConversions.Pace(r,MetricUnits):r.Get(key); if(value!="")lines.Add(key+": "+value);
            }
            // Weather and space-weather details are found by searching the raw text for marker
            // segments, not through parsed fields.
            if(r.Raw.Contains("/Weather:"))lines.Add(WeatherRecordInfo.Details(r.Raw,MetricUnits));
            if(r.Raw.Contains("/SpaceWeather:Unavailable"))lines.Add("Space weather: unavailable at save time.");
            if(r.Raw.Contains("/SpaceWeather:Kp"))lines.Add("Space weather source: NOAA SWPC (https://www.swpc.noaa.gov/products/planetary-k-index).");
            foreach(string prefix in new[]{"EnvironmentLocation:","EnvironmentTimeZone:"}){
                // The raw record is split on "/", and the first segment starting with the prefix
                // is used. A segment such as "EnvironmentLocation:X" produces the line
                // "EnvironmentLocation: " followed by X passed through `Record.Decode`.
                string part=r.Raw.Split('/').FirstOrDefault(p=>p.StartsWith(prefix,StringComparison.Ordinal));
                if(part!=null)lines.Add(prefix+" "+Record.Decode(part.Substring(prefix.Length)));
            }
            return string.Join(Environment.NewLine,lines);
        }
        /// <summary>
        /// The snapshot is built once, so the Copy button puts on the clipboard exactly the text
        /// shown.
        /// </summary>
        private void ShowRecordDetails(Record r) {
            using (Form dialog=new Form()) {
            dialog.Text="Entry details"; dialog.Size=new Size(680,460); dialog.MinimumSize=new Size(520,360); dialog.StartPosition=FormStartPosition.CenterParent; dialog.KeyPreview=true; dialog.AutoScaleMode=AutoScaleMode.Dpi; dialog.Font=Font;
            string details=RecordSnapshot(r);
            TextBox t=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Text=details,BackColor=Color.FromArgb(39,54,70),ForeColor=gold}; t.Tag="DarkReadOnly"; dialog.Controls.Add(t);
            FlowLayoutPanel footer=Footer(dialog); footer.Controls.Add(Button("Copy Record",()=>{Clipboard.SetText(details);status.Text="Formatted record copied.";}));
            Button close=Button("Close",()=>dialog.Close()); footer.Controls.Add(close); dialog.CancelButton=close;
            // On show, the caret moves to the top and focus goes to Close. `KeyPreview` lets the
            // form's `KeyDown` handler catch Escape before the text box does.
            dialog.Shown+=(s,e)=>{t.Select(0,0);t.ScrollToCaret();close.Focus();}; dialog.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Escape){dialog.Close();e.Handled=true;}};
            ThemeControl(dialog);dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Returns true only when the Yes button closes the dialog. The No button, Escape (the
        /// cancel button) and the window close box all return false.
        /// </summary>
        private bool ReviewHistoryChange(Form owner,string preview){
            using (Form review=new Form()) {
            review.Text="Review History change";review.Size=new Size(720,580);review.MinimumSize=new Size(520,360);review.StartPosition=FormStartPosition.CenterParent;review.AutoScaleMode=AutoScaleMode.Dpi;review.Font=Font;
            TextBox text=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=preview};text.Tag="DarkReadOnly";review.Controls.Add(text);
            FlowLayoutPanel footer=Footer(review);Button yes=Button("Yes — save change",()=>review.Close());yes.DialogResult=DialogResult.Yes;yes.Tag="Primary";footer.Controls.Add(yes);Button no=Button("No — go back",()=>review.Close());no.DialogResult=DialogResult.No;footer.Controls.Add(no);review.CancelButton=no;ThemeControl(review);
            return review.ShowDialog(owner)==DialogResult.Yes;
            }
        }
        private void ShowHistoryChange(bool markVoid) {
            // Changes are refused while a sync or backup is running. The same check is repeated
            // after the review dialog, because a sync can start while the dialog is open.
            if(cloudSyncRunning||cloudBackupRunning)throw new Exception("Wait for synchronization to finish before changing History.");
            Record original=historyGrid.CurrentRow==null?null:historyGrid.CurrentRow.Tag as Record;
            if(original==null)throw new Exception("Select an entry in History first.");
            HistoryEdit edit=markVoid?null:new HistoryEdit(original,MetricUnits);
            using (Form dialog=new Form()) {
            dialog.Text=markVoid?"Delete Record":"Edit Record"; dialog.Size=new Size(780,720); dialog.MinimumSize=new Size(620,480); dialog.StartPosition=FormStartPosition.CenterParent; dialog.AutoScaleMode=AutoScaleMode.Dpi; dialog.Font=Font;
            Panel scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true};dialog.Controls.Add(scroll);FlowLayoutPanel body=Flow(true);body.Dock=DockStyle.Top;scroll.Controls.Add(body);
            EntryFields fields=new EntryFields(body);TextBox originalText=new TextBox{ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=RecordSnapshot(original),Width=680,Height=140};originalText.Tag="DarkReadOnly";
            body.Controls.Add(new Label{Text="Original entry — retained in the audit trail",AutoSize=true});body.Controls.Add(originalText);
            GoldDateTimePicker dp=null,tp=null;
            if(edit!=null){
                FlowLayoutPanel dateLine=Flow(false);dateLine.Padding=new Padding(0);dp=DatePicker();tp=TimePicker();dp.Value=original.Moment;tp.Value=original.Moment;
                dateLine.Controls.Add(new Label{Text="Date",AutoSize=true,Margin=new Padding(4,9,6,4)});dateLine.Controls.Add(dp);dateLine.Controls.Add(new Label{Text="Time",AutoSize=true,Margin=new Padding(12,9,6,4)});dateLine.Controls.Add(tp);body.Controls.Add(dateLine);
                foreach(HistoryEditField field in edit.Fields){
                    // Period offers the four standard choices plus the current value, with
                    // `Distinct` removing duplicates. A current value of "Evening" gives four
                    // options; a value outside the standard set adds a fifth, so the value is
                    // never lost.
                    if(field.Key=="Period")fields.Combo(field.Key,field.Label,new[]{"Morning","Afternoon","Evening","Vitals only"}.Concat(new[]{field.Value}).Distinct().ToArray(),false).Text=field.Value;
                    else fields.Text(field.Key,field.Label,field.Key=="Notes"||field.Key.StartsWith("Meds",StringComparison.Ordinal)).Text=field.Value;
                }
            } else body.Controls.Add(new Label{Text="This removes the entry from active History and graphs. Its original details and your explanation remain in the audit trail.",AutoSize=true,MaximumSize=new Size(680,0)});
            TextBox reason=fields.Text("AuditReason",markVoid?"Reason for deleting record (required)":"Reason for correction (required)",true);
            FlowLayoutPanel footer=Footer(dialog);
            Button save=Button(markVoid?"Delete Record":"Review and save",()=>Run(()=>{
                if(string.IsNullOrWhiteSpace(reason.Text))throw new Exception("An explanation is required.");
                // The replacement raw text is built from the combined date and time plus a map
                // from each field key to its current input text. A VOID has an empty replacement.
                string replacement=edit==null?"":edit.Build(CombineDateAndTime(dp.Value,tp.Value),edit.Fields.ToDictionary(field=>field.Key,field=>fields.Inputs[field.Key].Text));
                // If the rebuilt raw text equals the original, nothing was changed, and the
                // correction is rejected.
                if(edit!=null&&replacement==original.Raw)throw new Exception("Change at least one entry field before saving a correction.");
                // The corrected preview comes from parsing the replacement raw text, so the
                // reviewer sees the record as it will be read back after saving.
                string preview=markVoid?"Delete this record from active History and graphs? Its original details remain in the audit trail.\n\n"+RecordSnapshot(original):"Save this correction?\n\nCorrected entry:\n"+RecordSnapshot(Record.Parse(replacement));
                preview+="\n\nExplanation: "+reason.Text.Trim();
                if(!ReviewHistoryChange(dialog,preview))return;
                if(cloudSyncRunning||cloudBackupRunning)throw new Exception("Synchronization started. Wait for it to finish, then try again.");
                // Data is reloaded from the store before the views are refreshed, so the grid,
                // graphs, cloud status and PRN timing all reflect the saved action. A sync is then
                // scheduled to carry the change.
                store.SaveHistoryAction(markVoid?"VOID":"CORRECT",original.Raw,replacement,reason.Text);ReloadData();RefreshAll();UpdateCloudStatus();UpdatePrnTimingDisplay();ScheduleAutomaticCloudSync();
                // After the refresh, the first grid row whose raw text equals the replacement is
                // selected again. Nothing is selected after a delete.
                if(replacement!="")foreach(DataGridViewRow row in historyGrid.Rows){Record r=row.Tag as Record;if(r!=null&&r.Raw==replacement){historyGrid.CurrentCell=row.Cells[0];break;}}
                // Setting `DialogResult` before closing marks the change dialog as completed. A
                // review answered No returns earlier and leaves the dialog open for more edits.
                status.Text=markVoid?"Record deleted from active History; original retained in audit trail.":"Correction saved locally; original retained in audit trail.";dialog.DialogResult=DialogResult.OK;dialog.Close();
            })); save.Tag="Primary"; footer.Controls.Add(save);Button cancel=Button("Cancel",()=>dialog.Close());cancel.DialogResult=DialogResult.Cancel;footer.Controls.Add(cancel);dialog.CancelButton=cancel;
            ThemeControl(dialog);dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// The audit rows are sorted newest first by `AuditUpdatedAt`. Each grid row keeps its
        /// change dictionary in `Tag`, and each cell's tooltip holds the full cell text for columns
        /// too narrow to show it.
        /// </summary>
        private void ShowHistoryAudit() {
            using (Form dialog=new Form()) {
            dialog.Text="History audit trail — read-only";dialog.Size=new Size(1000,650);dialog.MinimumSize=new Size(620,440);dialog.StartPosition=FormStartPosition.CenterParent;dialog.AutoScaleMode=AutoScaleMode.Dpi;dialog.Font=Font;
            DataGridView audit=Grid();dialog.Controls.Add(audit);
            foreach(string column in new[]{"Changed","Action","Original entry","Replacement entry","Reason"})audit.Columns.Add(column,column);
            foreach (var change in store.HistoryAudit().OrderByDescending(AuditUpdatedAt)) {
                string originalRaw=Store.Text(change,"OriginalRecord"),replacementRaw=Store.Text(change,"ReplacementRecord");
                int row=audit.Rows.Add(DisplayTime.Saved(Store.Text(change,"ChangedAt")),Store.Text(change,"Action"),RecordPresentation.Readings(Record.Parse(originalRaw),MetricUnits),replacementRaw==""?"":RecordPresentation.Readings(Record.Parse(replacementRaw),MetricUnits),Store.Text(change,"Reason"));
                audit.Rows[row].Tag=change;
                foreach(DataGridViewCell cell in audit.Rows[row].Cells)cell.ToolTipText=Convert.ToString(cell.Value);
            }
            // Double-click, Enter and the footer button all call this one action. It does nothing
            // when no row is current.
            Action openSelected=()=>{
                var row=audit.CurrentRow==null?null:audit.CurrentRow.Tag as Dictionary<string,object>;
                if(row==null)return;
                string snapshot="Action: "+Store.Text(row,"Action")+"\nChanged: "+DisplayTime.Saved(Store.Text(row,"ChangedAt"))+"\nReason: "+Store.Text(row,"Reason")+
                    "\n\nOriginal:\n"+RecordSnapshot(Record.Parse(Store.Text(row,"OriginalRecord")));
                string replacement=Store.Text(row,"ReplacementRecord");
                if(replacement!="")snapshot+="\n\nReplacement:\n"+RecordSnapshot(Record.Parse(replacement));
                using (Form view=new Form()) {
                view.Text="Audit action details";view.Size=new Size(720,560);view.MinimumSize=new Size(520,360);view.StartPosition=FormStartPosition.CenterParent;view.AutoScaleMode=AutoScaleMode.Dpi;view.Font=Font;
                TextBox text=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Text=snapshot};text.Tag="DarkReadOnly";view.Controls.Add(text);
                Footer(view).Controls.Add(Button("Close",()=>view.Close()));ThemeControl(view);view.ShowDialog(dialog);
                }
            };
            // Double-clicks on the column header arrive with row index -1 and are ignored.
            // Suppressing the Enter key press stops the grid from also moving to the next row.
            audit.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0)openSelected();};audit.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){openSelected();e.Handled=true;e.SuppressKeyPress=true;}};
            FlowLayoutPanel footer=Footer(dialog);footer.Controls.Add(Button("Open selected audit action",openSelected));footer.Controls.Add(Button("Close",()=>dialog.Close()));ThemeControl(dialog);dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Maps the History metric text to the record number keys that decide which records appear.
        /// A self-care type maps to "SelfCareCount", and any other unlisted text, such as "All
        /// records", maps to an empty array, which means no numeric filter.
        /// </summary>
        private string[] Metrics(){
            switch(metric.Text){
                case "Blood Pressure":return new[]{"Systolic","Diastolic","Pulse"};
                case "Pulse":return new[]{"Pulse"};
                case "Blood Sugar":return new[]{"BloodSugar"};
                case "Temperature":return new[]{"BodyTemp"};
                case "Blood Oxygen (SpO2)":return new[]{"SpO2"};
                case "Pain / Function":return new[]{"Pain","Function"};
                case "Weight":return new[]{"Weight"};
                case "Daily Medications":return new[]{"MedicationPercent"};
                case "Pump Boluses":return new[]{"PumpBolusCount"};
                case "Exercise Walk":return new[]{"Distance"};
                case "Outdoor Temperature and Humidity":return new[]{"OutdoorTemp","Humidity"};
                case "Barometric Pressure":return new[]{"Pressure","PressureChange"};
                case "Rainfall":return new[]{"Rain"};
                case "Space Weather Kp":return new[]{"Kp"};
                default: return Record.SelfCare.Contains(metric.Text)?new[]{"SelfCareCount"}:new string[0];
            }
        }
        /// <summary>
        /// Builds the chart label for a key. Blood sugar shows only its unit text, most keys get a
        /// unit-aware label from `UnitLabel`, and any other key is returned unchanged.
        /// </summary>
        private string MetricLabel(string key) {
            switch(key) {
                case "BloodSugar":return UnitConversions.Unit(key,MetricUnits);case "BodyTemp":return UnitLabel(key,"Temperature");case "SpO2":return "Blood Oxygen (SpO2) (%)";case "OutdoorTemp":return UnitLabel(key,"Temperature");case "Humidity":return "Humidity (%)";case "Pressure":return UnitLabel(key,"Pressure");case "PressureChange":return UnitLabel(key,"24-Hour Change");case "Rain":return UnitLabel(key,"Rainfall");case "Kp":return "Kp";case "MedicationPercent":return "Percent taken";case "PumpBolusCount":return "Recorded boluses";case "SelfCareCount":return "Recorded completions";case "Distance":return UnitLabel(key,"Distance");case "Weight":return UnitLabel(key,"Weight");default:return key;
            }
        }
        private List<Record> VisibleRecords() {
            // The first word of the range text sets the day count, and unparseable text falls back
            // to 30 days. With "7 days", `since` is today minus 6 days, so today and the six days
            // before it are included. "All time" uses `DateTime.MinValue`.
            int count=0;DateTime since=range.Text=="All time"?DateTime.MinValue:DateTime.Today.AddDays(-((int.TryParse(range.Text.Split(' ')[0],out count)?count:30)-1));
            string[] keys=Metrics();
            // Unrecognized records appear only under "All records", with no date check. Recognized
            // records must fall inside the range. "Exercise Walk" matches records whose type is
            // "Exercise" rather than checking Distance. Otherwise a record matches when the key
            // list is empty or any key has a value, and a self-care metric also requires the
            // record's type to equal that metric.
            return records.Where(r=>(metric.Text=="All records" && !r.Recognized) || (r.Recognized && r.Moment>=since && (metric.Text=="Exercise Walk"? r.Type=="Exercise":(keys.Length==0|| keys.Any(k=>r.Number(k).HasValue))) && (!Record.SelfCare.Contains(metric.Text)||r.Type==metric.Text))).OrderByDescending(r=>r.Moment).ToList();
        }
    }
}
