/*
 * Nested helper classes of MainForm, each holding the state one group of event handlers or
 * predicates needs. The large-graph handlers open a record's details when Enter is pressed in the
 * grid. They also save the window's normal bounds and maximized flag to settings.json on close,
 * and copy the graph's range back to the main range list. The contact editor keeps a card in sync
 * with its photo preview, normalizes phone and birth-date text on save, and replaces the stored
 * card with the same Id. Most of its button and leave handlers pass their work to the form's Run
 * method.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals
{
    internal sealed partial class MainForm : Form
    {
        sealed partial class LargeGraph
        {
            public void OnGridKeyDown(object sender, KeyEventArgs e)
            {
                // The row's Tag is cast to Record, so every row is expected to carry one; marking
                // the key handled and suppressed keeps the grid from also acting on Enter.
                if (e.KeyCode == Keys.Return && grid.CurrentRow != null)
                {
                    form.ShowRecordDetails((Record)grid.CurrentRow.Tag);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }

            public void OnWindowClosing(object sender, FormClosingEventArgs e)
            {
                // When the window is maximized or minimized, Bounds is not its normal size, so
                // RestoreBounds is saved and the next open gets the normal rectangle back.
                var state = window.WindowState == FormWindowState.Normal ? window.Bounds : window.RestoreBounds;
                form.settings["largeGraphX"] = state.X;
                form.settings["largeGraphY"] = state.Y;
                form.settings["largeGraphW"] = state.Width;
                form.settings["largeGraphH"] = state.Height;
                form.settings["largeGraphMaximized"] = window.WindowState == FormWindowState.Maximized;
                form.store.Write("settings.json", form.settings);
                // Only a range choice the main list actually contains is copied back to it.
                if (form.range.Items.Contains(graphState.Range))
                {
                    form.range.SelectedItem = graphState.Range;
                }
            }
        }

        sealed class VisibleBounds
        {
            public Rectangle bounds;

            public bool Intersects(Screen screen)
            {
                // True if any part of the rectangle falls inside the screen's working area, not
                // just its full bounds.
                return screen.WorkingArea.IntersectsWith(bounds);
            }
        }

        sealed class RecordFilter
        {
            public DateTime since;
            public string[] keys;
            public MainForm.LargeGraph graph;

            public bool Matches(Record r)
            {
                // All four tests must pass. An empty key list accepts a record with no numbers.
                // The type test applies only when the main metric text names a SelfCare type, and
                // then only records of exactly that type pass.
                return r.Recognized
                    && r.Moment >= since
                    && (keys.Length == 0 || keys.Any(k => r.Number(k).HasValue))
                    && (!Record.SelfCare.Contains(graph.form.metric.Text) || r.Type == graph.form.metric.Text);
            }
        }

        sealed class CellText
        {
            public Record r;
            public MainForm.RecordFilter filter;

            public object Format(string key)
            {
                // A missing value gives an empty cell; otherwise the text follows the form's
                // MetricUnits choice.
                return !r.Number(key).HasValue ? "" : UnitConversions.DisplayText(r, key, filter.graph.form.MetricUnits);
            }
        }

        sealed class SameRecord
        {
            public Record current;

            public bool Matches(Record r)
            {
                // Two records count as the same when their Raw values are equal.
                return r.Raw == current.Raw;
            }
        }

        sealed class RangeButton
        {
            public string choice;
            public Button button;
            public MainForm.LargeGraph graph;

            public void OnClick(object sender, EventArgs e)
            {
                // The graph state changes and is redrawn first, then the main list is synced, then
                // focus returns to the clicked button.
                graph.graphState.SelectRange(choice);
                graph.redraw();
                if (graph.form.range.Items.Contains(choice))
                {
                    graph.form.range.SelectedItem = choice;
                }

                button.Focus();
            }
        }

        sealed class ContactEdit
        {
            public ContactCard card;
            public MainForm form;
            public string role;

            public bool IsSameCard(ContactCard c)
            {
                // Cards match by Id alone, so Save can drop the stored copy of the card being
                // edited.
                return c.Id == card.Id;
            }
        }

        sealed class ContactEditDialog
        {
            public Form dialog;
            public MainForm.ContactEdit edit;

            public void Close()
            {
                dialog.Close();
            }
        }

        sealed class ContactEditControls
        {
            public PictureBox preview;
            public Label photoLabel;
            public Action updatePhoto;
            public EntryFields fields;
            public bool sizing;
            public Panel scroll;
            public TableLayoutPanel locality;
            public FlowLayoutPanel body;
            public Action fitFields;
            public MainForm.ContactEditDialog owner;

            public void ShowPhoto()
            {
                Image updated = null;
                // An empty Photo leaves updated null, which hides the preview.
                if (owner.edit.card.Get("Photo") != "")
                {
                    // The decoded image is copied into a new Bitmap because an image from
                    // Image.FromStream depends on its stream, which is disposed here.
                    using (var stream = new MemoryStream(Convert.FromBase64String(owner.edit.card.Get("Photo"))))
                    using (var image = Image.FromStream(stream)) updated = new Bitmap(image);
                }

                var old = preview.Image;
                preview.Image = updated;
                preview.Visible = updated != null;
                // The old image is disposed only after the preview holds the new one, so the
                // control never shows a disposed image.
                if (old != null) old.Dispose();
            }

            public void OnChoosePhoto()
            {
                owner.edit.form.Run(ChoosePhoto);
            }

            public void ChoosePhoto()
            {
                using (var open = new OpenFileDialog
                {
                    Title = "Choose contact photo",
                    Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp"
                })
                {
                    // Cancelling leaves the card and label unchanged.
                    if (open.ShowDialog(owner.dialog) != DialogResult.OK) return;
                    owner.edit.card.Data["Photo"] = ContactPhoto.Import(open.FileName);
                    owner.edit.card.Validate();
                    photoLabel.Text = "Photo attached";
                    updatePhoto();
                }
            }

            public void ClearPhoto()
            {
                // An empty string is the no-photo value that ShowPhoto tests for.
                owner.edit.card.Data["Photo"] = "";
                photoLabel.Text = "No photo";
                updatePhoto();
            }

            public void OnRotateLeft()
            {
                owner.edit.form.Run(RotateLeft);
            }

            public void RotateLeft()
            {
                // The second argument picks the direction: false here, true in RotateRight.
                owner.edit.card.Data["Photo"] = ContactPhoto.Rotate(owner.edit.card.Get("Photo"), false);
                updatePhoto();
            }

            public void OnRotateRight()
            {
                owner.edit.form.Run(RotateRight);
            }

            public void RotateRight()
            {
                owner.edit.card.Data["Photo"] = ContactPhoto.Rotate(owner.edit.card.Get("Photo"), true);
                updatePhoto();
            }

            public void OnSave()
            {
                owner.edit.form.Run(Save);
            }

            public void Save()
            {
                // Every input overwrites its key with trimmed text, so the formatting below sees
                // trimmed values.
                foreach (var pair in fields.Inputs) owner.edit.card.Data[pair.Key] = pair.Value.Text.Trim();
                owner.edit.card.Data["Phone"] = ContactFormatting.Phone(owner.edit.card.Get("Phone"));
                owner.edit.card.Data["AlternatePhone"] = ContactFormatting.Phone(owner.edit.card.Get("AlternatePhone"));
                // Fax is reformatted only when the dialog has a Fax input, so cards without that
                // field keep no Fax value from this step.
                if (fields.Inputs.ContainsKey("Fax"))
                    owner.edit.card.Data["Fax"] = ContactFormatting.Phone(owner.edit.card.Get("Fax"));
                // The birth date is normalized only for the "My information" role.
                if (owner.edit.role == "My information")
                    owner.edit.card.Data["DateOfBirth"] = ContactFormatting.BirthDate(owner.edit.card.Get("DateOfBirth"));
                owner.edit.card.Validate();
                var list = owner.edit.form.Contacts();
                // Removing any card with the same Id and then adding this one replaces an edited
                // card; a new card is simply appended. Either way it ends up last.
                list.RemoveAll(owner.edit.IsSameCard);
                list.Add(owner.edit.card);
                owner.edit.form.CommitContacts(list);
                owner.dialog.Close();
            }

            public void FitFields()
            {
                // Changing widths below raises layout events that call fitFields again, so this
                // flag stops re-entry, and the finally block clears it even if a step throws.
                if (sizing) return;
                sizing = true;
                try
                {
                    // Client width minus 64, clamped to 100–500. For example, 400 gives 336, 700
                    // gives 500 and 120 gives 100.
                    var available = Math.Max(100, Math.Min(500, scroll.ClientSize.Width - 64));
                    preview.Width = available;
                    locality.Width = available;
                    foreach (var pair in fields.Inputs)
                        if (!new[] { "Town", "State", "Zip" }.Contains(pair.Key) && pair.Value.Width != available) pair.Value.Width = available;
                    foreach (var panel in body.Controls.OfType<FlowLayoutPanel>())
                        foreach (var label in panel.Controls.OfType<Label>()) label.MaximumSize = new Size(available, 0);
                }
                finally
                {
                    sizing = false;
                }
            }

            public void OnScrollLayout(object sender, LayoutEventArgs e)
            {
                // The scroll layout, size change and body layout events all lead to the same
                // fitFields call.
                fitFields();
            }

            public void OnSizeChanged(object sender, EventArgs e)
            {
                fitFields();
            }

            public void OnBodyLayout(object sender, LayoutEventArgs e)
            {
                fitFields();
            }
        }

        sealed class BirthDateInput
        {
            public Control input;
            public MainForm.ContactEditControls controls;

            public void OnLeave(object sender, EventArgs args)
            {
                controls.owner.edit.form.Run(FormatDate);
            }

            public void FormatDate()
            {
                // Runs when focus leaves the birth-date input, so the text is reformatted before
                // Save reads it.
                input.Text = ContactFormatting.BirthDate(input.Text);
            }
        }
    }
}
