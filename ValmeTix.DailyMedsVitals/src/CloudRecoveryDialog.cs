/*
 * Builds a modal, dark-themed dialog whose layout depends on the mode. In the display modes the
 * code is read-only and has a Copy button. In ExistingEnter the box is editable. On Continue the
 * text goes through CloudBackupCrypto.Normalize and then the optional asynchronous validate
 * callback. Only when both succeed is AcceptedCode set and the dialog closed with DialogResult.OK.
 * Errors from either step appear in the message label and leave the dialog open for another try.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals
{
    /// <summary>
    /// Shows a new recovery code to keep (CreateSave), takes an existing one (ExistingEnter), or
    /// shows the saved one (ShowSaved). AcceptedCode is the normalized code after OK.
    /// </summary>
    internal sealed class CloudRecoveryDialog : Form
    {
        private static readonly Color Gold = Color.FromArgb(255, 205, 74);
        /// <summary>
        /// Stays null unless the dialog closes through Continue; Cancel, Close and the window's
        /// close box leave it unset.
        /// </summary>
        public string AcceptedCode { get; private set; }

        /// <summary>
        /// code may be null and is then shown as empty text; validate may be null, in which case
        /// any code that normalizes is accepted.
        /// </summary>
        public CloudRecoveryDialog(RecoveryDialogMode mode, string code, float fontSize, Func<string, Task> validate)
        {
            Text = mode == RecoveryDialogMode.ExistingEnter ? "Enter recovery code" : "Cloud backup recovery code";
            Font = new Font(FontFamily.GenericSansSerif, fontSize);
            // Automatic scaling is off, so the fixed pixel sizes here and below stay as written
            // whatever font size is passed in.
            Size = new Size(820, 560); StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black; ForeColor = Gold;
            var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
            Controls.Add(content);
            // A MaximumSize with zero height lets an AutoSize label wrap long text at 740 pixels
            // while growing downward.
            Func<string, Label> label = delegate(string text) { return new Label { Text = text, AutoSize = true, MaximumSize = new Size(740, 0), Margin = new Padding(4, 6, 4, 8) }; };
            string explanation = mode == RecoveryDialogMode.CreateSave ? "This new recovery code encrypts your cloud backups. Print it or keep a secure copy. Without it, no one (including ValmeTix) can restore your backups."
                : mode == RecoveryDialogMode.ExistingEnter ? "Enter the recovery code you saved when cloud backup was first enabled. Dashes and spaces are optional."
                : "This is the recovery code saved on this device. Keep a secure copy.";
            content.Controls.Add(label(explanation));
            // Editable only when entering an existing code; in the other modes the box just
            // displays the code so it can be selected or copied.
            var box = new TextBox { Width = 740, Multiline = true, Height = 90, Font = new Font(FontFamily.GenericMonospace, fontSize), ReadOnly = mode != RecoveryDialogMode.ExistingEnter, Text = code ?? "", BackColor = Color.FromArgb(14, 44, 33), ForeColor = Gold };
            content.Controls.Add(box);
            var message = label(""); var saved = new CheckBox { Text = "I have saved this recovery code", AutoSize = true, Margin = new Padding(4, 12, 4, 12) };
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0) };
            // Each button made by this helper is added to the buttons row at once, so the row
            // shows them in creation order: Copy first, then Close, or Continue and Cancel.
            Func<string, Button> button = delegate(string text) { var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(120, 44), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 53, 70), ForeColor = Gold, Margin = new Padding(4) }; buttons.Controls.Add(b); return b; };
            // Any exception from Clipboard.SetText is shown in the message label instead of
            // escaping the click handler.
            if (mode != RecoveryDialogMode.ExistingEnter) button("Copy").Click += delegate { try { Clipboard.SetText(box.Text); message.Text = "Copied. Clear the clipboard after you store the code."; } catch (Exception exception) { message.Text = exception.Message; } };
            if (mode == RecoveryDialogMode.ShowSaved) { var close = button("Close"); close.DialogResult = DialogResult.Cancel; CancelButton = close; }
            else
            {
                // In CreateSave mode Continue starts disabled and is enabled only while this box
                // is checked, so a new code cannot be accepted without confirming it was saved.
                if (mode == RecoveryDialogMode.CreateSave) content.Controls.Add(saved);
                // Enabled from the start only when entering an existing code; in that mode the
                // checkbox is never added to the form, so its handler below has nothing to react
                // to.
                var ok = button("Continue"); ok.Enabled = mode == RecoveryDialogMode.ExistingEnter;
                saved.CheckedChanged += delegate { ok.Enabled = saved.Checked; };
                var cancel = button("Cancel"); cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
                ok.Click += async delegate
                {
                    string normalized;
                    try { normalized = CloudBackupCrypto.Normalize(box.Text); }
                    catch (InvalidDataException exception) { message.Text = exception.Message; return; }
                    if (validate != null)
                    {
                        // Continue is disabled while validation runs, so a second click cannot
                        // start an overlapping check; it is re-enabled only on failure.
                        ok.Enabled = false; message.Text = "Checking the recovery code…";
                        // The dialog may be closed while the callback is awaited, so each later
                        // step checks IsDisposed before touching controls.
                        try { await validate(normalized); }
                        catch (Exception exception) { if (!IsDisposed) { message.Text = exception.Message; ok.Enabled = true; } return; }
                    }
                    if (IsDisposed) return;
                    AcceptedCode = normalized; DialogResult = DialogResult.OK; Close();
                };
            }
            content.Controls.Add(buttons); content.Controls.Add(message);
            // Select(0, 0) clears any selection of the shown code so it is not highlighted; focus
            // moves to the box only when the user must type.
            Shown += delegate { box.Select(0, 0); if (mode == RecoveryDialogMode.ExistingEnter) box.Focus(); };
        }
    }
}
