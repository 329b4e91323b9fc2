/*
 * Builds the history table and its chart from the visible records, opens an enlarged graph window
 * with its own range buttons and table, runs the tracker setup dialog, and shows alerts for
 * clinician-set triggers. RefreshHistory rebuilds the grid columns on every call, keeps column
 * widths and the selected row, then calls DrawChart and MarkSelected in that order. In the
 * enlarged window, one GraphInteractionState holds the range and selected record, and chart
 * clicks, arrow keys and table selection all read and update it. Tracker choices and order are
 * written to settings.json, and the form's lists are rebuilt from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace ValmeTix.DailyMedsVitals{
internal sealed partial class MainForm:Form{
 /// <summary>
 /// Returns early until both the metric and range controls exist. The row to reselect is the
 /// current row's Raw text; with no current row it falls back to the saved "historySelectedRaw"
 /// setting, and a row without a Record tag gives "" so nothing is restored.
 /// </summary>
 void RefreshHistory(){if(metric==null||range==null)return;
 var rows=VisibleRecords();var keys=Metrics();
 var selected=historyGrid.CurrentRow==null?Setting("historySelectedRaw",""):(historyGrid.CurrentRow.Tag as Record)==null?"":((Record)historyGrid.CurrentRow.Tag).Raw;
 // Widths are captured by column name before the columns are cleared, so a column the user resized
 // keeps its width after the rebuild.
 var widths=historyGrid.Columns.Cast<DataGridViewColumn>().ToDictionary(c=>c.Name,c=>c.Width);
 historyGrid.Columns.Clear();
 historyGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;
 // Column order is Date, Time, one column per metric key (the key is the column name), Type, then
 // Reading details.
 historyGrid.Columns.Add("Date","Date");historyGrid.Columns.Add("Time","Time");foreach(var k in keys)historyGrid.Columns.Add(k,MetricLabel(k));historyGrid.Columns.Add("Type","Type");historyGrid.Columns.Add("ReadingDetails","Reading details");
 // An unrecognized record shows "Unrecognized" in Date and Type and a blank Time. A metric cell is
 // blank when the record has no number for that key. The row Tag holds the Record, which the
 // selection restore and MarkSelected read back.
 foreach(var r in rows){var cells=new List<object>();cells.Add(r.Recognized?r.Moment.ToString("yyyy-MM-dd"):"Unrecognized");cells.Add(r.Recognized?r.Moment.ToString("hh:mm tt",CultureInfo.InvariantCulture):"");cells.AddRange(keys.Select(k=>r.Number(k).HasValue?UnitConversions.DisplayText(r,k,MetricUnits):""));cells.Add(r.Recognized?r.Kind:"Unrecognized");cells.Add(RecordPresentation.Readings(r,MetricUnits));var idx=historyGrid.Rows.Add(cells.ToArray());historyGrid.Rows[idx].Tag=r;historyGrid.Rows[idx].Cells["ReadingDetails"].ToolTipText=RecordPresentation.Readings(r,MetricUnits);}
 // Minimum widths come from sample text measured in the grid's own font plus padding, so they grow
 // with larger fonts.
 var dateMinimum=TextRenderer.MeasureText("2026-10-10",historyGrid.Font).Width+30;
 var timeMinimum=TextRenderer.MeasureText("12:59 PM",historyGrid.Font).Width+30;
 historyGrid.Columns["Date"].MinimumWidth=dateMinimum;
 historyGrid.Columns["Time"].MinimumWidth=timeMinimum;
 foreach(DataGridViewColumn c in historyGrid.Columns){ if(c.Name=="ReadingDetails")continue;
 // Type gets a fixed 120-pixel minimum. Metric columns get their measured header text plus 28.
 int minimum=c.Name=="Date"?dateMinimum:c.Name=="Time"?timeMinimum:c.Name=="Type"?120:TextRenderer.MeasureText(c.HeaderText,historyGrid.Font).Width+28;
 var preferred=Setting("historyWidth_"+c.Name,"");int width;
 // Width precedence is the width from before the rebuild, then the saved "historyWidth_" setting,
 // then the minimum. The result is clamped to the range from minimum to 1800, so a saved "2500"
 // gives 1800 and a saved "40" gives the minimum.
 if(!widths.TryGetValue(c.Name,out width)&&!int.TryParse(preferred,out width))width=minimum;
 c.AutoSizeMode=DataGridViewAutoSizeColumnMode.None;
 c.Width=Math.Max(minimum,Math.Min(1800,width));} 
 // Reading details is the only open-ended grid column; remaining space belongs to it.
 historyGrid.Columns["ReadingDetails"].MinimumWidth=320;
 historyGrid.Columns["ReadingDetails"].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;
 historyGrid.Columns["ReadingDetails"].FillWeight=100;
 // The selection is restored by Raw text; the first matching row wins when duplicates exist. It
 // waits until the grid shows rows: Mono's grid cannot scroll a current row into an empty view.
 if(!string.IsNullOrEmpty(selected)&&historyGrid.DisplayedRowCount(false)>0)foreach(DataGridViewRow row in historyGrid.Rows){var r=row.Tag as Record;if(r!=null&&r.Raw==selected){historyGrid.CurrentCell=row.Cells[0];break;}}
 // MarkSelected must run after DrawChart, because DrawChart clears the X-axis strip lines that
 // hold the selection marker.
 DrawChart(chart,rows,keys);MarkSelected();}
 /// <summary>
 /// Hit targets, series and strip lines are all cleared, so each call draws from scratch. The Y
 /// axis does not start at zero, so vitals within a narrow band are not flattened against the axis.
 /// </summary>
 void DrawChart(Chart target,IEnumerable<Record> rows,string[] keys){var interactive=target as InteractiveChart;if(interactive!=null)interactive.ResetHitTargets();target.Series.Clear();var area=target.ChartAreas[0];area.AxisX.LabelStyle.Format="MM-dd";area.AxisX.MajorGrid.LineColor=Color.DimGray;area.AxisY.MajorGrid.LineColor=Color.DimGray;area.AxisY.IsStartedFromZero=false;area.AxisX.StripLines.Clear();
   // Colors and markers cycle every three series, so a fourth metric reuses the first color and
   // marker.
   var colors=new[]{Color.DeepSkyBlue,gold,Color.White};var markers=new[]{MarkerStyle.Circle,MarkerStyle.Square,MarkerStyle.Triangle};int colorIndex=0;
   // Keys ending in "Count" are drawn as columns and all other keys as lines. X values are
   // DateTimes.
   foreach(var key in keys){var s=new Series(MetricLabel(key)){ChartArea=area.Name,ChartType=key.EndsWith("Count")?SeriesChartType.Column:SeriesChartType.Line,BorderWidth=2,MarkerStyle=markers[colorIndex%3],MarkerSize=10,Color=colors[colorIndex++%3],XValueType=ChartValueType.DateTime};target.Series.Add(s);
     // Only recognized records that have a value for this key are plotted, sorted by time so that
     // the line connects readings in order.
     var ordered=rows.Where(r=>r.Recognized&&r.Number(key).HasValue).OrderBy(r=>r.Moment).ToList();
     // Count records are summed per calendar day. For example, three records on one day with
     // values 1, 2 and 1 give a single column of 4, whose tooltip shows the date and ": 3", the
     // number of records. The point Tag is the first record's Raw text.
     if(key.EndsWith("Count"))foreach(var g in ordered.GroupBy(r=>r.Moment.Date)){int p=s.Points.AddXY(g.Key,g.Sum(r=>r.Number(key).Value));s.Points[p].Tag=g.First().Raw;s.Points[p].ToolTip=g.Key.ToString("yyyy-MM-dd")+": "+g.Count();}
     else foreach(var r in ordered){int p=s.Points.AddXY(r.Moment,UnitConversions.DisplayRecord(r,key,MetricUnits).Value);s.Points[p].Tag=r.Raw;s.Points[p].ToolTip=r.Moment.ToString("yyyy-MM-dd hh:mm tt",CultureInfo.InvariantCulture)+": "+UnitConversions.DisplayText(r,key,MetricUnits)+" "+UnitConversions.Unit(key,MetricUnits);}
 }
 // A single temperature chart gets a fixed 95-105 F band with one-degree grid
 // lines. Other charts remain automatically scaled to their records.
 area.AxisY.Minimum=Double.NaN;area.AxisY.Maximum=Double.NaN;area.AxisY.Interval=Double.NaN;
 // The band is converted from 95 and 105 F into the display unit, and the interval of 1 is in
 // display units. The NaN reset just above returns other charts to automatic scaling after a
 // temperature chart has been drawn.
 if(keys.Length==1&&keys[0]=="BodyTemp"){area.AxisY.Minimum=UnitConversions.ToDisplay("BodyTemp",95,MetricUnits);area.AxisY.Maximum=UnitConversions.ToDisplay("BodyTemp",105,MetricUnits);area.AxisY.Interval=1;}
 // With no keys the title asks the user to choose a measurement. ThemeChart runs last so that it
 // styles the newly created series.
 target.Titles.Clear();target.Titles.Add(keys.Length==0?"Choose a measurement to graph":metric.Text);ThemeChart(target);}
 /// <summary>
 /// The marker is a zero-width strip line at the record's OLE Automation date, which draws as a
 /// vertical line. Nothing is drawn for an unrecognized record or for an empty chart, but the old
 /// marker is still removed.
 /// </summary>
 void MarkSelected(){if(chart==null)return;chart.ChartAreas[0].AxisX.StripLines.Clear();if(historyGrid.CurrentRow==null)return;Record r=historyGrid.CurrentRow.Tag as Record;if(r==null||!r.Recognized||chart.Series.Count==0)return;chart.ChartAreas[0].AxisX.StripLines.Add(new StripLine{IntervalOffset=r.Moment.ToOADate(),StripWidth=0,BorderColor=Color.White,BorderWidth=3,Text="Selected"});chart.Invalidate();} 
 /// <summary>
 /// Builds the whole window, runs it modally and disposes it after it closes.
 /// </summary>
 void ShowLargeGraph(){var child=new GraphWindow{Text=metric.Text+" — enlarged graph",Size=new Size(1000,750),Font=this.Font,AutoScaleMode=AutoScaleMode.Font,StartPosition=FormStartPosition.CenterParent,KeyPreview=true};
  // Restore the operator's last enlarged-window bounds when they are visible on a
  // currently attached monitor. A disconnected monitor must never create an offscreen
  // clinical-review window, especially on a non-technical caregiver's laptop.
  int x,y,w,h;if(int.TryParse(Setting("largeGraphX",""),out x)&&int.TryParse(Setting("largeGraphY",""),out y)&&int.TryParse(Setting("largeGraphW",""),out w)&&int.TryParse(Setting("largeGraphH",""),out h)&&w>=400&&h>=300){var restored=new Rectangle(x,y,w,h);
   // The saved bounds are used only when they overlap some screen's working area, and only after
   // the 400×300 minimum-size check has passed.
   if(Screen.AllScreens.Any(s=>s.WorkingArea.IntersectsWith(restored))){child.StartPosition=FormStartPosition.Manual;child.Bounds=restored;}}
  // The maximized flag is applied separately from the bounds and compared without regard to case.
  if(string.Equals(Setting("largeGraphMaximized","false"),"true",StringComparison.OrdinalIgnoreCase))child.WindowState=FormWindowState.Maximized;
  // The enlarged graph is an interactive review surface rather than a static image:
  // graph clicks select entries, the window opens at the main range and each range button shows its own, and a
  // splitter lets the operator choose the proportions of graph and chronological table.
  var split=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,Panel1MinSize=160,Panel2MinSize=100,SplitterWidth=6};
  // SplitterDistance is applied on Shown, once ClientSize reflects the final bounds. The range
  // check matches Panel1MinSize, the splitter width and Panel2MinSize within the split's own
  // height, below the range buttons, so an out-of-range saved value is ignored.
  child.Controls.Add(split);child.Shown+=(se,ev)=>{var saved=Setting("largeGraphSplit","");int position;if(int.TryParse(saved,out position)&&position>=160&&position<=split.Height-split.SplitterWidth-100)split.SplitterDistance=position;};
  // The chart gets its own area and legend, because DrawChart and the selection marker both work
  // on ChartAreas[0].
  var childChart=new InteractiveChart{Dock=DockStyle.Fill,TabStop=true};childChart.ChartAreas.Add(new ChartArea());childChart.Legends.Add(new Legend());
  split.Panel1.Controls.Add(childChart);var childGrid=Grid();split.Panel2.Controls.Add(childGrid);
  var childControls=new FlowLayoutPanel{Dock=DockStyle.Top,Height=Math.Max(52,Font.Height+30),WrapContents=false,AutoScroll=true};child.Controls.Add(childControls);childControls.Controls.Add(EnvironmentalCredit());childControls.Controls.Add(new Label{Text="Date range:",AutoSize=true,Margin=new Padding(8,14,6,0)});var childButtons=new Dictionary<string,Button>();
  var childRangeStatus=new Label{AutoSize=true,Margin=new Padding(12,14,4,0),MinimumSize=new Size(220,24),AccessibleName="Current enlarged graph range"};childControls.Controls.Add(childRangeStatus);
  // graphState starts at the main window's range. childRows holds the rows currently plotted and
  // is used for hit testing and arrow navigation. refreshingGraph stops the grid's
  // SelectionChanged handler from overwriting the selection while the table is rebound.
  var graphState=new GraphInteractionState(range.Text);var childRows=new List<Record>();bool refreshingGraph=false;var markGraphSelection=new Action(()=>{childChart.ChartAreas[0].AxisX.StripLines.Clear();if(graphState.Selected==null||childChart.Series.Count==0)return;childChart.ChartAreas[0].AxisX.StripLines.Add(new StripLine{IntervalOffset=graphState.Selected.Moment.ToOADate(),StripWidth=0,BorderColor=Color.White,BorderWidth=3,Text="Selected"});childChart.Invalidate();});
  // Selects the first row whose Tag record has the given Raw text. If no row matches, the current
  // cell is left unchanged.
  Action<string> selectRaw=raw=>{foreach(DataGridViewRow row in childGrid.Rows){var r=row.Cells["Tag"].Value as Record;if(r!=null&&r.Raw==raw){childGrid.CurrentCell=row.Cells[0];break;}}};
  var graph=new LargeGraph{form=this,window=child,grid=childGrid,graphState=graphState};
  // Each redraw re-chooses the range against all records and the current time, then filters by
  // start date, metric keys and graph. The active range button turns Goldenrod. The table is bound
  // newest first, with a hidden-value Tag column carrying each Record, while the chart is drawn
  // from graphState.Rows in its own order.
  var redraw=new Action(()=>{graphState.Choose(graphState.Range,records,DateTime.Now);var rows=records.Where(new RecordFilter{since=graphState.StartDate(DateTime.Today),keys=Metrics(),graph=graph}.Matches).ToList();childRangeStatus.Text="Date range: "+graphState.Range;foreach(var pair in childButtons)pair.Value.BackColor=pair.Key==graphState.Range?Color.Goldenrod:pair.Key=="Custom"?Color.SeaGreen:SystemColors.Control;var chronological=graphState.Rows(rows).OrderByDescending(r=>r.Moment);refreshingGraph=true;childGrid.DataSource=chronological.Select(r=>new{Date=r.Moment.ToString("yyyy-MM-dd"),Time=r.Moment.ToString("hh:mm tt"),Type=r.Kind,Recognized=r.Recognized,Details=Describe(r),Readings=RecordPresentation.Readings(r,MetricUnits),Tag=r}).ToList();refreshingGraph=false;DrawChart(childChart,childRows=graphState.Rows(rows).ToList(),Metrics());
   // A selection still in range is found again by its Raw and keeps its table row and marker.
   if(graphState.Selected!=null)selectRaw(graphState.Selected.Raw);markGraphSelection();});
  // Each button gets its own copy of the choice, which is passed to a RangeButton object together
  // with the shared graph.
  foreach(var choice in new[]{"7 days","30 days","90 days","180 days","365 days"}){var childButtonChoice=choice;var childButton=new Button{Text=childButtonChoice,MinimumSize=new Size(86,Math.Max(36,Font.Height+10)),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false};childButton.Click+=new RangeButton{choice=childButtonChoice,button=childButton,graph=graph}.OnClick;childButtons[childButtonChoice]=childButton;childControls.Controls.Add(childButton);}
  // When the click misses a series point, a click on the X axis is turned into zero-height points
  // at each plotted record's time, so the record nearest in time can be picked. Otherwise every
  // series point is a candidate.
  Func<MouseEventArgs,Record> hitRecord=e=>{var hit=childChart.HitTest(e.X,e.Y);var points=childChart.Series.Cast<Series>().SelectMany(s=>s.Points).ToList();int single;if(hit.Series==null||!HitPoint(childChart,e,childRows,out single)){var click=childChart.HitTest(e.X,e.Y);if(click.ChartArea!=null&&click.Axis==click.ChartArea.AxisX&&!double.IsNaN(click.Axis.PixelPositionToValue(e.X)))points=childRows.Select(r=>new DataPoint(r.Moment.ToOADate(),0d)).ToList();else points=childChart.Series.Cast<Series>().SelectMany(s=>s.Points).ToList();}
   // If no candidates are left, all series points are used. graphState.HitPoint picks a point
   // using the axes' pixel conversions, and RecordAt maps that point back to a plotted record.
   if(points==null||points.Count==0)points=childChart.Series.Cast<Series>().SelectMany(s=>s.Points).ToList();DataPoint p=graphState.HitPoint(e.X,points,t=>childChart.ChartAreas[0].AxisX.ValueToPixelPosition(t),t=>childChart.ChartAreas[0].AxisY.ValueToPixelPosition(t));return graphState.RecordAt(childRows,p);};
  // Only the left button acts. Errors are shown in a dialog instead of escaping the event handler.
  childChart.MouseClick+=(se,e)=>{try{if(e.Button!=MouseButtons.Left)return;var r=hitRecord(e);if(r!=null){graphState.Select(r);markGraphSelection();selectRaw(r.Raw);}}catch(Exception ex){AppDialog.ShowError(this,ex);}};
  // A double click does the same as a single click, and also repaints the chart through Run while
  // grid selection events are suppressed.
  childChart.MouseDoubleClick+=(se,e)=>{try{if(e.Button!=MouseButtons.Left)return;var r=hitRecord(e);if(r!=null){graphState.Select(r);markGraphSelection();refreshingGraph=true;Run(()=>childChart.Invalidate());refreshingGraph=false;selectRaw(r.Raw);}}catch(Exception ex){AppDialog.ShowError(this,ex);}};
  // A null result from Navigate means there is nowhere to move, and the selection stays as it is.
  Action<Keys> navigateGraph=code=>{var next=graphState.Navigate(code.ToString(),childRows,5);if(next==null)return;graphState.Select(next);markGraphSelection();selectRaw(next.Raw);};
  // The chart and the window share one navigation delegate, and GraphHasFocus reports to the
  // window whether the chart has focus.
  childChart.NavigateGraph=navigateGraph;child.NavigateGraph=navigateGraph;child.GraphHasFocus=()=>childChart.Focused;
  // A table selection moves the graph marker. It is skipped while the table is being rebound, and
  // exceptions are ignored.
  childGrid.SelectionChanged+=(se,ev)=>{try{if(refreshingGraph||childGrid.CurrentRow==null)return;var r=childGrid.CurrentRow.Cells["Tag"].Value as Record;graphState.Select(r);markGraphSelection();}catch{}};
  // Arrow keys are marked handled and suppressed, so they only move the graph selection.
  childChart.KeyDown+=(se,ev)=>{if(ev.KeyCode==Keys.Left||ev.KeyCode==Keys.Right||ev.KeyCode==Keys.Up||ev.KeyCode==Keys.Down){ev.SuppressKeyPress=ev.Handled=true;navigateGraph(ev.KeyCode);}};
  // Double-clicking a row also selects that record in the main history. The header row, index -1,
  // is ignored.
  childGrid.CellDoubleClick+=(se,ev)=>{try{if(ev.RowIndex<0)return;var r=childGrid.Rows[ev.RowIndex].Cells["Tag"].Value as Record;if(r!=null){graphState.Select(r);markGraphSelection();SelectInHistory(r,true);}}catch(Exception ex){AppDialog.ShowError(this,ex);}};
  // Ctrl+Enter does the same as a double click on the current row.
  childGrid.KeyDown+=(se,ev)=>{if(ev.Control&&ev.KeyCode==Keys.Enter){var r=childGrid.CurrentRow==null?null:childGrid.CurrentRow.Cells["Tag"].Value as Record;if(r!=null){SelectInHistory(r,true);ev.Handled=true;}}};
  // Failures while saving are ignored, so the window can always close. The window's bounds,
  // split and range are kept for the next time it opens.
  graph.redraw=redraw;
  // The split position is stored before graph.OnWindowClosing runs.
  child.FormClosing+=(se,ev)=>{try{settings["largeGraphSplit"]=split.SplitterDistance;graph.OnWindowClosing(se,ev);}catch{}};
  // redraw runs before ShowDialog, so the window opens already filled with data.
  ThemeControl(child);redraw();child.ShowDialog(this);child.Dispose();}
 /// <summary>
 /// An unrecognized record returns its Error text. Otherwise the type label is followed by optional
 /// " — " segments, and notes appear only as a " [NOTE]" flag. For example, a skipped injection
 /// with Reason "travel" reads "Skipped injection — travel".
 /// </summary>
 static string Describe(Record r){return !r.Recognized?r.Error:((r.Type=="SpO2"?"Blood Oxygen (SpO2)":r.Type=="InjectionSkipped"?"Skipped injection":r.Type)+(r.Get("Medication")==""?"":" — "+r.Get("Medication")+" "+r.Get("Dose"))+(r.Get("Reason")==""?"":" — "+r.Get("Reason"))+(r.Get("Event")==""?"":" — "+r.Get("Event"))+(r.Get("Status")==""?"":" — "+r.Get("Status"))+(r.Get("Notes")==""?"":" [NOTE]"));}
 void ShowTrackerSetup(){using(var f=new Form{Text="Choose and order trackers",Size=new Size(640,680),MinimumSize=new Size(520,420),StartPosition=FormStartPosition.CenterParent,AutoScaleMode=AutoScaleMode.Dpi,Font=Font}){
  // The form must remain usable at large display scales without clipping its
  // tracker list or action controls.
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=new Padding(0),Padding=new Padding(0)};
  // Three rows: the intro sizes to its text, the list takes all remaining height, and the buttons
  // size to their contents.
  root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));f.Controls.Add(root);
  var intro=new Label{Dock=DockStyle.Fill,AutoSize=true,Text="Check or uncheck the trackers you want to use. Use Move Up / Move Down to control the Single Entry order.",Padding=new Padding(12,12,12,12),Margin=new Padding(0)};root.Controls.Add(intro,0,0);
  var list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,IntegralHeight=false,Margin=new Padding(0)};root.Controls.Add(list,0,1);var enabled=EnabledTrackers();
  // Items follow the saved tracker order and start checked when the tracker is enabled.
  foreach(string key in TrackerOrder()){var item=new Choice(key,TrackerLabels[key]);list.Items.Add(item,enabled.Contains(key));}
  var buttons=Flow(false);buttons.Dock=DockStyle.Fill;buttons.AutoSize=true;buttons.Margin=new Padding(0);buttons.Padding=new Padding(12,8,12,8);
  var up=Button("Move Up",()=>MoveCheckedListItem(list,-1));var down=Button("Move Down",()=>MoveCheckedListItem(list,1));
  buttons.Controls.Add(up);buttons.Controls.Add(down);
  // The order comes from every item and the enabled list from the checked items. OtherEvent is
  // always added to the enabled list. The settings are written before the lists, visibility and
  // views are rebuilt, and the dialog then closes with OK.
  buttons.Controls.Add(Button("Save selection",()=>Run(()=>{string[] order=list.Items.Cast<Choice>().Select(x=>x.Key).ToArray();var on=new List<string>();for(int i=0;i<list.Items.Count;i++)if(list.GetItemChecked(i))on.Add(((Choice)list.Items[i]).Key);settings["entryTypeOrder"]=order;if(!on.Contains("OtherEvent"))on.Add("OtherEvent");settings["enabledTrackers"]=on.ToArray();settings["trackerSetupVersion"]=2;store.Write("settings.json",settings);RebuildSingleTypeList();UpdateTrackerVisibility();RefreshAll();status.Text="Tracker selection and order saved.";f.DialogResult=DialogResult.OK;f.Close();})));
  // Cancel closes without writing any settings.
  buttons.Controls.Add(Button("Cancel",()=>f.Close()));root.Controls.Add(buttons,0,2);
  ThemeControl(f);f.ShowDialog(this);
 }}
 /// <summary>
 /// Moves the selected item by one place. Index 0 moved up gives target -1, and no selection gives
 /// index -1; both return with no change.
 /// </summary>
 static void MoveCheckedListItem(CheckedListBox list,int direction){
  int index=list.SelectedIndex,target=index+direction;if(index<0||target<0||target>=list.Items.Count)return;
  // The checked state is read before removal and set again afterwards, because removing and
  // inserting the item would drop it.
  var item=list.Items[index];var checkedValue=list.GetItemChecked(index);list.Items.RemoveAt(index);list.Items.Insert(target,item);list.SetItemChecked(target,checkedValue);list.SelectedIndex=target;}
 /// <summary>
 /// Other keys are split at lower-to-upper case boundaries, so "HeartRate" becomes "Heart Rate".
 /// </summary>
 static string TriggerFieldLabel(string key){return key=="SpO2"?"Blood Oxygen (SpO2)":key=="BodyTemp"?"Temperature":key=="OutdoorTemp"?"Outdoor temperature":System.Text.RegularExpressions.Regex.Replace(key,"([a-z])([A-Z])","$1 $2");}
 string TriggerCondition(ClinicianTrigger trigger){
  // Present a human-facing threshold in display units rather than exposing stored
  // implementation units that an operator cannot interpret during documentation.
  string field=TriggerFieldLabel(trigger.Field);
  // Numeric triggers show the threshold converted to display units, followed by the unit. Text
  // triggers show their match text.
  return  field+" "+trigger.Operator+" "+(trigger.IsNumeric?UnitConversions.Format(UnitConversions.ToDisplay(trigger.Field,trigger.Threshold,MetricUnits))+" "+UnitConversions.Unit(trigger.Field,MetricUnits):trigger.MatchText);}
 void ShowClinicianTriggerAlerts(Record record){
  // Triggers are read from settings and only those matching the record are kept. When none match,
  // no dialog is shown.
  var matched=ClinicianTrigger.Read(settings).Where(t=>t.Matches(record)).ToList();if(matched.Count==0)return;
  var text="This entry matches your clinician-set plan:"+Environment.NewLine+record.Moment.ToString("yyyy-MM-dd hh:mm tt",CultureInfo.InvariantCulture)+Environment.NewLine;
  // Each matched trigger adds a block with its name, condition, recorded value, instructions and,
  // when ClinicianId is not empty, the clinician's name.
  foreach(var trigger in matched)text+=Environment.NewLine+trigger.Name+Environment.NewLine+TriggerCondition(trigger)+Environment.NewLine+"Recorded: "+(trigger.IsNumeric?UnitConversions.DisplayText(record,trigger.Field,MetricUnits)+" "+UnitConversions.Unit(trigger.Field,MetricUnits):record.Get(trigger.Field))+Environment.NewLine+trigger.Instructions+(trigger.ClinicianId==""?"":Environment.NewLine+"Clinician: "+ClinicianName(trigger.ClinicianId))+Environment.NewLine;
  // All matches are shown together in one dialog.
  AppDialog.Show(this,text,"Clinician-Set Trigger",MessageBoxButtons.OK,MessageBoxIcon.None);}
}
}
