/*
 * Builds and reads labelled input rows on a flow panel, tracks the graph's date range and selected
 * point, sends arrow keys to a graph, and orders medications. EntryFields places each control
 * under a caption, stores it by key in Inputs and in creation order in Ordered. Up, Down and Enter
 * on single-line text boxes move focus along Ordered. Score rows keep the chosen number in a
 * hidden text box, so Value and Values read them like any other input. GraphInteractionState keeps
 * the selection as a record's Raw id, and Step, Navigate and Choose keep that id within the
 * current rows. MedicationOrdering sorts by a saved id order and swaps neighbours to change that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals {
    /// <summary>
    /// Inputs maps a key to the control whose Text is read back. Ordered holds focusable controls
    /// in the order they were added and drives keyboard movement between them.
    /// </summary>
    internal sealed class EntryFields {
        public readonly Dictionary<string, Control> Inputs = new Dictionary<string, Control>();
        public readonly List<Control> Ordered = new List<Control>();
        public readonly FlowLayoutPanel Panel;
        /// <summary>
        /// Label, input and row of each CompactText line, kept so AlignCompactRows can give all
        /// labels one shared width.
        /// </summary>
        readonly List<Tuple<Label, TextBox, FlowLayoutPanel>> compactRows = new List<Tuple<Label, TextBox, FlowLayoutPanel>>();
        /// <summary>
        /// Stops AlignCompactRows from starting again while it is already setting sizes.
        /// </summary>
        bool aligningCompactRows;
        public EntryFields(FlowLayoutPanel panel) {
            Panel = panel;
            // Font and size changes re-run the alignment, so label widths follow the newly
            // measured text.
            Panel.FontChanged += (sender, e) => AlignCompactRows();
            Panel.SizeChanged += (sender, e) => AlignCompactRows();
        }

        void AlignCompactRows() {
            if (aligningCompactRows) return;
            aligningCompactRows = true;
            try {
                var rows = compactRows.Where(row => !row.Item3.IsDisposed).ToList();
                if (rows.Count == 0) return;
                // Every label takes the widest measured caption plus 12 px, with a floor of 175.
                // For example, captions measuring 150 and 190 give all rows 202.
                int labelWidth = Math.Max(175, rows.Max(row => TextRenderer.MeasureText(row.Item1.Text, Panel.Font).Width + 12));
                // Row height is the font height plus 8, with a floor of 28: a 15 px font gives 28
                // and a 24 px font gives 32.
                int rowHeight = Math.Max(28, Panel.Font.Height + 8);
                foreach (var row in rows) {
                    row.Item1.Width = labelWidth;
                    row.Item1.Height = rowHeight;
                    row.Item1.Margin = new Padding(0);
                    row.Item2.Margin = new Padding(8, 0, 0, 0);
                    row.Item2.Height = rowHeight;
                    // The 22 px beyond label and box covers the box's 8 px left margin and leaves
                    // spare room.
                    row.Item3.Width = labelWidth + row.Item2.Width + 22;
                    row.Item3.Height = rowHeight + 2;
                    row.Item3.Margin = new Padding(0, 0, 0, 2);
                }
            } finally { aligningCompactRows = false; }
        }
        /// <summary>
        /// Disposing Panel.Controls[0] removes it from the collection, so the loop ends once the
        /// panel is empty.
        /// </summary>
        public void Clear() { compactRows.Clear(); Inputs.Clear(); Ordered.Clear(); while (Panel.Controls.Count > 0) Panel.Controls[0].Dispose(); }
        /// <summary>
        /// Puts the control under a caption in a vertical wrapper and returns the same control for
        /// further setup. A repeated key replaces the earlier Inputs entry, but Ordered keeps both
        /// controls.
        /// </summary>
        public T Add<T>(string key, string title, T control) where T : Control {
            var wrap = new FlowLayoutPanel { AutoSize=true, FlowDirection=FlowDirection.TopDown, WrapContents=false, Margin=new Padding(0,0,12,12) };
            wrap.Controls.Add(new Label { Text=title, AutoSize=true, Margin=new Padding(0,0,0,5) }); wrap.Controls.Add(control); Panel.Controls.Add(wrap); Inputs[key]=control; Ordered.Add(control);
            control.KeyDown += (s,e) => {
                // Only single-line text boxes navigate. Multiline boxes keep Enter and the arrows
                // for editing, and combos keep the arrows for choosing items.
                if (control is TextBox box && !box.Multiline && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Enter)) {
                    // Up goes to the previous control in Ordered, and Down or Enter to the next.
                    // At either end focus stays put, but the key is still swallowed.
                    int next = Ordered.IndexOf(control) + (e.KeyCode == Keys.Up ? -1 : 1);
                    if (next >= 0 && next < Ordered.Count) Ordered[next].Focus();
                    e.SuppressKeyPress = true;
                }
            };
            return control;
        }
        /// <summary>
        /// Single-line boxes are 220 wide and at least 30 high. Multiline ones are 440 wide, four
        /// font lines plus 20 high with a floor of 100, and have a vertical scroll bar.
        /// </summary>
        public TextBox Text(string key, string title, bool multiline=false) { int h=Math.Max(30, Panel.Font.Height+10); return Add(key,title,new TextBox{Width=multiline?440:220,Height=multiline?Math.Max(100,Panel.Font.Height*4+20):h,Multiline=multiline,ScrollBars=multiline?ScrollBars.Vertical:ScrollBars.None}); }
        /// <summary>
        /// Puts the caption to the left of a 120 px box on a fixed-size row. It then realigns every
        /// compact row so their boxes line up in one column.
        /// </summary>
        public TextBox CompactText(string key, string title) {
            int rowHeight=Math.Max(30,Panel.Font.Height+10);
            int labelWidth=Math.Max(175,TextRenderer.MeasureText(title,Panel.Font).Width+12);
            var input=new TextBox{Width=120,Height=rowHeight,Margin=new Padding(8,2,0,2)};
            var row=new FlowLayoutPanel{AutoSize=false,Width=labelWidth+input.Width+22,Height=rowHeight+8,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Margin=new Padding(0,0,0,4)};
            var label=new Label{Text=title,Width=labelWidth,Height=rowHeight,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0,2,0,0)}; row.Controls.Add(label); row.Controls.Add(input); Panel.Controls.Add(row); Inputs[key]=input; Ordered.Add(input); compactRows.Add(Tuple.Create(label,input,row)); AlignCompactRows();
            // Unlike Add, this needs no type check, because a compact input is always single-line.
            input.KeyDown += (s,e)=>{ if(e.KeyCode==Keys.Up||e.KeyCode==Keys.Down||e.KeyCode==Keys.Enter){ int next=Ordered.IndexOf(input)+(e.KeyCode==Keys.Up?-1:1); if(next>=0&&next<Ordered.Count)Ordered[next].Focus(); e.SuppressKeyPress=true; } };
            return input;
        }
        public ComboBox Combo(string key, string title, string[] choices, bool editable=false) {
            // An empty choices list measures as 0, so the box falls back to its 300 px minimum.
            int longest = choices.Length==0 ? 0 : choices.Max(x => TextRenderer.MeasureText(x, Panel.Font).Width);
            // Box width is the longest choice plus 48, kept between 300 and 520. The open list may
            // grow to 800. For example, a longest choice of 600 gives a 520 box and a 648 list.
            var combo=new ComboBox{Width=Math.Min(520, Math.Max(300, longest + 48)),DropDownStyle=editable?ComboBoxStyle.DropDown:ComboBoxStyle.DropDownList}; combo.Items.AddRange(choices); combo.DropDownWidth=Math.Min(800, Math.Max(combo.Width,longest+48));
            // A fixed list preselects its first choice; an editable one starts with no selection.
            if(choices.Length>0&&!editable)combo.SelectedIndex=0; return Add(key,title,combo);
        }
        /// <summary>
        /// Builds a 0 to 10 scale of eleven buttons. The chosen number goes into a hidden TextBox
        /// registered under key, so Value returns the number or blank. No Label sits directly
        /// beside the hidden box, so BlankRequired reports the key itself as the caption.
        /// </summary>
        public void Score(string key, string title, Action showInfo=null) {
            var hidden = new TextBox { Visible=false }; Inputs[key]=hidden;
            var row = new FlowLayoutPanel { AutoSize=false, FlowDirection=FlowDirection.LeftToRight, WrapContents=false, Margin=new Padding(0), Padding=new Padding(0) };
            var group = new FlowLayoutPanel { AutoSize=false, FlowDirection=FlowDirection.TopDown, WrapContents=false, Margin=new Padding(0,0,0,12), Padding=new Padding(0) };
            var label = new Label { Text=title, AutoSize=true, Margin=new Padding(0,0,0,5) };
            var heading = new FlowLayoutPanel { AutoSize=true, FlowDirection=FlowDirection.LeftToRight, WrapContents=false, Margin=new Padding(0,0,0,5), Padding=new Padding(0) };
            heading.Controls.Add(label);
            Button infoButton=null;
            if(showInfo!=null){
                infoButton=new Button{Text="Info",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlatStyle=FlatStyle.Flat,Margin=new Padding(8,0,0,0),Padding=new Padding(4,0,4,0),AccessibleName=key+" scale information",AccessibleDescription="Open ratings 0 to 10 with descriptions and examples."};
                infoButton.Click+=(sender,e)=>showInfo();
                heading.Controls.Add(infoButton);
            }
            group.Controls.Add(heading); group.Controls.Add(row); group.Controls.Add(hidden); Panel.Controls.Add(group);
            for (int n=0; n<=10; n++) {
                string value=n.ToString(); var b=new ScoreButton{Text=value,FlatStyle=FlatStyle.Flat,Margin=new Padding(1)}; row.Controls.Add(b); Ordered.Add(b);
                // Clicking the chosen number again clears it. All buttons are then repainted, the
                // selected one steel blue and the rest dark grey, and the selected one's
                // accessible name gains "selected".
                b.Click += (sender,e) => { hidden.Text=hidden.Text==value?"":value; foreach(Button x in row.Controls){x.BackColor=x.Text==hidden.Text?Color.SteelBlue:Color.FromArgb(35,35,35);x.ForeColor=Color.White;x.AccessibleName=title+" "+x.Text+(x.Text==hidden.Text?" selected":"");}};
            }
            // Keeps the resize handler from running again while it changes sizes itself.
            bool sizing=false;
            EventHandler resize=(sender,e)=>{
                if(sizing||group.IsDisposed)return;sizing=true;try{
                    // The group fills the panel width less its padding, a scroll bar's width and 4
                    // px.
                    int width=Math.Max(1,Panel.ClientSize.Width-Panel.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-4);
                    // Every button gets the same width: the text "10" plus 8, at least 30.
                    int cell=Math.Max(30,TextRenderer.MeasureText("10",group.Font,Size.Empty,TextFormatFlags.NoPadding).Width+8);
                    int rowHeight=Math.Max(36,group.Font.Height+12);int columns=11;int rows=1;
                    foreach(Button b in row.Controls){b.Width=cell;b.Height=rowHeight;}
                    // The group is never narrower than the button row. A 30 px cell gives a 352 px
                    // row (11 × 32, counting the 1 px margin on each side).
                    group.Width=Math.Max(width,columns*(cell+2));row.Width=columns*(cell+2);row.Height=rows*(rowHeight+2);
                    // Centres the caption vertically against the heading, which is taller when the
                    // Info button is present.
                    label.Margin=new Padding(0,Math.Max(0,(heading.PreferredSize.Height-label.PreferredHeight)/2),0,0);
                    group.Height=heading.PreferredSize.Height+5+row.Height;
                } finally { sizing=false; }
            };
            // Unhooks from Panel when the group is disposed, so a cleared group is not resized
            // later, then sizes the group once right away.
            Panel.SizeChanged+=resize;group.FontChanged+=resize;group.Disposed+=(sender,e)=>Panel.SizeChanged-=resize;resize(null,EventArgs.Empty);
        }
        public void SetLabel(string key, string title) {
            // Unknown keys and inputs with no parent are ignored.
            Control input; if (!Inputs.TryGetValue(key, out input) || input.Parent == null) return;
            // For score rows the caption is not beside the hidden box but inside the heading panel
            // next to it, so sibling panels are searched too.
            var label = input.Parent.Controls.OfType<Label>().Concat(input.Parent.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Label>())).FirstOrDefault(); if (label != null) label.Text = title;
            // A longer compact caption can widen every compact label, so the rows are realigned.
            AlignCompactRows();
        }
        /// <summary>
        /// Unknown keys read as blank, and surrounding whitespace is trimmed from every value.
        /// </summary>
        public string Value(string key) { Control c; return Inputs.TryGetValue(key,out c)?c.Text.Trim():""; }
        /// <summary>
        /// Each key whose input exists and is blank, paired with the caption shown above it.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> BlankRequired(IEnumerable<string> keys) { return keys.Where(key => Inputs.ContainsKey(key) && Value(key) == "").Select(key => new KeyValuePair<string, string>(key, Inputs[key].Parent.Controls.OfType<Label>().Select(l => l.Text).DefaultIfEmpty(key).First())).ToList(); }
        /// <summary>
        /// Keys without an input (Fax on an ICE card, for example) are left out.
        /// </summary>
        public Dictionary<string, string> Values(IEnumerable<string> keys) { return keys.Where(Inputs.ContainsKey).ToDictionary(key => key, Value); }
        /// <summary>
        /// Blank returns "" unless required. Otherwise the text must parse through Record.Numeric
        /// and lie within min to max inclusive. It is returned in invariant culture, so 7.5 comes
        /// back as "7.5".
        /// </summary>
        public string Number(string key, string title, double min, double max, bool required = false) { string v=Value(key); if(v==""){if(required)throw new Exception(title+" is required.");return"";} var n=Record.Numeric(v); if(!n.HasValue||n.Value<min||n.Value>max)throw new Exception(title+" must be from "+min+" to "+max+"."); return n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Selection is kept as SelectedRaw, a record's Raw id, so it survives the rows being rebuilt.
    /// Selected holds the Record only when set through Select.
    /// </summary>
    public sealed class GraphInteractionState {
        static readonly string[] Allowed = {"7 days","30 days","90 days","180 days","365 days","All time"};
        public string Range { get; private set; }
        public string SelectedRaw { get; set; }
        /// <summary>
        /// Unlike SelectRange, an unknown initial range falls back to 30 days instead of throwing.
        /// </summary>
        public GraphInteractionState(string initialRange){ Range=Array.IndexOf(Allowed,initialRange)>=0?initialRange:"30 days"; }
        public void SelectRange(string choice){ if(Array.IndexOf(Allowed,choice)<0) throw new ArgumentException("Unsupported graph range","choice"); Range=choice; }
        /// <summary>
        /// The window includes today: 7 days from the 10th of a month starts on the 4th (10 + 1 −
        /// 7). All time returns DateTime.MinValue, so every moment passes.
        /// </summary>
        public DateTime StartDate(DateTime today){ if(Range=="All time")return DateTime.MinValue; int count=int.Parse(Range.Split(' ')[0],System.Globalization.CultureInfo.InvariantCulture); return today.Date.AddDays(1-count); }
        public string Step(System.Collections.Generic.IList<string> chronologicalIds, int direction){
            if(chronologicalIds==null||chronologicalIds.Count==0)return null;
            int current=SelectedRaw==null?-1:chronologicalIds.IndexOf(SelectedRaw);
            // With no selection, or one not in the list, a non-negative direction starts at the
            // oldest id and a negative one at the newest. Otherwise the selection moves exactly
            // one place, whatever the direction's size, and stops at the ends.
            if(current<0)current=direction>=0?0:chronologicalIds.Count-1;else current=Math.Max(0,Math.Min(chronologicalIds.Count-1,current+(direction>=0?1:-1)));
            SelectedRaw=chronologicalIds[current];return SelectedRaw;
        }
        public Record Selected { get; private set; }
        /// <summary>
        /// Null clears the selection.
        /// </summary>
        public void Select(Record record){ Selected=record; SelectedRaw=record==null?null:record.Raw; }
        /// <summary>
        /// Recognized rows from StartDate(today) on, oldest first.
        /// </summary>
        public IEnumerable<Record> Rows(IEnumerable<Record> rows){ DateTime start=StartDate(DateTime.Today); return rows.Where(r=>r.Recognized&&r.Moment>=start).OrderBy(r=>r.Moment).ToList(); }
        /// <summary>
        /// A selection that falls outside the new range is dropped.
        /// </summary>
        public void Choose(string choice, IEnumerable<Record> rows, DateTime now){ SelectRange(choice); if(Selected!=null&&(Selected.Moment<StartDate(now)||!rows.Any(r=>r.Raw==Selected.Raw)))Select(null); }
        /// <summary>
        /// The point drawn nearest to the clicked x pixel; empty points are skipped.
        /// </summary>
        public DataPoint HitPoint(int x, IList<DataPoint> points, Func<double,double> xToPixel, Func<double,double> yToPixel){
            // Skips empty points, points with no Y values and points whose Y maps to NaN. On equal
            // distance the earlier point wins because OrderBy is stable. Returns null when no
            // point remains.
            return points.Where(p=>!p.IsEmpty&&p.YValues.Length>0&&!double.IsNaN(yToPixel(p.YValues[0]))).OrderBy(p=>Math.Abs(xToPixel(p.XValue)-x)).FirstOrDefault();
        }
        /// <summary>
        /// A drawn point carries its record's Raw in Tag; an axis point without one is matched by
        /// its moment.
        /// </summary>
        public Record RecordAt(IList<Record> rows, DataPoint point){
            // Returns null for no point.
            if(point==null)return null;
            string raw=point.Tag as string;
            // A tagged Raw with no matching row gives null. An untagged point matches the row
            // whose moment, as an OLE Automation date, is nearest its X value.
            return raw!=null?rows.FirstOrDefault(r=>r.Raw==raw):rows.OrderBy(r=>Math.Abs(r.Moment.ToOADate()-point.XValue)).FirstOrDefault();
        }
        /// <summary>
        /// Left and Right move one row, Down and Up a page back or forward; the ends hold.
        /// </summary>
        public Record Navigate(string keyName, IList<Record> rows, int page){
            var ids=rows.Select(r=>r.Raw).ToList();
            // A page below 1 counts as 1, and any other key name yields 0, which returns null and
            // leaves the selection unchanged.
            int step=keyName=="Left"?-1:keyName=="Right"?1:keyName=="Down"?-Math.Max(1,page):keyName=="Up"?Math.Max(1,page):0;
            string previous=SelectedRaw;
            // Step moves only one place. Here it rejects empty rows and sets the first selection
            // when none is in the rows.
            if(step==0||Step(ids,step)==null)return null;
            int current=ids.IndexOf(previous);
            // With an earlier selection, the full step is applied to its index and stopped at the
            // ends. For example, with 10 rows, index 7 and Up with page 5, the selection lands on
            // index 9.
            if(current>=0)SelectedRaw=ids[Math.Max(0,Math.Min(ids.Count-1,current+step))];
            // SelectedRaw is always among ids at this point; with duplicate Raw ids, the first
            // matching row is returned.
            return rows[ids.IndexOf(SelectedRaw)];
        }
    }
    sealed class GraphWindow : Form {
        public Action<Keys> NavigateGraph;
        public Func<bool> GraphHasFocus;
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData){
            Keys key=keyData&Keys.KeyCode;
            // Left and Right without modifiers go to NavigateGraph only when both delegates are
            // set and GraphHasFocus returns true. Returning true keeps the form and the focused
            // control from handling the key.
            if((key==Keys.Left||key==Keys.Right)&&(keyData&Keys.Modifiers)==0&&GraphHasFocus!=null&&GraphHasFocus()&&NavigateGraph!=null){NavigateGraph(key);return true;}
            return base.ProcessCmdKey(ref msg,keyData);
        }
    }
    public static class MedicationOrdering {
        public static List<Dictionary<string,object>> Order(IEnumerable<Dictionary<string,object>> medications, IEnumerable<string> savedIds) {
            // Blank and repeated saved ids are dropped, and the first occurrence sets the rank.
            // For example, saved ["b","a","b"] ranks b as 0 and a as 1.
            var rank = (savedIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Select((id,index)=>new{Id=id,Index=index}).ToDictionary(item=>item.Id,item=>item.Index,StringComparer.Ordinal);
            // Saved medications come first in saved order. Unsaved ones (rank int.MaxValue) follow
            // by name ignoring case, then by id, so the result is stable.
            return medications.OrderBy(m=>rank.ContainsKey(Store.Text(m,"Id"))?rank[Store.Text(m,"Id")]:int.MaxValue).ThenBy(m=>Store.Text(m,"Name"),StringComparer.CurrentCultureIgnoreCase).ThenBy(m=>Store.Text(m,"Id"),StringComparer.Ordinal).ToList();
        }
        public static string[] Move(IList<string> ids, string selectedId, int direction) {
            // Every id must be non-blank and unique, because the swap finds selectedId by its
            // value.
            if(ids.Any(string.IsNullOrWhiteSpace)||ids.Distinct(StringComparer.Ordinal).Count()!=ids.Count)throw new ArgumentException("Medication IDs must be present and unique before reordering.");
            // Moving the first item up or the last item down returns an unchanged copy, and the
            // input list is never modified.
            var result=ids.ToList();int i=result.IndexOf(selectedId);if(i<0)throw new ArgumentException("Select a medication first.");int j=i+(direction<0?-1:1);if(j<0||j>=result.Count)return result.ToArray();
            // Swaps with the neighbour: moving c up in [a,b,c] gives [a,c,b].
            result[i]=result[j];result[j]=selectedId;return result.ToArray();
        }
    }
}
