/*
 * Builds the history tab: a chart above a grid of records in a horizontal split, a toolbar with
 * metric and range filters restored from saved settings, and a footer and context menu for
 * opening, editing, deleting, auditing, exporting and copying records. Chart clicks and arrow-key
 * steps resolve a record's Raw string and select the matching grid row, so the chart and the grid
 * share one selection through historyGrid.CurrentRow and MarkSelected. The building flag is raised
 * while saved filter choices are applied, and the filter change handlers skip RefreshHistory while
 * it is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm {
        private void BuildHistory(){
            var split=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1000,650),Orientation=Orientation.Horizontal,SplitterDistance=290};
            historyTab.Controls.Add(split);
            var interactive=new InteractiveChart{Dock=DockStyle.Fill};
            chart=interactive;
            chart.ChartAreas.Add(new ChartArea("Readings"));chart.Legends.Add(new Legend("Legend"));
            // Scans the grid rows in order for the first row whose Tag record has the given Raw,
            // makes it current and scrolls it to the top; MarkSelected still runs when no row
            // matches.
            Action<string> selectHistory=(raw)=>{
                foreach(DataGridViewRow row in historyGrid.Rows)
                {
                    var record=row.Tag as Record;
                    if(record!=null && record.Raw==raw)
                    {
                        historyGrid.CurrentCell=row.Cells[0];
                        historyGrid.FirstDisplayedScrollingRowIndex=row.Index;
                        break;
                    }
                }
                MarkSelected();
            };
            // RecordAt gives null when no plotted point is under the cursor, and then the grid
            // selection is left as it was; focus returns to the chart after every left click,
            // matched or not.
            chart.MouseClick+=(s,e)=>{
                if(e.Button!=MouseButtons.Left)return;
                string raw=interactive.RecordAt(e.Location);
                if(raw!=null)selectHistory(raw);
                interactive.Focus();
            };
            // The lookup is in records rather than in the grid rows, so the details open even for
            // a plotted record that the grid is not listing.
            chart.MouseDoubleClick+=(s,e)=>{
                if(e.Button!=MouseButtons.Left)return;
                string raw=interactive.RecordAt(e.Location);
                Record item=records.FirstOrDefault(r=>r.Raw==raw);
                if(item!=null)ShowRecordDetails(item);
            };
            // A fresh GraphInteractionState is built for each step from the range text and seeded
            // with the grid's current record; Step returns null when there is no point to move to,
            // and the selection then stays put.
            interactive.NavigateGraph=(direction)=>{
                var plotted=interactive.PlottedRecords();
                var state=new GraphInteractionState(range.Text);
                var current=historyGrid.CurrentRow==null?null:historyGrid.CurrentRow.Tag as Record;
                state.SelectedRaw=current==null?null:current.Raw;
                // Right steps forward by one; any other key steps back by one.
                string next=state.Step(plotted,direction==Keys.Right?1:-1);
                if(next!=null)selectHistory(next);
            };
            split.Panel1.Controls.Add(chart);
            historyGrid=Grid();
            split.Panel2.Controls.Add(historyGrid);
            var tools=Toolbar(historyTab);
            metric=new ComboBox{Width=420,DropDownStyle=ComboBoxStyle.DropDownList};
            // Fixed entries come first, then every Record.SelfCare name; saved settings are
            // matched against these exact strings.
            metric.Items.AddRange(new object[]{"All records","Blood Pressure","Pulse","Blood Sugar","Temperature","Blood Oxygen (SpO2)","Pain / Function","Weight","Outdoor Temperature and Humidity","Barometric Pressure","Rainfall","Space Weather Kp","Daily Medications","Pump Boluses","Exercise Walk"}.Concat(Record.SelfCare).ToArray());
            metric.SelectedIndex=0;SizeComboToContents(metric,300,460);tools.Controls.Add(metric);
            range=new ComboBox{Width=150,DropDownStyle=ComboBoxStyle.DropDownList};range.Items.AddRange(new object[]{"7 days","30 days","90 days","180 days","365 days","All time"});range.SelectedIndex=1;
            building=true;string savedMetric=Setting("historyMetric","All records"),savedRange=Setting("historyRange","30 days");
            // Either spelling of the saved SpO2 value is mapped to the list's entry; saved values
            // not in the lists are ignored, keeping "All records" and "30 days".
            if(savedMetric=="SpO₂" || savedMetric=="SpO2") savedMetric="Blood Oxygen (SpO2)";
            if(metric.Items.Contains(savedMetric))metric.SelectedItem=savedMetric;
            if(range.Items.Contains(savedRange))range.SelectedItem=savedRange;
            building=false;tools.Controls.Add(range);
            // Data is reloaded from the store before the history is redrawn.
            tools.Controls.Add(Button("Refresh",()=>{ReloadData();RefreshHistory();}));
            tools.Controls.Add(Button("Enlarge graph",()=>ShowLargeGraph()));
            tools.Controls.Add(EnvironmentalCredit());
            metric.SelectedIndexChanged+=(s,e)=>{if(!building)RefreshHistory();};
            range.SelectedIndexChanged+=(s,e)=>{if(!building)RefreshHistory();};
            historyGrid.SelectionChanged+=(s,e)=>MarkSelected();
            // RowIndex is -1 for the header row, which has no record.
            historyGrid.CellDoubleClick+=(s,e)=>{if(e.RowIndex>=0)ShowRecordDetails((Record)historyGrid.Rows[e.RowIndex].Tag);};
            historyGrid.KeyDown+=(s,e)=>
            {
                // Enter opens the current record and the key is suppressed, so the grid does not
                // also move down a row.
                if(e.KeyCode==Keys.Return && historyGrid.CurrentRow!=null)
                {
                    ShowRecordDetails((Record)historyGrid.CurrentRow.Tag);
                    e.Handled=true;
                    e.SuppressKeyPress=true;
                    return;
                }
                // Ctrl+C copies the RecordSnapshot text of the current row instead of the grid's
                // own cell copy.
                if(e.Control && e.KeyCode==Keys.C && historyGrid.CurrentRow!=null)
                {
                    Clipboard.SetText(RecordSnapshot((Record)historyGrid.CurrentRow.Tag));
                    e.Handled=true;
                    e.SuppressKeyPress=true;
                }
            };
            var footer=Footer(historyTab);
            // Edit and Delete share ShowHistoryChange; its flag selects deletion.
            footer.Controls.Add(Button("Edit",()=>Run(()=>ShowHistoryChange(false))));
            footer.Controls.Add(Button("Delete Record",()=>Run(()=>ShowHistoryChange(true))));
            footer.Controls.Add(Button("Audit trail",()=>Run(ShowHistoryAudit)));
            footer.Controls.Add(Button("Export CSV",()=>Run(ExportHistoryCsv)));
            var menu=new GoldContextMenuStrip{Font=Font};
            menu.Items.Add("Open record",null,(s,e)=>{if(historyGrid.CurrentRow!=null)ShowRecordDetails((Record)historyGrid.CurrentRow.Tag);});
            menu.Items.Add("Copy record",null,(s,e)=>{if(historyGrid.CurrentRow!=null)Clipboard.SetText(RecordSnapshot((Record)historyGrid.CurrentRow.Tag));});
            historyGrid.ContextMenuStrip=menu;
        }
    }
}
