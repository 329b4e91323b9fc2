/*
 * Builds the medication grid, converts typed readings between U.S. and metric display units,
 * applies colors and fonts to the form and every child control, owner-draws tab headers and combo
 * items, and restores the saved window bounds. Stored readings stay in canonical units. Only
 * labels, inputs and messages follow the "measurementUnits" setting. ApplyTheme sets the cached UI
 * font first, then walks the control tree through ThemeControl, so that row and item heights use
 * the new font. The fonts in uiFonts, accentFonts and todayTitleFont belong to this form and are
 * released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Each row's Tag holds its Medication, so row handlers can map a row back to its object.
        /// Every cell's tooltip repeats its value, so text cut off by a narrow column can still be
        /// read. UpdateTrackerVisibility runs both before and after the rebuild.
        /// </summary>
        private void RefreshAll() { UpdateTrackerVisibility(); PopulateChecklist(); RefreshToday(); medGrid.Rows.Clear(); foreach (Medication m in meds) { int rowIndex = medGrid.Rows.Add(MedicationPresentation.Cells(m.Data)); medGrid.Rows[rowIndex].Tag = m; foreach (DataGridViewCell cell in medGrid.Rows[rowIndex].Cells) cell.ToolTipText = Convert.ToString(cell.Value); } RefreshPrescriberCells(); SizeMedicationGridColumns(); RefreshHistory(); UpdateTrackerVisibility(); }
        /// <summary>
        /// Columns share the spare width by FillWeight. For Name, Notes and one other column, the
        /// split is 150:120:80, with a floor of 120 pixels for Name and 64 for the rest. Returns
        /// early when the grid has no columns yet.
        /// </summary>
        private void SizeMedicationGridColumns() { if (medGrid == null || medGrid.Columns.Count == 0) return; medGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; foreach (DataGridViewColumn c in medGrid.Columns) { c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; c.MinimumWidth = c.Name == "Name" ? 120 : 64; c.FillWeight = c.Name == "Name" ? 150 : c.Name == "Notes" ? 120 : 80; c.HeaderCell.ToolTipText = c.HeaderText; } }
        /// <summary>
        /// Only the exact string "Metric" selects metric units. The default "U.S." and any other
        /// stored value count as U.S.
        /// </summary>
        private bool MetricUnits { get { return Setting("measurementUnits", "U.S.") == "Metric"; } }
        private string UnitLabel(string key, string title) { return title + " (" + UnitConversions.Unit(key, MetricUnits) + ")"; }
        /// <summary>
        /// Reads a display-unit entry and returns it in canonical units as a formatted string, so
        /// stored values don't depend on the current unit choice. Empty text gives "" unless
        /// required is set, in which case it throws. min and max are in canonical units and the
        /// check allows 1e-9 of slack, so a value that lands on a bound after conversion isn't
        /// rejected for rounding. The error message converts the bounds back to display units.
        /// </summary>
        private string CanonicalNumber(EntryFields fields, string field, string quantity, string title, double min, double max, bool required = false) { string text = fields.Value(field); if (text == "") { if (required) throw new Exception(title + " is required."); return ""; } double? raw = Record.Numeric(text); if (!raw.HasValue) throw new Exception("Enter a numeric value for " + title + "."); double value = UnitConversions.ToCanonical(quantity, raw.Value, MetricUnits); if (value < min - 1e-9 || value > max + 1e-9) throw new Exception(title + " must be from " + UnitConversions.Format(UnitConversions.ToDisplay(quantity, min, MetricUnits)) + " to " + UnitConversions.Format(UnitConversions.ToDisplay(quantity, max, MetricUnits)) + " " + UnitConversions.Unit(quantity, MetricUnits) + "."); return UnitConversions.Format(value); }
        /// <summary>
        /// Returning here when vitalLeft is missing also skips the single-reading labels. Those
        /// labels depend on SelectedType, so they must be reapplied whenever the type changes.
        /// </summary>
        private void ApplyMeasurementLabels() { if (vitalLeft == null) return; vitalLeft.SetLabel("BodyTemp", UnitLabel("BodyTemp", "Temperature")); vitalLeft.SetLabel("BloodSugar", UnitLabel("BloodSugar", "Blood sugar")); vitalLeft.SetLabel("Weight", UnitLabel("Weight", "Weight")); if (single == null) return; string t = SelectedType; if (t == "BodyTemp" || t == "BloodSugar" || t == "Weight") single.SetLabel("Value", UnitLabel(t, t == "BodyTemp" ? "Temperature" : t == "BloodSugar" ? "Blood sugar" : "Weight")); if (t == "Exercise") single.SetLabel("Distance", UnitLabel("Distance", "Distance")); if (t == "Environment") foreach (string[] item in new string[][] { new string[]{"OutdoorTemp","Outdoor temperature"}, new string[]{"Pressure","Pressure"}, new string[]{"PressureChange","24-hour change"}, new string[]{"Rain","Rainfall"} }) single.SetLabel(item[0], UnitLabel(item[0], item[1])); }
        /// <summary>
        /// Converts every non-empty unit field from the old display unit to canonical and then to
        /// the new one. All conversions are gathered first, and a value that won't parse or isn't
        /// finite throws before any text or the setting changes. Fields therefore convert all
        /// together or not at all. previous must be read before settings changes, because
        /// MetricUnits reads that setting. Picking the current choice only stores it.
        /// </summary>
        private void ApplyMeasurementChoice(string choice) { if (choice != "U.S." && choice != "Metric") throw new Exception("Choose U.S. or Metric units."); bool next = choice == "Metric"; bool previous = MetricUnits; if (next == previous) { settings["measurementUnits"] = choice; return; } var conversions = new List<Tuple<Control, string>>(); Action<EntryFields,string,string> add = (fields,field,key) => { Control c; if (fields == null || !fields.Inputs.TryGetValue(field, out c) || string.IsNullOrWhiteSpace(c.Text)) return; double? parsed = Record.Numeric(c.Text); if (!parsed.HasValue) throw new Exception("Finish or clear the " + field + " reading before changing units."); double converted = UnitConversions.ToDisplay(key, UnitConversions.ToCanonical(key, parsed.Value, previous), next); if (double.IsNaN(converted) || double.IsInfinity(converted)) throw new Exception("The " + field + " value is too large to convert."); conversions.Add(Tuple.Create(c, UnitConversions.Format(converted))); }; foreach (string field in new string[]{"BodyTemp","BloodSugar","Weight"}) add(vitalLeft, field, field); string t = SelectedType; if (t == "BodyTemp" || t == "BloodSugar" || t == "Weight") add(single, "Value", t); if (t == "Exercise") add(single, "Distance", "Distance"); if (t == "Environment") foreach (string field in new string[]{"OutdoorTemp","Pressure","PressureChange","Rain"}) add(single, field, field); foreach (Tuple<Control,string> item in conversions) item.Item1.Text = item.Item2; settings["measurementUnits"] = choice; ApplyMeasurementLabels(); RefreshHistory(); }
        /// <summary>
        /// Only "Follow system" reads the registry, and it does so on every access. That case is
        /// light only when AppsUseLightTheme reads as "1", so a missing key means dark. Any other
        /// theme is light only when it is exactly "Light".
        /// </summary>
        private bool Light { get { string theme = Setting("theme", "Black Background"); if (theme != "Follow system") return theme == "Light"; using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) return key != null && Convert.ToString(key.GetValue("AppsUseLightTheme")) == "1"; } }
        private void DrawTab(object sender, DrawItemEventArgs e) {
            if (e.Index < 0 || e.Index >= tabs.TabPages.Count) return;
            bool selected = e.Index == tabs.SelectedIndex;
            bool light = Light;
            // The selected tab is always blue with white text and border, whatever the theme.
            Color panel = selected ? Color.FromArgb(30, 125, 225) : light ? Color.FromArgb(218, 229, 239) : Color.FromArgb(8, 14, 22);
            Color text = selected ? Color.White : light ? Color.FromArgb(20, 36, 52) : gold;
            Color border = selected ? Color.White : light ? Color.FromArgb(100, 130, 158) : Color.FromArgb(140, 165, 188);
            using (var brush = new SolidBrush(panel)) e.Graphics.FillRectangle(brush, e.Bounds);
            // The rectangle is one pixel smaller than the bounds so the right and bottom edges
            // stay inside the tab. Math.Max keeps the size positive for tiny bounds. The selected
            // tab gets a 3-pixel pen instead of 2.
            using (var pen = new Pen(border, selected ? 3 : 2)) e.Graphics.DrawRectangle(pen, new Rectangle(e.Bounds.X, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 1), Math.Max(1, e.Bounds.Height - 1)));
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, e.Bounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
        private void ApplyGlobalFontSetting() {
            int size;
            // A missing, unparsable or out-of-range value (outside 9 to 16) falls back to 11.
            if (!int.TryParse(Setting("fontSize", "11"), out size) || size < 9 || size > 16) size = 11;
            Font font;
            // One Font per size is cached, so moving between sizes reuses the same objects, and
            // Dispose frees them together. The Font property is assigned only when it is a
            // different object.
            if (!uiFonts.TryGetValue(size, out font)) { font = new Font("Segoe UI", size); uiFonts.Add(size, font); }
            if (!ReferenceEquals(Font, font)) Font = font;
            // The vertical tab padding is a quarter of the font height, but at least 6. A height
            // of 20 gives 6, since 20/4 is 5. A height of 28 gives 7.
            tabs.Padding = new Point(12, Math.Max(6, Font.Height / 4));
        }
        /// <summary>
        /// Item height is the larger of 34 and font height plus 12, so a font height of 25 gives
        /// 37. The box and its minimum height are 8 pixels taller, and the minimum width is kept.
        /// The draw handler is attached only when switching to OwnerDrawFixed, so re-theming the
        /// same box doesn't attach it twice.
        /// </summary>
        private void SizeComboHeight(ComboBox box) { int itemHeight = Math.Max(34, box.Font.Height + 12); box.IntegralHeight = false; if (box.DrawMode != DrawMode.OwnerDrawFixed) { box.DrawMode = DrawMode.OwnerDrawFixed; box.DrawItem += DrawComboItem; } box.ItemHeight = itemHeight; box.Height = itemHeight + 8; box.MinimumSize = new Size(box.MinimumSize.Width, itemHeight + 8); }
        /// <summary>
        /// The edit portion never gets the selection color. An index outside the items draws the
        /// box's own Text. NoPrefix makes an ampersand show literally instead of as an access key.
        /// </summary>
        private void DrawComboItem(object sender, DrawItemEventArgs e) { var box = sender as ComboBox; if (box == null) return; bool editControl = (e.State & DrawItemState.ComboBoxEdit) != 0; bool selected = (e.State & DrawItemState.Selected) != 0 && !editControl; Color back = selected ? Color.SteelBlue : box.BackColor; Color fore = selected ? Color.White : box.ForeColor; using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, e.Bounds); string text = e.Index >= 0 && e.Index < box.Items.Count ? box.GetItemText(box.Items[e.Index]) : box.Text; var textArea = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height); TextRenderer.DrawText(e.Graphics, text, box.Font, textArea, fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix); if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle(); }
        /// <summary>
        /// Measures each item with the form font, not the box font, and adds 50 pixels. The box is
        /// clamped to maximumWidth, while the drop-down may be wider, up to 800. With min 100, max
        /// 300 and a widest measure of 320: needed is 370, Width is 300 and DropDownWidth is 370.
        /// </summary>
        private void SizeComboToContents(ComboBox box, int minimumWidth, int maximumWidth) { int needed = minimumWidth; foreach (object item in box.Items) needed = Math.Max(needed, TextRenderer.MeasureText(Convert.ToString(item), Font).Width + 50); box.Width = Math.Min(maximumWidth, needed); box.DropDownWidth = Math.Min(800, Math.Max(box.Width, needed)); }
        /// <summary>
        /// Passing the current width as the minimum means this never narrows the box.
        /// </summary>
        private void SizeMedicationDropDown(ComboBox box) { SizeComboToContents(box, box.Width, 800); }

        private void ApplyTheme() {
            ApplyGlobalFontSetting();
            ThemeControl(tabs);
            // The three-way choice is the light palette, a navy background for "Dark", or black
            // for any other theme.
            BackColor = Light ? Color.FromArgb(241,246,251) : (Setting("theme","Black Background") == "Dark" ? Color.FromArgb(18,26,36) : Color.Black);
            status.BackColor = BackColor;
            status.ForeColor = Light ? Color.Black : gold;
            if (typeList != null) {
                typeList.ItemHeight = Math.Max(44, Font.Height + 18);
                typeList.BackColor = Light ? Color.Gainsboro : Color.FromArgb(38,53,70);
                typeList.ForeColor = Light ? Color.Black : Color.White;
                typeList.Invalidate();
            }
            if (todayText != null) { todayText.BackColor = Light ? Color.White : Color.FromArgb(28,40,54); todayText.ForeColor = Light ? Color.Black : gold; }
            // The bold, underlined heading font is rebuilt only when the size or family changes.
            // The old one is disposed after the label takes the new one, so the label never holds
            // a disposed font.
            if (todayHeading != null) { if (todayTitleFont == null || todayTitleFont.Size != Font.Size || todayTitleFont.FontFamily.Name != Font.FontFamily.Name) { var previous = todayTitleFont; todayTitleFont = new Font(Font, FontStyle.Bold | FontStyle.Underline); todayHeading.Font = todayTitleFont; if (previous != null) previous.Dispose(); } todayHeading.ForeColor = Light ? Color.Black : gold; }
            if (todayDateLabel != null) todayDateLabel.ForeColor = Light ? Color.Black : gold;
            ApplyMeasurementLabels();
            tabs.Invalidate();
            if (chart!=null) ThemeChart(chart);
        }
        /// <summary>
        /// The cache key is the family name and size only, formatted with the invariant culture so
        /// the key doesn't vary with the decimal separator. Every result is plain bold. The cache
        /// owns these fonts, so callers must not dispose them.
        /// </summary>
        private Font AccentFont(Font source) {
            string key = source.Name + "/" + source.Size.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Font result;
            if (!accentFonts.TryGetValue(key, out result)) {
                result = new Font(source, FontStyle.Bold);
                accentFonts[key] = result;
            }
            return result;
        }
        /// <summary>
        /// Recursively themes a control and then its children. Later assignments override earlier
        /// ones, so the order of the checks below sets their precedence. For example, a
        /// SettingsInput text box first gets the editable green and then light gray.
        /// </summary>
        private void ThemeControl(Control root) {
            if (root is Form && root != this) AddBetaDialogReport((Form)root);
            // A control hosted by any other form counts as a dialog, and dialogs never use the
            // light palette.
            bool dialog = root.FindForm() != null && root.FindForm() != this;
            bool light = Light && !dialog;
            Color back = light ? Color.FromArgb(241,246,251) : (Setting("theme","Black Background") == "Dark" ? Color.FromArgb(18,26,36) : Color.Black);
            Color field = light ? Color.White : Color.FromArgb(28,40,54);
            Color editableField = Color.FromArgb(14,44,33);
            Color igreen = light ? Color.FromArgb(20,36,52) : gold;
            Color hairline = Color.FromArgb(100,130,158);
            Control owner = root;
            bool inSettingsSection = false;
            // Walks up the parent chain to find an ancestor tagged "SettingsSection". The walk is
            // repeated for each control, since the recursion passes no context down.
            while (owner != null) { if (Convert.ToString(owner.Tag) == "SettingsSection") { inSettingsSection = true; break; } owner = owner.Parent; }
            if (inSettingsSection) { back = Color.FromArgb(28,40,54); field = back; }
            root.BackColor = back;
            root.ForeColor = igreen;
            if (root is Form) {
                if (dialog) { back = Color.FromArgb(35,45,57); field = Color.FromArgb(39,54,70); igreen = gold; root.BackColor = back; root.ForeColor = igreen; }
                ApplyDarkTitleBar((Form)root);
            }
            if (Convert.ToString(root.Tag)=="SurfacePanel") root.BackColor = field;
            if (root is GroupBox) { root.BackColor = field; root.ForeColor = gold; }
            if (root is Label) root.ForeColor = light ? Color.FromArgb(20,36,52) : gold;
            if (dialog && root is CheckedListBox) { root.BackColor = Color.FromArgb(39,54,70); root.ForeColor = gold; }
            // A CheckedListBox inside a dialog is excluded here, so the colors set just above stay
            // in place.
            if (root is TextBoxBase || root is ComboBox || (root is ListBox && (!dialog || !(root is CheckedListBox))) || root is GoldDateTimePicker) { root.BackColor = editableField; root.ForeColor = gold; }
            if (Convert.ToString(root.Tag)=="DarkReadOnly") { root.BackColor = Color.FromArgb(39,54,70); root.ForeColor = gold; }
            if (Convert.ToString(root.Tag)=="ContactDetails") { root.BackColor = Color.Black; root.ForeColor = gold; }
            string settingsTag = Convert.ToString(root.Tag);
            if (settingsTag=="SettingsSection" || settingsTag=="SettingsSurface") root.BackColor = Color.FromArgb(28,40,54);
            if (settingsTag=="SettingsText" || (inSettingsSection && (root is RadioButton || root is CheckBox))) root.ForeColor = Color.FromArgb(225,231,238);
            if (settingsTag=="SettingsInput") { root.BackColor = Color.FromArgb(245,245,245); root.ForeColor = Color.Black; }
            var picker = root as GoldDateTimePicker;
            if (picker != null) { picker.CalendarMonthBackground = editableField; picker.CalendarForeColor = gold; picker.CalendarTitleBackColor = Color.FromArgb(18,58,96); picker.CalendarTitleForeColor = gold; }
            // The drop-down is sized for 4 to 12 items and capped at 420. ItemHeight 34 with 20
            // items gives 34*12+8 = 416. ItemHeight 40 with 12 items gives 488, capped to 420.
            var combo = root as ComboBox; if (combo!=null) { combo.FlatStyle = FlatStyle.Flat; SizeComboHeight(combo); combo.DropDownHeight = Math.Min(420, Math.Max(combo.ItemHeight*4 + 8, combo.ItemHeight * Math.Min(12, Math.Max(4, combo.Items.Count)) + 8)); }
            var button = root as Button; if (button!=null) { bool primary = Convert.ToString(button.Tag)=="Primary"; button.UseVisualStyleBackColor=false; button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderColor=hairline; button.FlatAppearance.BorderSize = Convert.ToString(button.Tag)=="PickerArrow" ? 0 : (primary ? 2 : 1); button.BackColor=primary ? Color.FromArgb(30,125,225) : (light ? Color.Gainsboro : Color.FromArgb(38,53,70)); button.ForeColor=primary ? Color.White : (light ? Color.Black : gold); }
            // Only buttons left with gold text get the bold accent font. These are the non-primary
            // buttons outside the light palette. The base font comes from the button's own form,
            // or the main form when it isn't on one.
            if (button != null && Convert.ToString(button.Tag) != "PickerArrow" && button.ForeColor == gold) button.Font = AccentFont(root.FindForm()==null ? Font : root.FindForm().Font);
            if (button != null && Convert.ToString(button.Tag)=="PickerArrow") { button.BackColor=editableField; button.ForeColor=gold; }
            var grid = root as DataGridView; if (grid!=null) { grid.BackgroundColor = back; grid.GridColor = hairline; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = light ? Color.Gainsboro : Color.FromArgb(29,55,82); grid.ColumnHeadersDefaultCellStyle.ForeColor = light ? Color.Black : gold; grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=grid.ColumnHeadersDefaultCellStyle.BackColor; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor=grid.ColumnHeadersDefaultCellStyle.ForeColor; grid.DefaultCellStyle.BackColor=field; grid.DefaultCellStyle.ForeColor = light ? Color.Black : gold; grid.AlternatingRowsDefaultCellStyle.BackColor=light ? Color.FromArgb(231,239,247) : Color.FromArgb(33,47,63); grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0,120,215); grid.DefaultCellStyle.SelectionForeColor = gold;
                int rowHeight = Math.Max(30, grid.Font.Height + 10); grid.RowTemplate.Height = rowHeight;
                // Rows already present are resized as well as the template. Checklist rows are at
                // least 46 pixels, against 30 for other grids.
                foreach (DataGridViewRow row in grid.Rows) row.Height = grid==checklist ? Math.Max(46, grid.Font.Height + 22) : rowHeight;
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
                grid.ColumnHeadersHeight = Math.Max(30, grid.Font.Height + 10);
                if (grid==checklist) AdjustScheduledMedicationHeight();
            }
            // Children are themed after their parent, so settings made on the parent, such as its
            // font and colors, are in place first.
            foreach (Control child in root.Controls) ThemeControl(child);
            // The TabControl's own background is set after its pages and then repainted.
            if (root is TabControl) { root.BackColor = Color.FromArgb(28,40,54); root.Invalidate(); }
        }
        /// <summary>
        /// Only the primary X and Y axes of each area are recolored. Titles, legends and axes all
        /// share the form font.
        /// </summary>
        private void ThemeChart(Chart c) {
            Color back = Light ? Color.WhiteSmoke : Color.Black;
            Color fore = Light ? Color.Black : gold;
            c.BackColor = back;
            foreach (ChartArea area in c.ChartAreas) {
                area.BackColor = back;
                foreach (Axis axis in new Axis[] { area.AxisX, area.AxisY }) {
                    axis.LabelStyle.ForeColor = fore;
                    axis.LabelStyle.Font = Font;
                    axis.LineColor = fore;
                    axis.TitleForeColor = fore;
                    axis.TitleFont = Font;
                }
            }
            foreach (Legend l in c.Legends) {
                l.BackColor = back;
                l.ForeColor = fore;
                l.Font = Font;
            }
            foreach (Title t in c.Titles) {
                t.ForeColor = fore;
                t.Font = Font;
            }
        }
        protected override void Dispose(bool disposing) {
            // The timers and cached fonts are disposed only on an explicit dispose. The fonts are
            // shared by many controls, so they are freed here rather than by any one control.
            base.Dispose(disposing);
            if (disposing) {
                if (cloudBackupTimer != null) cloudBackupTimer.Dispose();
                if (automaticBackupTimer != null) automaticBackupTimer.Dispose();
                if (environmentalBackfillTimer != null) environmentalBackfillTimer.Dispose();
                if (weatherHistoryTimer != null) weatherHistoryTimer.Dispose();
                if (prnTimingTimer != null) prnTimingTimer.Dispose();
                if (todayTitleFont!=null) todayTitleFont.Dispose();
                foreach (Font item in accentFonts.Values) item.Dispose();
                foreach (Font item in uiFonts.Values) item.Dispose();
                uiFonts.Clear();
            }
        }
        private void RestoreBoundsFromSettings() {
            int x, y, width, height;
            // The saved bounds are used only when all four values parse. Otherwise the current
            // size is shrunk to fit the primary screen.
            if (int.TryParse(Setting("windowX",""), out x) && int.TryParse(Setting("windowY",""), out y) && int.TryParse(Setting("windowWidth",""), out width) && int.TryParse(Setting("windowHeight",""), out height)) {
                Rectangle saved = new Rectangle(x, y, Math.Max(MinimumSize.Width, width), Math.Max(MinimumSize.Height, height));
                Rectangle area = Screen.FromRectangle(saved).WorkingArea;
                // Clamps the position so the window fits the working area of the screen holding
                // the saved rectangle. A window larger than that area is cut down to the area's
                // size. With an area of 0 to 1920, x of 1800 and width 800, x becomes max(0,
                // min(1800, 1120)) = 1120.
                Bounds = new Rectangle(Math.Max(area.Left, Math.Min(x, area.Right - Math.Min(saved.Width, area.Width))),
                    Math.Max(area.Top, Math.Min(y, area.Bottom - Math.Min(saved.Height, area.Height))),
                    Math.Min(saved.Width, area.Width), Math.Min(saved.Height, area.Height));
                StartPosition = FormStartPosition.Manual;
            } else {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            }
            // Maximizing comes last, after the normal bounds have been set. The comparison ignores
            // case.
            if (Setting("windowMaximized","").Equals("True", StringComparison.OrdinalIgnoreCase)) WindowState = FormWindowState.Maximized;
        }
    }
}
