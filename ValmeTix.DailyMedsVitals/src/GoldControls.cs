/*
 * Gives the app's WinForms interface a gold-on-black look through custom-drawn controls and layout
 * helpers. The menu renderer reads its surface colours from the colour table and adds gold text
 * and arrows, and the context menu strip starts with both. AppDialog builds a modal message window
 * in the same colours instead of using MessageBox. The date/time control re-parses its text box on
 * every read of Value and throws FormatException on bad text, and its own stepping and calendar
 * paths catch that and report it through AppDialog. EntryHeaderLayout.Create builds a six-column
 * header row, and AlignAction copies that row's column widths onto a second row so a button lines
 * up under the time field.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms.DataVisualization.Charting;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Globalization;

namespace ValmeTix.DailyMedsVitals
{
    // Gold menu text and arrows so the menu strip matches the rest of the app
    // instead of the default light Windows look.
    internal sealed class GoldMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The base renderer takes its backgrounds, borders and highlights from GoldMenuColors.
        /// This class only changes the colour of item text and arrows.
        /// </summary>
        public GoldMenuRenderer() : base(new GoldMenuColors())
        {
            // Square corners, so the gold border runs straight along every edge of the strip.
            RoundedEdges = false;
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The colour is overwritten before the base call draws, so item text comes out gold
            // rather than in the item's own ForeColor.
            e.TextColor = Color.FromArgb(255, 205, 74);
            base.OnRenderItemText(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // This is the same override for submenu and dropdown arrows, which would otherwise use
            // the renderer's default arrow colour.
            e.ArrowColor = Color.FromArgb(255, 205, 74);
            base.OnRenderArrow(e);
        }
    }

    // Black menus with a dark gold highlight, drawn by GoldMenuRenderer.
    internal sealed class GoldMenuColors : ProfessionalColorTable
    {
        /// <summary>
        /// These three colours feed all the overrides below. Any colour not overridden falls back
        /// to the ProfessionalColorTable default.
        /// </summary>
        private static readonly Color Background = Color.Black, Highlight = Color.FromArgb(64, 52, 18), Border = Color.FromArgb(255, 205, 74);
        public override Color ToolStripDropDownBackground { get { return Background; } }
        /// <summary>
        /// All three image-margin gradient stops are black, so the icon column blends into the
        /// dropdown background instead of showing a grey band.
        /// </summary>
        public override Color ImageMarginGradientBegin { get { return Background; } }
        public override Color ImageMarginGradientMiddle { get { return Background; } }
        public override Color ImageMarginGradientEnd { get { return Background; } }
        public override Color MenuBorder { get { return Border; } }
        public override Color MenuItemBorder { get { return Border; } }
        public override Color MenuItemSelected { get { return Highlight; } }
        /// <summary>
        /// Selected and pressed items use the same flat highlight at both gradient ends, so no
        /// gradient is visible.
        /// </summary>
        public override Color MenuItemSelectedGradientBegin { get { return Highlight; } }
        public override Color MenuItemSelectedGradientEnd { get { return Highlight; } }
        public override Color MenuItemPressedGradientBegin { get { return Highlight; } }
        public override Color MenuItemPressedGradientEnd { get { return Highlight; } }
        public override Color SeparatorDark { get { return Border; } }
    }

    internal sealed class GoldContextMenuStrip : ContextMenuStrip
    {
        public GoldContextMenuStrip()
        {
            // Each strip gets its own renderer instance. BackColor and ForeColor are set as well,
            // so the strip's own properties match what the renderer draws.
            Renderer = new GoldMenuRenderer();
            BackColor = Color.Black;
            ForeColor = Color.FromArgb(255, 205, 74);
        }
    }

    internal static class AppDialog
    {
        /// <summary>
        /// Only the exception's Message is shown, not its type or stack trace, under the app's
        /// fixed title.
        /// </summary>
        public static void ShowError(IWin32Window owner, Exception exception)
        {
            Show(owner, exception.Message, "Daily Meds & Vitals", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Form.ActiveForm is null when none of the app's forms is active. In that case the full
        /// overload sizes the dialog against the primary screen and uses its own 14-point font.
        /// </summary>
        public static DialogResult Show(string text, string title = "Daily Meds & Vitals")
        {
            return Show(Form.ActiveForm, text, title, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        /// <summary>
        /// A fresh form is built on each call and disposed on return, and the method returns the
        /// DialogResult of the button that closed it. Only YesNo produces two buttons; every other
        /// MessageBoxButtons value shows a single OK.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            Control ownerControl = owner as Control;
            // An owner that is null or not a Control falls back to the primary screen's working
            // area.
            Rectangle bounds = ownerControl == null ? Screen.PrimaryScreen.WorkingArea : Screen.FromControl(ownerControl).WorkingArea;
            using (Font dialogFont = new Font("Segoe UI", 14))
            using (Form dialog = new Form())
            {
                dialog.Text = title;
                dialog.Font = ownerControl == null ? dialogFont : ownerControl.Font;
                // Both sizes are capped, but kept 40 px inside the working area. On a 1366x728
                // work area the dialog is 720x420; on a 600-px-wide one it is 560 wide.
                dialog.Size = new Size(Math.Min(720, bounds.Width - 40), Math.Min(420, bounds.Height - 40));
                dialog.MinimumSize = new Size(Math.Min(480, bounds.Width - 40), Math.Min(240, bounds.Height - 40));
                dialog.StartPosition = FormStartPosition.CenterParent;
                // With scaling off, the pixel sizes set above stay exactly as given.
                dialog.AutoScaleMode = AutoScaleMode.None;
                dialog.ShowInTaskbar = false;
                dialog.MinimizeBox = false;
                dialog.BackColor = Color.Black;
                dialog.ForeColor = Color.FromArgb(255, 205, 74);

                // A read-only multiline text box is used so long messages wrap, scroll vertically
                // and can still be selected and copied.
                TextBox content = new TextBox();
                content.Dock = DockStyle.Fill;
                content.Multiline = true;
                content.ReadOnly = true;
                content.WordWrap = true;
                content.ScrollBars = ScrollBars.Vertical;
                content.BorderStyle = BorderStyle.None;
                content.Text = text;
                // With TabStop off, Tab moves only between the footer buttons.
                content.TabStop = false;
                content.BackColor = Color.Black;
                content.ForeColor = dialog.ForeColor;
                content.Font = dialog.Font;
                Panel contentPanel = new Panel();
                contentPanel.Dock = DockStyle.Fill;
                contentPanel.Padding = new Padding(18);
                contentPanel.BackColor = Color.Black;
                contentPanel.Controls.Add(content);
                dialog.Controls.Add(contentPanel);

                FlowLayoutPanel footer = new FlowLayoutPanel();
                footer.Dock = DockStyle.Bottom;
                footer.AutoSize = true;
                // Right-to-left flow puts the first button added at the right edge, so for Yes/No
                // the "No" button sits rightmost with "Yes" to its left.
                footer.FlowDirection = FlowDirection.RightToLeft;
                footer.Padding = new Padding(12);
                footer.BackColor = Color.Black;
                // The fill panel goes in before the footer. Docking starts from the last control
                // added, so the footer claims the bottom strip first and the content fills what
                // remains.
                dialog.Controls.Add(footer);

                // Whichever No or OK button gets added becomes CancelButton, so Escape returns No
                // for a Yes/No prompt and OK otherwise.
                Action<string, DialogResult> add = (label, result) =>
                {
                    Button button = new Button();
                    button.Text = label;
                    button.DialogResult = result;
                    button.AutoSize = true;
                    // With AutoSize on, MinimumSize keeps short labels such as "OK" at least
                    // 120x44 pixels.
                    button.MinimumSize = new Size(120, 44);
                    button.FlatStyle = FlatStyle.Flat;
                    button.BackColor = Color.FromArgb(38, 53, 70);
                    button.ForeColor = dialog.ForeColor;
                    button.Margin = new Padding(6);
                    footer.Controls.Add(button);
                    if (result == DialogResult.No || result == DialogResult.OK) dialog.CancelButton = button;
                };
                if (buttons == MessageBoxButtons.YesNo)
                {
                    add("No", DialogResult.No);
                    add("Yes", DialogResult.Yes);
                }
                else
                {
                    add("OK", DialogResult.OK);
                }
                // Once the dialog is visible, the text selection is collapsed and focus moves to
                // the cancel button. Pressing Enter right away then picks No for Yes/No, or OK.
                dialog.Shown += delegate
                {
                    content.Select(0, 0);
                    if (dialog.CancelButton != null) dialog.ActiveControl = dialog.CancelButton as Control;
                };
                // This blocks until a button's DialogResult closes the form. The form and the
                // fallback font are disposed when the using blocks end.
                return dialog.ShowDialog(owner);
            }
        }
    }

    // A button whose whole face is one gold arrow. OnPaint fills the back colour and draws
    // the arrow; the button's text is never drawn.
    internal sealed class PickerArrowButton : Button
    {
        /// <summary>
        /// Picks the direction of the triangle. It defaults to pointing down.
        /// </summary>
        public bool PointsUp;
        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(back, ClientRectangle);
            // The triangle is 10 px wide and 6 px tall, centred on the button. For a 30x40 button
            // the centre is (15,20), so the up arrow's points are (10,23), (20,23) and (15,17).
            int x = Width / 2, y = Height / 2;
            Point[] arrow = PointsUp
                ? new Point[] { new Point(x - 5, y + 3), new Point(x + 5, y + 3), new Point(x, y - 3) }
                : new Point[] { new Point(x - 5, y - 3), new Point(x + 5, y - 3), new Point(x, y + 3) };
            // The arrow uses ForeColor, so its colour comes from whatever ForeColor the owner
            // assigns.
            using (SolidBrush gold = new SolidBrush(ForeColor))
                e.Graphics.FillPolygon(gold, arrow);
        }
    }

    // Draws the group frame and a bold caption in the control's own colours instead of
    // the themed GroupBox look.
    internal sealed class GoldGroupBox : GroupBox
    {
        public GoldGroupBox()
        {
            // UserPaint hands drawing to OnPaint below. ResizeRedraw repaints the whole box on
            // resize so the frame follows the new size. AllPaintingInWmPaint folds background
            // erasing into WM_PAINT.
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint,
                true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Font captionFont = new Font(Font, FontStyle.Bold))
            using (Pen framePen = new Pen(Color.FromArgb(100, 130, 158)))
            {
                // The frame's top edge sits at half the caption height, so the caption straddles
                // the line. With a 20-px caption font the frame starts at y=10.
                int top = captionFont.Height / 2;
                // These Max calls keep the rectangle at least 1 px wide and high when the box is
                // tiny.
                int right = Math.Max(1, Width - 1);
                int bottom = Math.Max(top + 1, Height - 1);
                e.Graphics.DrawRectangle(framePen, 0, top, right, bottom - top);
                Size textSize = TextRenderer.MeasureText(Text, captionFont);
                // The caption box starts 8 px in and is the text width plus 4. It is never wider
                // than the box minus 16, so long captions are clipped instead of running past the
                // frame.
                Rectangle captionBounds = new Rectangle(8, 0,
                    Math.Min(Math.Max(1, Width - 16), textSize.Width + 4), captionFont.Height + 2);
                // Filling the caption box with BackColor erases the frame line behind the text
                // before the text is drawn.
                using (SolidBrush back = new SolidBrush(BackColor))
                    e.Graphics.FillRectangle(back, captionBounds);
                // NoPrefix shows an '&' in the caption literally instead of as a mnemonic
                // underline.
                TextRenderer.DrawText(e.Graphics, Text, captionFont, captionBounds, ForeColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// Lets the system paint the combo box, then paints a flat button area with a ForeColor
    /// triangle over the dropdown button.
    /// </summary>
    internal sealed class GoldComboBox : ComboBox
    {
        protected override void WndProc(ref Message message)
        {
            // The base call runs first. Drawing before it would be painted over by the system's
            // own WM_PAINT handling.
            base.WndProc(ref message);

            // Checking IsHandleCreated avoids reading Handle before the window exists, since
            // reading it would create the window.
            if (message.Msg == 0x000F /* WM_PAINT */ && IsHandleCreated)
            {
                using (Graphics overlay = Graphics.FromHwnd(Handle))
                {
                    // The covered strip is the system scroll-bar width, placed 2 px in from the
                    // right and inset 1 px top and bottom. The triangle drawn inside it is 8 px
                    // wide and 5 px tall.
                    int buttonWidth = SystemInformation.VerticalScrollBarWidth;
                    Rectangle button = new Rectangle(
                        Width - buttonWidth - 2, 1, buttonWidth, Height - 2);
                    using (SolidBrush back = new SolidBrush(BackColor))
                        overlay.FillRectangle(back, button);
                    int centerX = button.Left + button.Width / 2;
                    int centerY = Height / 2;
                    using (SolidBrush brush = new SolidBrush(ForeColor))
                    {
                        overlay.FillPolygon(brush, new[] {
                            new Point(centerX - 4, centerY - 2),
                            new Point(centerX + 4, centerY - 2),
                            new Point(centerX, centerY + 3) });
                    }
                }
            }
        }
    }

    internal sealed class ScoreButton : Button
    {
        /// <summary>
        /// Paints the whole button: a BackColor fill, a 1-px border in FlatAppearance.BorderColor,
        /// centred single-line text with no mnemonic, and a focus rectangle inset 3 px when
        /// focused.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(back, ClientRectangle);
            // Width - 1 and Height - 1 are used because a 1-px pen's DrawRectangle covers width +
            // 1 pixels. The full size would put the right and bottom edges outside the client
            // area.
            using (Pen border = new Pen(FlatAppearance.BorderColor))
                e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPadding);
            if (Focused)
                ControlPaint.DrawFocusRectangle(e.Graphics,
                    Rectangle.Inflate(ClientRectangle, -3, -3), ForeColor, BackColor);
        }
    }

    // Date or time entry made of a borderless text box and gold arrow buttons.
    internal sealed class GoldDateTimePicker : UserControl
    {
        public DateTimePickerFormat Format { get; set; }
        /// <summary>
        /// The calendar colours are read only when the popup is built, so changing them affects the
        /// next time the calendar opens.
        /// </summary>
        public Color CalendarMonthBackground { get; set; }
        public Color CalendarForeColor { get; set; }
        public Color CalendarTitleBackColor { get; set; }
        public Color CalendarTitleForeColor { get; set; }
        /// <summary>
        /// The text box has no border, so the silver border drawn in OnPaint is the control's only
        /// frame.
        /// </summary>
        private readonly TextBox input = new TextBox { BorderStyle = BorderStyle.None };
        private readonly Button calendar = new PickerArrowButton { Text = "▼", FlatStyle = FlatStyle.Flat, TabStop = false, AccessibleName = "Open date calendar" };
        private readonly Button up = new PickerArrowButton { Text = "▲", PointsUp = true, FlatStyle = FlatStyle.Flat, TabStop = false, AccessibleName = "Increase time by one minute" };
        private readonly Button down = new PickerArrowButton { Text = "▼", FlatStyle = FlatStyle.Flat, TabStop = false, AccessibleName = "Decrease time by one minute" };
        /// <summary>
        /// Holds the last accepted value. Date mode keeps this value's time of day, and time mode
        /// keeps its date, when new text is merged in TryInput.
        /// </summary>
        private DateTime value = DateTime.Now;
        /// <summary>
        /// The same pattern is used to display the value and to parse the text exactly, so any
        /// format assigned must round-trip through ToString and TryParseExact.
        /// </summary>
        private string format = "yyyy-MM-dd";
        private bool time;
        /// <summary>
        /// Set only while UpdateText writes the text box, so the TextChanged handler does not
        /// re-parse text the control produced itself.
        /// </summary>
        private bool updating;
        public event EventHandler ValueChanged;

        public string CustomFormat { get { return format; } set { format = value; UpdateText(); } }
        /// <summary>
        /// Switches between date mode (calendar button) and time mode (up and down buttons).
        /// Nothing here changes the format, so time mode expects CustomFormat to be set to a time
        /// pattern separately.
        /// </summary>
        public bool ShowUpDown
        {
            get { return time; }
            set { time = value; calendar.Visible = !time; up.Visible = time; down.Visible = time; LayoutFields(); UpdateText(); }
        }
        public DateTime Value
        {
            // The getter parses the current text instead of returning the stored field. Half-typed
            // or invalid text therefore throws a FormatException with a message for the current
            // mode, and Step and ShowCalendar catch it.
            get
            {
                DateTime parsed;
                if (!TryInput(out parsed))
                    throw new FormatException(time ? "Enter time with AM or PM, for example 09:06 AM." : "Enter a valid date as yyyy-MM-dd.");
                return parsed;
            }
            set
            {
                // The text is always rewritten in the current format. ValueChanged fires once,
                // only when the stored value actually differs, because the updating flag silences
                // the TextChanged handler meanwhile.
                bool changed = this.value != value;
                this.value = value;
                UpdateText();
                if (changed) RaiseValueChanged();
            }
        }

        public GoldDateTimePicker()
        {
            AutoSize = false;
            calendar.Tag = "PickerArrow"; up.Tag = "PickerArrow"; down.Tag = "PickerArrow";
            Controls.Add(input); Controls.Add(calendar); Controls.Add(up); Controls.Add(down);
            up.Visible = false; down.Visible = false;
            // Each edit that parses to a different value updates the field and raises
            // ValueChanged. Text that does not parse leaves the stored value as it was.
            input.TextChanged += delegate {
                if (updating) return;
                DateTime parsed;
                if (TryInput(out parsed) && parsed != value) { value = parsed; RaiseValueChanged(); }
            };
            // On leaving the box, valid text is rewritten in canonical form; for example "
            // 2024-03-05 " loses its spaces. Invalid text is left as typed.
            input.Leave += delegate { DateTime parsed; if (TryInput(out parsed)) { value = parsed; UpdateText(); } };
            calendar.Click += delegate { ShowCalendar(); };
            up.Click += delegate { Step(1); };
            down.Click += delegate { Step(-1); };
            // The Up and Down keys step the value like the arrow buttons. SuppressKeyPress stops
            // the text box from acting on the same key.
            input.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) { Step(e.KeyCode == Keys.Up ? 1 : -1); e.SuppressKeyPress = true; }
            };
            FontChanged += delegate { LayoutFields(); };
            SizeChanged += delegate { LayoutFields(); };
            UpdateText();
            LayoutFields();
        }

        // Widen to fit a time value, fix the height to the font and keep the buttons
        // at the right edge.
        private void LayoutFields()
        {
            if (time)
            {
                // In time mode the control only ever grows. For example, "12:59 PM" measuring 70
                // px with a 24-px button needs 118 px.
                int requiredWidth = TextRenderer.MeasureText("12:59 PM", Font).Width +
                    Math.Max(24, Font.Height + 4) + 24;
                if (Width < requiredWidth) Width = requiredWidth;
            }
            // With a font height of 15 this gives 35 px. Setting Width or Height raises
            // SizeChanged, which re-enters this method. The inner pass finds the size already
            // correct, so the recursion stops there.
            int requiredHeight = Math.Max(34, Font.Height + 20);
            if (Height != requiredHeight) Height = requiredHeight;
            input.Font = Font;
            input.Height = input.PreferredHeight;
            int buttonWidth = Math.Max(24, Font.Height + 4);
            // The text box starts 8 px in, is centred vertically and leaves room for the button
            // plus 12 px, but is never narrower than 20 px.
            input.SetBounds(8, Math.Max(1, (Height - input.Height) / 2),
                Math.Max(20, Width - buttonWidth - 12), input.Height);
            // All three buttons share the right-hand strip. The calendar takes the full height and
            // up and down split it in half, and ShowUpDown decides which of them are visible.
            calendar.SetBounds(Math.Max(0, Width - buttonWidth - 1), 1, buttonWidth, Height - 2);
            up.SetBounds(Math.Max(0, Width - buttonWidth - 1), 1, buttonWidth, (Height - 2) / 2);
            down.SetBounds(Math.Max(0, Width - buttonWidth - 1), (Height - 2) / 2 + 1, buttonWidth, (Height - 2) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The silver border is drawn after the base painting so nothing paints over it.
            using (Pen border = new Pen(Color.Silver))
                e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
        }

        private bool TryInput(out DateTime result)
        {
            // The current value is preloaded, so a failed parse hands back the unchanged value.
            result = value;
            DateTime parsed;
            if (!DateTime.TryParseExact(input.Text.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return false;
            // Date mode rejects dates outside 1753-01-01 to 9998-12-31, even when they parse.
            if (!time && (parsed.Date < new DateTime(1753, 1, 1) || parsed.Date > new DateTime(9998, 12, 31)))
                return false;
            // Only one part of the parsed text is kept. With value 2024-03-05 08:30, date text
            // "2024-03-07" gives 2024-03-07 08:30. In time mode, "09:06 AM" parsed with a matching
            // time format gives 2024-03-05 09:06.
            result = time ? value.Date.Add(parsed.TimeOfDay) : parsed.Date.Add(value.TimeOfDay);
            return true;
        }
        private void UpdateText()
        {
            updating = true;
            // The flag is reset in finally, so a failing Text assignment cannot leave TextChanged
            // handling switched off.
            try { input.Text = value.ToString(format, CultureInfo.InvariantCulture); }
            finally { updating = false; }
        }
        private void RaiseValueChanged()
        {
            // Copying the delegate to a local before the null check means a handler removed
            // between the check and the call cannot cause a null invocation.
            EventHandler handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Reads Value, so invalid text is reported in a dialog instead of stepping from a stale
        /// value. The step is one minute in time mode and one day in date mode. Stepping 23:59 up
        /// by one minute also moves the stored date to the next day.
        /// </summary>
        private void Step(int direction)
        {
            try
            {
                DateTime current = Value;
                Value = time ? current.AddMinutes(direction) : current.AddDays(direction);
            }
            catch (FormatException ex)
            {
                AppDialog.Show(FindForm(), ex.Message, "Date/time required");
            }
        }
        private void ShowCalendar()
        {
            // An invalid entry is reported instead of being replaced by another date.
            DateTime current;
            try
            {
                current = Value;
            }
            catch (FormatException ex)
            {
                AppDialog.Show(FindForm(), ex.Message, "Date required");
                return;
            }

            // The popup is positioned manually by fitCalendar, not by Windows.
            using (Form popup = new Form())
            {
                popup.AutoScaleMode = AutoScaleMode.None;
                popup.Text = "Choose date";
                popup.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                popup.StartPosition = FormStartPosition.Manual;
                popup.ShowInTaskbar = false;
                popup.Font = Font;
                popup.BackColor = BackColor;
                popup.ForeColor = ForeColor;
                using (MonthCalendar month = new MonthCalendar())
                {
                    month.Font = Font;
                    month.Margin = Padding.Empty;
                    month.MaxSelectionCount = 1;
                    month.BackColor = CalendarMonthBackground;
                    month.ForeColor = CalendarForeColor;
                    month.TitleBackColor = CalendarTitleBackColor;
                    month.TitleForeColor = CalendarTitleForeColor;
                    // The calendar opens on the date the user currently sees.
                    month.SetDate(current.Date);
                    month.DateSelected += delegate(object sender, DateRangeEventArgs e) {
                        // Picking a day keeps the stored time of day. The Value setter refreshes
                        // the text and raises ValueChanged if the date changed, then the popup
                        // closes.
                        Value = e.Start.Date.Add(value.TimeOfDay);
                        popup.DialogResult = DialogResult.OK;
                        popup.Close();
                    };
                    month.Location = Point.Empty;
                    popup.Controls.Add(month);
                    Action fitCalendar = delegate {
                        // Size the popup to exactly one month and keep it on the screen
                        // below the control.
                        month.CreateControl();
                        month.Size = month.SingleMonthSize;
                        popup.ClientSize = month.Size;
                        Rectangle screen = Screen.FromControl(this).WorkingArea;
                        // This is the control's bottom-left corner in screen coordinates. With a
                        // work-area bottom of 1040, a popup 200 high and a point at y=900, the
                        // popup is moved up to y=840 so it stays on screen.
                        Point point = PointToScreen(new Point(0, Height));
                        popup.Location = new Point(
                            Math.Max(screen.Left, Math.Min(point.X, screen.Right - popup.Width)),
                            Math.Max(screen.Top, Math.Min(point.Y, screen.Bottom - popup.Height)));
                    };
                    // The fit runs before the popup first appears and again once it is on screen,
                    // re-measuring after the window and calendar exist.
                    popup.Load += delegate { fitCalendar(); };
                    popup.Shown += delegate { fitCalendar(); };
                    popup.ShowDialog(FindForm());
                }
            }
        }
    }

    internal static class EntryHeaderLayout
    {
        /// <summary>
        /// Gives the actions panel six absolute columns that mirror the fields row. The button is
        /// placed in columns 4 and 5 (the time label and time field) and anchored right, so it ends
        /// flush with the time field. Copying the left and right padding keeps the column offsets
        /// lined up. The columns start 1 px wide until align copies real widths.
        /// </summary>
        public static void AlignAction(TableLayoutPanel fields, TableLayoutPanel actions, Control button)
        {
            actions.Padding = new Padding(fields.Padding.Left, 0, fields.Padding.Right, 0);
            actions.ColumnCount = 6;
            actions.RowCount = 1;
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int index = 0; index < 6; index++)
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1f));
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            actions.Controls.Add(button, 4, 0);
            actions.SetColumnSpan(button, 2);

            // Copying widths lays out the actions panel and can fire these same events again. The
            // flag stops align from re-entering itself.
            bool aligning = false;
            Action align = delegate {
                // Alignment waits until the fields row has a parent and a window handle, and never
                // touches disposed panels.
                if (aligning || fields.IsDisposed || actions.IsDisposed || fields.Parent == null || !fields.IsHandleCreated) return;
                aligning = true;
                try { TryCopyWidths(actions, fields.GetColumnWidths()); } finally { aligning = false; }
            };
            // These hooks re-copy the widths whenever either panel gets its handle or changes
            // size, and whenever the fields row lays out, so font and window changes carry over.
            fields.HandleCreated += delegate { align(); };
            fields.Layout += delegate { align(); };
            fields.SizeChanged += delegate { align(); };
            actions.HandleCreated += delegate { align(); };
            actions.SizeChanged += delegate { align(); };
            align();
        }

        /// <summary>
        /// Returns false and changes nothing if the widths are null or not exactly six, if the
        /// actions panel has fewer than six column styles, if any width is negative, or if all
        /// widths are zero. Otherwise it writes only the columns that differ, under suspended
        /// layout, so there is one relayout at the end.
        /// </summary>
        public static bool TryCopyWidths(TableLayoutPanel actions, int[] widths)
        {
            if (widths == null || widths.Length != 6 || actions.ColumnStyles.Count < 6) return false;
            // The widths are summed as a long, so large values cannot overflow the total.
            long total = 0;
            foreach (int width in widths)
            {
                if (width < 0) return false;
                total += width;
            }
            if (total == 0) return false;
            actions.SuspendLayout();
            try
            {
                for (int index = 0; index < 6; index++)
                    if (actions.ColumnStyles[index].Width != widths[index])
                        actions.ColumnStyles[index].Width = widths[index];
            }
            finally { actions.ResumeLayout(true); }
            return true;
        }

        // One row of label/value pairs for period, date and time. The date and time
        // columns are sized to the widest ISO date and time values.
        public static TableLayoutPanel Create(Control period, Control date, Control time)
        {
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 6;
            row.RowCount = 1;
            row.Margin = new Padding(0);
            row.Padding = new Padding(4, 4, 4, 4);
            // Label columns size to their text. The period field takes all remaining width. The
            // date and time columns start at fixed widths that measure replaces right away.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            string[] labels = new string[] { "Medication period", "Entry date", "Time" };
            Control[] controls = new Control[] { period, date, time };
            for (int index = 0; index < 3; index++)
            {
                Label label = new Label();
                label.Text = labels[index];
                label.AutoSize = true;
                label.Anchor = AnchorStyles.Left;
                label.Margin = new Padding(0, 0, 6, 0);
                Control control = controls[index];
                control.Dock = DockStyle.None;
                control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                // Each field has a 10-px right gap before the next label, except the last (time),
                // which has none.
                control.Margin = new Padding(0, 0, index == 2 ? 0 : 10, 0);
                // Pair n goes at columns 2n (label) and 2n+1 (control): period at 0 and 1, date at
                // 2 and 3, time at 4 and 5.
                row.Controls.Add(label, index * 2, 0);
                row.Controls.Add(control, index * 2 + 1, 0);
            }
            Action measure = delegate {
                // Widest value plus the picker button, 24 pixels of padding and the control's margin.
                int pickerFrame = Math.Max(24, row.Font.Height + 4);
                // For example, "2026-12-31" measuring 90 px with a 24-px picker frame and a 10-px
                // margin gives 90 + 24 + 24 + 10 = 148. The frame formula and the extra 24 match
                // the picker's own width calculation in LayoutFields.
                int entryDate = TextRenderer.MeasureText("2026-12-31", row.Font).Width + pickerFrame + 24 + date.Margin.Horizontal;
                int entryTime = TextRenderer.MeasureText("12:59 PM", row.Font).Width + pickerFrame + 24 + time.Margin.Horizontal;
                if (row.ColumnStyles[3].Width != entryDate) row.ColumnStyles[3].Width = entryDate;
                if (row.ColumnStyles[5].Width != entryTime) row.ColumnStyles[5].Width = entryTime;
            };
            // Measured text widths depend on the font and the device, so the widths are recomputed
            // when the font changes and once the handle exists.
            row.FontChanged += delegate { measure(); };
            row.HandleCreated += delegate { measure(); };
            measure();
            return row;
        }
    }

    /// <summary>
    /// A plain holder with public fields and no logic. It carries a raw string, an id, a local and
    /// a UTC timestamp, and a location. Nothing here keeps Local and Utc in step.
    /// </summary>
    internal sealed class EnvironmentalCandidate
    {
        public string Raw;
        public string Id;
        public DateTime Local;
        public DateTime Utc;
        public EnvironmentalLocation Location;
    }
}
