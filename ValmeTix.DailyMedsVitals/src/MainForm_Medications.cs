/*
 * Builds the medications tab, its grid, the footer actions, and the add and edit dialog. Each grid
 * row's Tag holds its Medication object from meds. Changes to medication data go through
 * SaveMedications, which writes medications.json and then reloads and refreshes the form. Order
 * changes go through SaveMedicationOrder instead: it writes settings.json, re-sorts meds, and
 * rebuilds the medication grid, the checklist and the PRN choices in place. While the checklist is
 * rebuilt, values already entered in it are carried over by medication Id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm {
        private void BuildMeds(){
            medGrid=Grid();
            medsTab.Controls.Add(medGrid);
            // Each entry's Key becomes the column name, which handlers below compare against, and
            // its Value becomes the header text.
            foreach(var column in MedicationPresentation.Columns)
                medGrid.Columns.Add(column.Key,column.Value);
            var footer=Footer(medsTab);
            footer.Controls.Add(Button("Add medication",()=>EditMedication(null)));
            footer.Controls.Add(Button("Edit selected",()=>{
                if(medGrid.CurrentRow!=null)
                    EditMedication((Medication)medGrid.CurrentRow.Tag);
            }));
            // Flips Active and stamps UpdatedAt in UTC Unix milliseconds; only activating a weekly
            // injection enables the injection tracker, and deactivating leaves it on.
            footer.Controls.Add(Button("Activate / deactivate",()=>Run(()=>{
                if(medGrid.CurrentRow==null)
                    return;
                Medication medication=(Medication)medGrid.CurrentRow.Tag;
                bool next=!medication.Active;
                medication.Data["Active"]=next;
                medication.Data["UpdatedAt"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if(next && InjectionSchedule.IsWeekly(medication.Data)) EnableInjectionTracker();
                SaveMedications();
                status.Text="Medication "+(next?"activated: ":"deactivated: ")+medication.Get("Name");
            })));
            footer.Controls.Add(Button("Remove selected",()=>Run(()=>{
                if(medGrid.CurrentRow==null)
                    return;
                var medication=(Medication)medGrid.CurrentRow.Tag;
                if(!Confirm("Remove "+medication.Get("Name")+" from the medication list? Existing history records will remain unchanged."))
                    return;
                // The store deletion is queued by Id, and every entry in meds with that Id is
                // dropped; history records are left as they are.
                store.QueueMedicationDelete(medication.Get("Id"));
                meds.RemoveAll(x=>x.Get("Id")==medication.Get("Id"));
                SaveMedications();
                status.Text="Medication removed from the list: "+medication.Get("Name");
            })));
            // Only clicks on content in the Prescriber column open the clinician; the double-click
            // handler below excludes that column so it does not also open the editor.
            medGrid.CellContentClick+=(s,e)=>{
                if(e.RowIndex<0 || e.ColumnIndex<0 || medGrid.Columns[e.ColumnIndex].Name!="Prescriber")
                    return;
                Run(()=>OpenMedicationClinician((Medication)medGrid.Rows[e.RowIndex].Tag));
            };
            medGrid.CellDoubleClick+=(s,e)=>{
                if(e.RowIndex>=0 && e.ColumnIndex>=0 && medGrid.Columns[e.ColumnIndex].Name!="Prescriber")
                    EditMedication((Medication)medGrid.Rows[e.RowIndex].Tag);
            };
            // The move buttons sit in their own non-wrapping panel so they stay side by side on
            // one line.
            var reorderButtons=new FlowLayoutPanel{
                AutoSize=true,
                FlowDirection=FlowDirection.LeftToRight,
                WrapContents=false,
                Margin=new Padding(0),
                Padding=new Padding(0)
            };
            reorderButtons.Controls.Add(Button("Move Up",()=>Run(()=>ReorderMedication(-1))));
            reorderButtons.Controls.Add(Button("Move Down",()=>Run(()=>ReorderMedication(1))));
            footer.Controls.Add(reorderButtons);
            // Reset writes an empty order and reselects the current medication by Id; with no
            // current row the empty Id reselects nothing.
            footer.Controls.Add(Button("Reset alphabetical",()=>Run(()=>
                SaveMedicationOrder(new string[0],medGrid.CurrentRow==null ? "" : ((Medication)medGrid.CurrentRow.Tag).Get("Id")))));
        }
        /// <summary>
        /// Returns an empty array when the setting is absent; each stored element is converted with
        /// Convert.ToString.
        /// </summary>
        private string[] SavedMedicationOrder(){
            object raw;
            return settings.TryGetValue("medicationOrder",out raw)
                ? Store.ArrayOf(raw).Select(Convert.ToString).ToArray()
                : new string[0];
        }
        /// <summary>
        /// Moves the selected medication one place, -1 up and 1 down, over the Ids of meds in their
        /// current display order, so the saved order lists every medication. Example: with [a,b,c],
        /// moving a by -1 returns [a,b,c] unchanged, so only the "top" status is shown and nothing
        /// is written.
        /// </summary>
        private void ReorderMedication(int direction){
            var current=medGrid.CurrentRow==null ? null : medGrid.CurrentRow.Tag as Medication;
            if(current==null)
                throw new Exception("Select a medication first.");
            var ids=meds.Select(m=>m.Get("Id")).ToList();
            var moved=MedicationOrdering.Move(ids,current.Get("Id"),direction);
            if(moved.SequenceEqual(ids)){
                status.Text=direction<0 ? "Already at the top of the medication list." : "Already at the bottom of the medication list.";
                return;
            }
            SaveMedicationOrder(moved,current.Get("Id"));
        }
        private void SaveMedicationOrder(string[] order,string selectedId){
            // A copy of settings is written first and only then replaces the field, so if Write
            // throws the in-memory settings keep the old order.
            var nextSettings=new Dictionary<string,object>(settings);
            nextSettings["medicationOrder"]=order;
            store.Write("settings.json",nextSettings);
            settings=nextSettings;
            // First matches by reference, so each dictionary Order yields must be one of the meds'
            // own Data objects or First throws.
            meds=MedicationOrdering.Order(meds.Select(m=>m.Data),order)
                .Select(data=>meds.First(m=>m.Data==data)).ToList();
            // The grid is rebuilt in the new order, and the row whose Id matches selectedId
            // becomes current.
            medGrid.Rows.Clear();
            foreach(var medication in meds)
            {
                int rowIndex=medGrid.Rows.Add(MedicationPresentation.Cells(medication.Data));
                medGrid.Rows[rowIndex].Tag=medication;
                if(medication.Get("Id")==selectedId)
                    medGrid.CurrentCell=medGrid.Rows[rowIndex].Cells[0];
            }
            SizeMedicationGridColumns();
            // EndEdit commits any pending checklist edit before the cell 0 and cell 2 values are
            // captured per medication Id; they are put back after PopulateChecklist rebuilds the
            // rows, so reordering keeps what was entered. ToDictionary needs each Id on at most
            // one checklist row.
            checklist.EndEdit();
            var checkValues=checklist.Rows.Cast<DataGridViewRow>()
                .Where(row=>row.Tag is Medication)
                .ToDictionary(row=>((Medication)row.Tag).Get("Id"),row=>new object[]{row.Cells[0].Value,row.Cells[2].Value});
            // skipAllWithNote is kept across PopulateChecklist.
            bool allNoteEnabled=skipAllWithNote;
            PopulateChecklist();
            skipAllWithNote=allNoteEnabled;
            foreach(DataGridViewRow row in checklist.Rows)
            {
                var medication=row.Tag as Medication;
                object[] values;
                if(medication!=null && checkValues.TryGetValue(medication.Get("Id"),out values))
                {
                    row.Cells[0].Value=values[0];
                    row.Cells[2].Value=values[1];
                }
            }
            RefreshPrescriberCells();
            // When the PRN entry is shown, its choices are refilled in the new order: as-needed
            // medications first, then the existing Choice items, with the earlier selection
            // reapplied. building is raised during the refill and restored to its previous value
            // even if the refill fails.
            if(SelectedType=="PRN" && prn!=null){
                var selected=prn.SelectedItem;
                var customChoices=prn.Items.OfType<Choice>().Cast<object>().ToArray();
                bool wasBuilding=building;
                building=true;
                prn.BeginUpdate();
                try{
                    prn.Items.Clear();
                    prn.Items.AddRange(AsNeededMedications().Cast<object>().Concat(customChoices).ToArray());
                    prn.SelectedItem=selected;
                }finally{prn.EndUpdate();building=wasBuilding;}
            }
            status.Text=order.Length==0
                ? "Medication order reset to alphabetical."
                : "Medication order saved.";
        }
        /// <summary>
        /// Runs in this order: write medications.json, reload the data, rebuild the single-type
        /// list, refresh everything, rebuild the single-entry fields when PRN or Injection is
        /// shown, update the cloud status, then schedule an automatic sync.
        /// </summary>
        private void SaveMedications(){
            store.Write("medications.json",meds.Select(m=>m.Data).ToArray());
            ReloadData();
            RebuildSingleTypeList();
            RefreshAll();
            if(SelectedType=="PRN" || SelectedType=="Injection")BuildSingleFields();
            UpdateCloudStatus();
            ScheduleAutomaticCloudSync();
        }
        /// <summary>
        /// A null original means adding a new medication; the dialog is modal and is disposed when
        /// it closes.
        /// </summary>
        private void EditMedication(Medication original){
            using(var dialog=new Form{
                Text=original==null?"Add medication":"Edit medication",
                StartPosition=FormStartPosition.CenterParent,
                Size=new Size(720,680),MinimumSize=new Size(600,480),AutoScaleMode=AutoScaleMode.Dpi,Font=Font})
            {
                var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
                dialog.Controls.Add(scroll);
                var panel=Flow(true);panel.Dock=DockStyle.Top;scroll.Controls.Add(panel);
                var fields=new EntryFields(panel);
                fields.Text("Name","Medication name",false);
                fields.Text("Strength","Strength",false);
                fields.Combo("DosageForm","Dosage form",new[]{"Tablet","Capsule","Gelcap","Liquid","Injection","Roll-on","Cream","Ointment","Gel","Patch","Tincture","Intrathecal"},true);
                fields.Text("Dose","Dose",false);
                fields.Combo("Route","Route",new[]{"Oral","Topical","Sublingual","Intramuscular","Intrathecal pump","Inhaled","Subcutaneous"},true);
                fields.Combo("Classification","Timing group",new[]{"Morning","Afternoon","Evening","Morning and Evening","Morning, Afternoon, and Evening","PRN","Continuous","Weekly"},true);
                fields.Combo("Frequency","Frequency",new[]{"Once daily","Twice daily","Three times daily","As needed (PRN)","Continuous, no bolus doses","Continuous with bolus doses","Every 7 days"},true);
                fields.Text("Indication","Indication",false);
                // The prescriber box is editable: it lists clinician contacts sorted by label,
                // ignoring case, or takes a typed name.
                var prescriber=new ComboBox{Width=520,DropDownStyle=ComboBoxStyle.DropDown};
                foreach(var clinician in Contacts()
                    .Where(c=>c.Role=="Clinician")
                    .OrderBy(c=>c.Label,StringComparer.OrdinalIgnoreCase))
                    prescriber.Items.Add(new Choice(clinician.Id,clinician.Label));
                fields.Add("Prescriber","Prescribing doctor (choose a contact or enter a name)",prescriber);fields.Text("InjectionFirstDue","First injection due date (YYYY-MM-DD)",false);
                fields.Text("PrnMinIntervalHours","PRN minimum interval (hours, optional)",false);
                fields.Text("PrnMaxDoses24h","PRN maximum doses in 24 hours (optional)",false);fields.Text("PrnInstructions","PRN instructions",true);
                fields.Text("PrnDoseChoices","Dose choices — one per line",true);
                fields.Text("PrnReasonChoices","Reason choices — one per line",true);
                fields.Text("BolusDose","Pump bolus dose (optional)",false);
                fields.Text("BolusMinIntervalHours","Bolus minimum interval (hours)",false);
                fields.Text("BolusMaximum","Bolus maximum",false);
                fields.Combo("BolusLimitWindow","Bolus limit window",new[]{"Rolling 24 hours","Calendar day (midnight)"},false);
                fields.Text("BolusDoseChoices","Bolus choices — one per line",true);
                fields.Text("Notes","Notes",true);
                // Widens every combo box to at least 520 with a drop-down list at least as wide;
                // text boxes get 620 when multiline and 420 otherwise.
                foreach(var input in fields.Inputs.Values){
                    var combo=input as ComboBox;
                    if(combo!=null){combo.Width=Math.Max(combo.Width,520);combo.DropDownWidth=Math.Max(combo.DropDownWidth,combo.Width);}
                    var text=input as TextBox;
                    if(text!=null)text.Width=text.Multiline?620:420;
                }
                // Choice lists are shown one per line, and the bolus interval, stored in minutes,
                // is shown as hours in invariant culture, e.g. 90 becomes "1.5"; other fields show
                // their stored text.
                if(original!=null){
                    foreach(var pair in fields.Inputs){
                        if(pair.Key.EndsWith("Choices"))pair.Value.Text=string.Join(Environment.NewLine,Choices(original,pair.Key,""));
                        else if(pair.Key=="BolusMinIntervalHours"){
                            var minutes=Record.Numeric(original.Get("BolusMinIntervalMinutes"));
                            pair.Value.Text=minutes==null?"":(minutes.Value/60.0).ToString("0.########",System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else pair.Value.Text=original.Get(pair.Key);
                    }
                }
                if(original!=null && original.Get("PrescriberContactId")!="")
                {
                    foreach(Choice choice in prescriber.Items)
                        if(choice.Key==original.Get("PrescriberContactId"))prescriber.SelectedItem=choice;
                }
                var footer=Footer(dialog);
                footer.Controls.Add(Button("Save medication",()=>Run(()=>{
                    // Number checks the four fields against 0 to 100000; the two Max fields must
                    // also be whole numbers, so a PrnMaxDoses24h of "2.5" is refused.
                    if(fields.Value("Name")=="") throw new Exception("Medication name is required.");
                    foreach(string maximum in new[]{"PrnMinIntervalHours","PrnMaxDoses24h","BolusMinIntervalHours","BolusMaximum"}){
                        string value=fields.Number(maximum,maximum,0,100000,false);
                        if(maximum.Contains("Max") && value!="" && Record.Numeric(value)%1!=0)
                            throw new Exception("Dose maximum must be a whole number.");
                    }
                    // The result is discarded; the call checks the entered first due date before
                    // anything is stored.
                    InjectionSchedule.FirstDue(fields.Value("InjectionFirstDue"));
                    // Editing starts from a copy of the original data, so keys the form does not
                    // show are kept and the original is untouched until validation passes.
                    var data=original==null?new Dictionary<string,object>():new Dictionary<string,object>(original.Data);
                    foreach(var pair in fields.Inputs)
                    {
                        // The hours field is not stored as typed; it is converted to minutes
                        // below.
                        if(pair.Key=="BolusMinIntervalHours")continue;
                        // Choice text is split into lines, trimmed, stripped of empty lines and
                        // duplicates, and stored as an array; other fields are stored as trimmed
                        // text.
                        data[pair.Key]=pair.Key.EndsWith("Choices")
                            ? pair.Value.Text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Distinct().ToArray()
                            : (object)pair.Value.Text.Trim();
                    }
                    // A selected contact counts only while the box text still equals its label.
                    // After a typed edit the contact Id is cleared, and Prescriber keeps the typed
                    // text from the loop above; after a match, the name on the contact card
                    // replaces it.
                    Choice selectedPrescriber=prescriber.SelectedItem as Choice;
                    if(selectedPrescriber!=null && prescriber.Text!=selectedPrescriber.Label)
                        selectedPrescriber=null;
                    data["PrescriberContactId"]=selectedPrescriber==null ? "" : selectedPrescriber.Key;
                    if(selectedPrescriber!=null)
                    {
                        ContactCard contact=ContactBook.Clinician(Contacts(),selectedPrescriber.Key,"");
                        if(contact!=null)data["Prescriber"]=contact.Get("Name");
                    }
                    var bolusHours=fields.Value("BolusMinIntervalHours");
                    // Hours become minutes in invariant culture, e.g. "1.5" is stored as "90"; a
                    // blank field stores an empty string.
                    data["BolusMinIntervalMinutes"]=bolusHours==""?"":(Record.Numeric(bolusHours).Value*60).ToString("0.########",System.Globalization.CultureInfo.InvariantCulture);
                    // A new medication gets a 32-character Guid Id in "N" format and starts
                    // active.
                    if(original==null){data["Id"]=Guid.NewGuid().ToString("N");data["Active"]=true;}
                    data["UpdatedAt"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    data["ReasonChoicesInitialized"]=true;
                    if(InjectionSchedule.IsWeekly(data))EnableInjectionTracker();
                    // An edit replaces Data on the existing object, so the grid rows that hold it
                    // as their Tag keep pointing at the same medication.
                    if(original==null)meds.Add(new Medication{Data=data});else original.Data=data;
                    SaveMedications();dialog.DialogResult=DialogResult.OK;dialog.Close();
                })));
                footer.Controls.Add(Button("Cancel",()=>dialog.Close()));
                ThemeControl(dialog);
                dialog.ShowDialog(this);
            }
        }
    }
}
