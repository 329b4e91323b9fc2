/*
 * Builds the contacts tab and the dialogs that add, edit, show and remove contact cards, links
 * medication prescribers to those cards, adds a privacy section to settings, and runs two
 * minute-based background timers for environmental data. Every contact change reads the full list
 * through Contacts(), changes it in memory and writes it back with CommitContacts, after which the
 * grid's refresh action rebuilds its rows. Backfill and weather-history runs share busy flags with
 * cloud sync, backup and the other environmental work, so each one skips its turn while any of
 * them, or any owned dialog, is active. The backfill run checks those conditions a second time
 * after its await, because they can change while the fetch is in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the grid, the hint text and two button rows, wires them to shared refresh and add
        /// actions, and publishes refresh through refreshContactsTab so other screens can rebuild
        /// this tab.
        /// </summary>
        private void BuildContacts()
        {
            // The five columns are Role, Name, Practice / relationship, Phone and ICE priority, so
            // index 4 in SortCompare is the ICE priority column.
            var grid = Grid(); foreach (var c in new[] { "Role", "Name", "Practice / relationship", "Phone", "ICE priority" }) grid.Columns.Add(c, c);
            foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.Automatic;
            // Only the priority column is sorted here. Every other column is left unhandled and
            // keeps the grid's default string comparison.
            grid.SortCompare += delegate(object sender, DataGridViewSortCompareEventArgs e)
            {
                if (e.Column.Index == 4)
                {
                    int a, b; int.TryParse(Convert.ToString(e.CellValue1), out a); int.TryParse(Convert.ToString(e.CellValue2), out b);
                    e.SortResult = (a == 0 ? 1000 : a).CompareTo(b == 0 ? 1000 : b); e.Handled = true;
                }
            };
            // Rebuilds every row from the stored contacts, sorted by display name ignoring case.
            // Each row's Tag holds its ContactCard, and the open, edit, remove and double-click
            // handlers read the card back from that Tag.
            Action refresh = delegate
            {
                grid.Rows.Clear();
                foreach (var c in Contacts().OrderBy(delegate(ContactCard c) { return c.DisplayName; }, StringComparer.OrdinalIgnoreCase))
                {
                    // The third column shows Relationship for ICE cards and Practice for every
                    // other role.
                    var i = grid.Rows.Add(c.Role, c.DisplayName, c.Role == "ICE" ? c.Get("Relationship") : c.Get("Practice"), c.Get("Phone"), c.Get("Priority"));
                    grid.Rows[i].Tag = c;
                }
                // Rows added after the initial theming are styled again here.
                ThemeControl(grid);
            };
            Action<string> add = delegate(string role)
            {
                // Only "My information" reopens an existing card, so that button edits the single
                // record instead of adding a second one. Clinician and ICE contacts always start
                // from a blank card.
                var existing = role == "My information" ? Contacts().FirstOrDefault(delegate(ContactCard c) { return c.Role == role; }) : null;
                EditContact(existing, role);
                refresh();
            };
            var hintFlow = Flow(false); var hint = new Label { Text = "My information, clinicians and emergency (ICE) contacts. Click a column heading to sort.", AutoSize = true };
            hintFlow.Controls.Add(hint);
            // The hint wraps at the tab width minus 48 pixels, with a floor of 100. The fixed 760
            // below applies until the first resize.
            contactsTab.ClientSizeChanged += delegate { hint.MaximumSize = new Size(Math.Max(100, contactsTab.ClientSize.Width - 48), 0); };
            hint.MaximumSize = new Size(760, 0);
            var buttons = Flow(true); buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink; buttons.Margin = new Padding(0);
            contactsTab.Controls.Add(BetaLayout.Stack(grid, buttons, hintFlow));
            var creation = Flow(false); creation.Padding = new Padding(0); creation.Margin = new Padding(0);
            var actions = Flow(false); actions.Padding = new Padding(0); actions.Margin = new Padding(0);
            buttons.Controls.Add(creation); buttons.Controls.Add(actions);
            Action fitRows = delegate
            {
                // Both button rows are capped at the tab's inner width, with a floor of 100, so
                // they wrap onto new lines instead of running off a narrow tab.
                int width = Math.Max(100, contactsTab.ClientSize.Width - buttons.Padding.Horizontal);
                creation.MaximumSize = new Size(width, 0); actions.MaximumSize = new Size(width, 0);
            }; contactsTab.ClientSizeChanged += delegate { fitRows(); }; fitRows();
            creation.Controls.Add(Button("My information", delegate { Run(delegate { add("My information"); }); }));
            creation.Controls.Add(Button("Add clinician", delegate { Run(delegate { add("Clinician"); }); }));
            creation.Controls.Add(Button("Add ICE contact", delegate { Run(delegate { add("ICE"); }); }));
            // Nothing happens when no row is current. A non-null CurrentRow is assumed to carry a
            // ContactCard in its Tag.
            actions.Controls.Add(Button("Open selected", delegate { Run(delegate { if (grid.CurrentRow != null) ShowContact((ContactCard)grid.CurrentRow.Tag); }); }));
            actions.Controls.Add(Button("Edit selected", delegate
            {
                Run(delegate
                {
                    // Edits with the card's own role, so the dialog shows the field set that
                    // belongs to that role.
                    if (grid.CurrentRow != null) { var c = (ContactCard)grid.CurrentRow.Tag; EditContact(c, c.Role); refresh(); }
                });
            }));
            actions.Controls.Add(Button("Remove selected", delegate
            {
                Run(delegate
                {
                    if (grid.CurrentRow == null) return;
                    // Removal is refused while any medication has this card's Id as
                    // PrescriberContactId, any clinician trigger stored in settings points at it,
                    // or the bowelTriggerClinicianId setting equals it. The throw stops the
                    // removal before the confirmation prompt is shown.
                    var card = (ContactCard)grid.CurrentRow.Tag; if (meds.Any(delegate(Medication m) { return m.Get("PrescriberContactId") == card.Id; }) || ClinicianTrigger.Read(settings).Any(delegate(ClinicianTrigger t) { return t.ClinicianId == card.Id; }) || Setting("bowelTriggerClinicianId", "") == card.Id) throw new Exception("This contact is linked to a medication or trigger. Change those links before removing it.");
                    if (!Confirm("Remove " + card.DisplayName + " from contacts?")) return;
                    // Reloads the list, drops every entry with a matching Id, and commits the
                    // whole list back before redrawing.
                    var x = Contacts(); x.RemoveAll(delegate(ContactCard c) { return c.Id == card.Id; }); CommitContacts(x); refresh();
                });
            }));
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // Header cells have a RowIndex of -1, so double-clicking a column heading does not
                // open a contact.
                if (e.RowIndex >= 0) Run(delegate { ShowContact((ContactCard)grid.Rows[e.RowIndex].Tag); });
            };
            refreshContactsTab = refresh;
            refresh();
        }

        /// <summary>
        /// Shows a modal editor whose fields depend on role, checks the input, and on Save writes
        /// the card into the contact list, replacing any entry with the same Id. Cancel or closing
        /// the window commits nothing.
        /// </summary>
        private void EditContact(ContactCard original, string role)
        {
            // A new card gets the requested role. An existing one is rebuilt from original.Data,
            // and the list only changes when Save calls CommitContacts.
            var card = original == null ? new ContactCard(role) : new ContactCard(original.Data);
            var dialog = new Form { Text = original == null ? "Add " + role : "Edit " + role, Size = new Size(720, 720), Font = Font, StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None };
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; dialog.Controls.Add(scroll);
            var body = Flow(true); body.Dock = DockStyle.Top; scroll.Controls.Add(body);
            var fields = new EntryFields(body); var preview = new PictureBox { Width = 500, Height = 160, SizeMode = PictureBoxSizeMode.Zoom, Visible = false }; body.Controls.Add(preview);
            // Disposes the previous preview bitmap, then decodes the base64 Photo value. The
            // decoded image is copied into a new Bitmap so the stream and source image can be
            // disposed while the preview keeps a usable image.
            Action updatePhoto = delegate
            {
                if (preview.Image != null) { preview.Image.Dispose(); preview.Image = null; }
                if (card.Get("Photo") == "") { preview.Visible = false; return; }
                using (var input = new MemoryStream(Convert.FromBase64String(card.Get("Photo")))) using (var image = Image.FromStream(input)) preview.Image = new Bitmap(image);
                preview.Visible = true;
            };
            var photoLabel = new Label { AutoSize = true, Text = card.Get("Photo") == "" ? "No photo" : "Photo attached" };
            body.Controls.Add(photoLabel);
            var photoButtons = Flow(false); photoButtons.Padding = new Padding(0); body.Controls.Add(photoButtons);
            photoButtons.Controls.Add(Button("Choose photo", delegate
            {
                Run(delegate
                {
                    using (var picker = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif" })
                    {
                        if (picker.ShowDialog(this) != DialogResult.OK) return;
                        // The file size is checked against ContactPhoto.MaximumBytes before the
                        // file is read. The raw file bytes are then stored as base64 under Photo.
                        var info = new FileInfo(picker.FileName); if (info.Length > ContactPhoto.MaximumBytes) throw new Exception("Choose an image smaller than 350 KB.");
                        card.Data["Photo"] = Convert.ToBase64String(File.ReadAllBytes(picker.FileName)); photoLabel.Text = Path.GetFileName(picker.FileName); updatePhoto();
                    }
                });
            }));
            // Removing the key makes updatePhoto hide the preview, because Get("Photo") then
            // returns an empty string.
            photoButtons.Controls.Add(Button("Remove photo", delegate { card.Data.Remove("Photo"); photoLabel.Text = "No photo"; updatePhoto(); }));
            photoButtons.Controls.Add(Button("Rotate Left", delegate
            {
                Run(delegate
                {
                    // Rotation requires a Photo key on the card, so this button cannot act on a
                    // card without an image.
                    if (!card.Data.ContainsKey("Photo")) { throw new Exception("Choose a photo before rotating it."); }
                    // Left passes 270 and right passes 90 to RotatePhoto, and updatePhoto then
                    // redraws from the stored Photo value.
                    RotatePhoto(card, 270, 2520, new Control[] { photoLabel, preview }); updatePhoto();
                });
            }));
            photoButtons.Controls.Add(Button("Rotate Right", delegate
            {
                Run(delegate
                {
                    if (!card.Data.ContainsKey("Photo")) { throw new Exception("Choose a photo before rotating it."); }
                    RotatePhoto(card, 90, 2520, new Control[] { photoLabel, preview }); updatePhoto();
                });
            }));
            updatePhoto();
            // Each pair is a data key and its on-screen label. Only the Phone label changes with
            // role: clinicians see "Business phone".
            var fieldsToCreate = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("Name", "Name"), new KeyValuePair<string, string>("Phone", role == "Clinician" ? "Business phone" : "Phone"),
                new KeyValuePair<string, string>("AlternatePhone", "Alternate phone"), new KeyValuePair<string, string>("Email", "Email"), new KeyValuePair<string, string>("Address", "Address")
            };
            // Fax is inserted at index 2, which places it after Phone and before AlternatePhone.
            // The clinician-only fields go at the end.
            if (role == "Clinician") { fieldsToCreate.Insert(2, new KeyValuePair<string, string>("Fax", "Fax")); fieldsToCreate.Add(new KeyValuePair<string, string>("Practice", "Practice / clinic")); fieldsToCreate.Add(new KeyValuePair<string, string>("Specialty", "Specialty")); fieldsToCreate.Add(new KeyValuePair<string, string>("Website", "Website (optional)")); }
            if (role == "My information") fieldsToCreate.Add(new KeyValuePair<string, string>("DateOfBirth", "Date of birth (MM/DD/YYYY, optional)"));
            if (role == "ICE") { fieldsToCreate.Add(new KeyValuePair<string, string>("Relationship", "Relationship")); fieldsToCreate.Add(new KeyValuePair<string, string>("Priority", "ICE priority (1 first, optional)")); }
            // Each input is filled from the card's stored value for the same key. The third
            // argument is false here and true only for Notes.
            foreach (var spec in fieldsToCreate) { var input = fields.Text(spec.Key, spec.Value, false); input.Width = 500; input.Text = card.Get(spec.Key); }
            var town = fields.Text("Town", "Town", false); town.Text = card.Get("Town");
            var state = fields.Combo("State", "State", ContactFormatting.States, true); state.Text = card.Get("State");
            var zip = fields.Text("Zip", "ZIP", false); zip.Text = card.Get("Zip");
            var locality = ContactAddressLayout.Create(town, state, zip); body.Controls.Add(locality);
            body.Controls.SetChildIndex(locality, body.Controls.GetChildIndex(fields.Inputs["Address"].Parent) + 1);
            foreach (var name in new[] { "Phone", "AlternatePhone", "Fax" }.Where(fields.Inputs.ContainsKey))
            {
                var input = fields.Inputs[name];
                // Phone-type inputs are formatted once when loaded and again each time focus
                // leaves them.
                input.Text = ContactFormatting.Phone(input.Text);
                input.Leave += delegate(object sender, EventArgs args) { input.Text = ContactFormatting.Phone(input.Text); };
            }
            if (fields.Inputs.ContainsKey("DateOfBirth"))
            {
                var birthDate = fields.Inputs["DateOfBirth"];
                // On load, a birth date that cannot be formatted is left as typed with no message.
                // The Leave handler below shows a warning and returns focus to the field.
                try { birthDate.Text = ContactFormatting.BirthDate(birthDate.Text); } catch (ArgumentException) { }
                birthDate.Leave += delegate(object sender, EventArgs args)
                {
                    try { birthDate.Text = ContactFormatting.BirthDate(birthDate.Text); }
                    catch (ArgumentException exception) { AppDialog.Show(dialog, exception.Message, "Birth date", MessageBoxButtons.OK, MessageBoxIcon.Warning); birthDate.Focus(); }
                };
            }
            var notes = fields.Text("Notes", "Notes", true); notes.Width = 500; notes.Text = card.Get("Notes");
            var footer = Footer(dialog); var save = Button("Save contact", delegate
            {
                Run(delegate
                {
                    // Name is checked before Phone. The first blank required field moves focus to
                    // its input and throws with its label, so at most one message appears per
                    // Save.
                    foreach (var spec in fields.BlankRequired(new[] { "Name" })) { fields.Inputs["Name"].Focus(); throw new Exception(spec.Value + " is required."); }
                    foreach (var spec in fields.BlankRequired(new[] { "Phone" })) { fields.Inputs["Phone"].Focus(); throw new Exception(spec.Value + " is required."); }
                    card.Update(fields.Values(new[] { "Name", "Phone", "AlternatePhone", "Fax", "Email", "Address", "Practice", "Specialty", "DateOfBirth", "Relationship", "Priority", "Website", "Notes" }));
                    card.Update(new Dictionary<string, string> { { "Town", town.Text }, { "State", state.Text }, { "Zip", zip.Text } });
                    ContactFormatting.Normalize(card);
                    foreach (var spec in new[] { "Phone", "AlternatePhone", "Fax" }) card.Update(new Dictionary<string, string> { { spec, ContactFormatting.Phone(card.Get(spec)) } });
                    if (role != "ICE") card.Update(new Dictionary<string, string> { { "Relationship", "" }, { "Priority", "" } });
                    // Only one "My information" record may exist. Comparing by Id lets that record
                    // be edited and saved again.
                    if (role == "My information" && Contacts().Any(delegate(ContactCard c) { return c.Role == role && c.Id != card.Id; })) throw new Exception(role + " already exists. Edit that record instead.");
                    if (role == "Clinician" && card.Get("Practice") == "") throw new Exception("Practice / clinic is required for a clinician."); if (role == "ICE" && card.Get("Relationship") == "") throw new Exception("Relationship is required for an ICE contact.");
                    // A blank priority stays 0 and is stored as "". "0", "-1" or "abc" throw. "03"
                    // parses to 3 and is written back as "3" on the next line.
                    var priority = 0; if (card.Get("Priority") != "" && (!int.TryParse(card.Get("Priority"), out priority) || priority < 1)) throw new Exception("ICE priority must be 1 or higher.");
                    card.Update(new Dictionary<string, string> { { "Priority", priority == 0 ? "" : priority.ToString() } });
                    // A birth date is checked again at save time because it can be typed and saved
                    // without focus ever leaving the field. A format error moves focus there and
                    // is rethrown, which stops the save.
                    if (card.Get("DateOfBirth") != "") { try { card.Update(new Dictionary<string, string> { { "DateOfBirth", ContactFormatting.BirthDate(card.Get("DateOfBirth")) } }); } catch (ArgumentException exception) { fields.Inputs["DateOfBirth"].Focus(); throw exception; } }
                    // Removing by Id and then appending both replaces an edited card and adds a
                    // new one. The card therefore moves to the end of the stored list, while the
                    // grid still orders rows by name.
                    var x = Contacts(); x.RemoveAll(delegate(ContactCard c) { return c.Id == card.Id; }); x.Add(card); CommitContacts(x); dialog.DialogResult = DialogResult.OK; dialog.Close();
                });
            }); save.Tag = "Primary"; footer.Controls.Add(save); footer.Controls.Add(Button("Cancel", delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); }));
            // Guards against re-entry, because setting control widths inside fitFields raises
            // Layout events that call fitFields again.
            var sizing = false;
            Action fitFields = delegate
            {
                if (sizing) return;
                try
                {
                    sizing = true;
                    // Usable width is the scroll panel's client width minus the body padding and,
                    // when shown, the vertical scrollbar, with a floor of 100. Each field is then
                    // 20 pixels narrower.
                    int width = Math.Max(100, scroll.ClientSize.Width - body.Padding.Horizontal - (scroll.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
                    body.Width = width; int fieldWidth = Math.Max(100, width - 20);
                    // Inputs inside the town/state/ZIP row are narrowed further: by 148 when the
                    // row holds three controls, otherwise by 100. Example: a fieldWidth of 600
                    // gives 452 with three controls, and every result is at least 100.
                    foreach (Control control in fields.Inputs.Values) control.Width = control.Parent != locality ? fieldWidth : Math.Max(100, fieldWidth - (control.Parent.Controls.Count == 3 ? 148 : 100));
                    locality.Width = fieldWidth; locality.MaximumSize = new Size(width, 0);
                    photoButtons.MaximumSize = new Size(width, 0);
                }
                finally { sizing = false; }
            };
            locality.Layout += delegate(object sender, LayoutEventArgs args) { fitFields(); };
            scroll.SizeChanged += delegate { fitFields(); };
            // Body layout refits only when the body width differs from the computed width by more
            // than one pixel, so refits it causes itself do not repeat forever.
            body.Layout += delegate { if (!sizing && Math.Abs(body.Width - Math.Max(100, scroll.ClientSize.Width - body.Padding.Horizontal - (scroll.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0))) > 1) fitFields(); };
            ThemeControl(dialog); FitContactDialog(dialog); fitFields();
            // The preview bitmap and the dialog are disposed once the modal call returns,
            // including when it throws.
            try { dialog.ShowDialog(this); } finally { if (preview.Image != null) { preview.Image.Dispose(); preview.Image = null; } dialog.Dispose(); }
        }

        /// <summary>
        /// Shows a read-only view of one card: a text summary, an optional photo above it, and a
        /// Close button.
        /// </summary>
        private void ShowContact(ContactCard card)
        {
            var dialog = new Form { Text = card.DisplayName, Size = new Size(720, 650), Font = Font, StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None };
            Image image = null;
            try
            {
                // Lists every non-blank field except Photo and Id as "label: value", with a blank
                // line between fields. Labels come from TriggerFieldLabel.
                var details = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    Tag = "ContactDetails",
                    ScrollBars = ScrollBars.Vertical,
                    Text = string.Join(Environment.NewLine + Environment.NewLine, card.Data
                        .Where(p => p.Key != "Photo" && p.Key != "Id" && !string.IsNullOrWhiteSpace(Convert.ToString(p.Value)))
                        .Select(p => TriggerFieldLabel(p.Key) + ": " + Convert.ToString(p.Value))),
                    TabStop = false
                };
                dialog.Controls.Add(details);
                if (card.Get("Photo") != "")
                {
                    // The photo is copied into a new Bitmap so the stream can close. That bitmap
                    // is disposed in the finally block after the dialog closes.
                    using (var input = new MemoryStream(Convert.FromBase64String(card.Get("Photo"))))
                    using (var loaded = Image.FromStream(input))
                        image = new Bitmap(loaded);
                    dialog.Controls.Add(new PictureBox { Dock = DockStyle.Top, Height = 180, SizeMode = PictureBoxSizeMode.Zoom, Image = image });
                }
                var footer = Footer(dialog);
                footer.Controls.Add(Button("Close", delegate { dialog.Close(); }));
                ThemeControl(dialog); FitContactDialog(dialog);
                // Once shown, the text selection is collapsed to the start and focus goes to the
                // first footer control, the Close button, so no text appears highlighted.
                dialog.Shown += delegate
                {
                    details.Select(0, 0);
                    dialog.ActiveControl = footer.Controls[0];
                };
                dialog.ShowDialog(this);
            }
            finally { if (image != null) image.Dispose(); if (dialog != null) dialog.Dispose(); }
        }

        /// <summary>
        /// Passes both the stored contact Id and the free-text prescriber name to
        /// ContactBook.Clinician, which may return null.
        /// </summary>
        private ContactCard MedicationClinician(Medication med) { return ContactBook.Clinician(Contacts(), med.Get("PrescriberContactId"), med.Get("Prescriber")); }
        /// <summary>
        /// When no contact matches, the exception text tells the user where to link one instead of
        /// opening an empty view.
        /// </summary>
        private void OpenMedicationClinician(Medication med) { var card = MedicationClinician(med); if (card == null) throw new Exception("Choose a clinician contact in Edit medication. Add the clinician under Settings → My Information & Contacts first."); ShowContact(card); }

        /// <summary>
        /// Replaces each medication row's Prescriber cell with a link cell. The link shows the
        /// matched contact's name, or the raw prescriber text when nothing matches, and does
        /// nothing if the grid or column is absent.
        /// </summary>
        private void RefreshPrescriberCells()
        {
            if (medGrid == null || !medGrid.Columns.Contains("Prescriber")) return;
            foreach (DataGridViewRow row in medGrid.Rows)
            {
                var med = row.Tag as Medication; if (med == null) continue; var card = MedicationClinician(med);
                // With TrackVisitedState off, a clicked link keeps the same colour as an unclicked
                // one.
                var link = new DataGridViewLinkCell { Value = card == null ? med.Get("Prescriber") : card.DisplayName, LinkColor = gold, ActiveLinkColor = Color.DeepSkyBlue, VisitedLinkColor = gold, TrackVisitedState = false };
                row.Cells["Prescriber"] = link; link.ToolTipText = "Open clinician contact";
            }
        }

        private void BuildCustomerPrivacySettings(TableLayoutPanel stack)
        {
            // Adds a Privacy section with a short text and two buttons.
            var flow=SettingsSection(stack,"Privacy");flow.Controls.Add(SettingsText("Read the Daily Meds & Vitals Customer Privacy Policy. An offline copy is included with this application."));
            // The offline copy is looked up next to the executable, and a missing file throws
            // before anything is opened. UseShellExecute lets the system's default handler open
            // the HTML file.
            flow.Controls.Add(Button("Privacy Policy",delegate{Run(delegate{var local=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Customer-Privacy.html");if(!File.Exists(local)) throw new FileNotFoundException("The offline privacy policy is missing. Reinstall this update or use View online policy.");Process.Start(new ProcessStartInfo(local){UseShellExecute=true});});}));
            flow.Controls.Add(Button("View online policy",delegate{Run(delegate{Process.Start(new ProcessStartInfo("https://vendor.example/daily-meds-vitals-privacy"){UseShellExecute=true});});}));
        }

        /// <summary>
        /// Creates a single 60-second timer at most. A second call returns early while the timer
        /// field is set.
        /// </summary>
        private void StartEnvironmentalBackfill()
        {
            if (environmentalBackfillTimer != null) return;
            environmentalBackfillTimer=new Timer{Interval=60000};environmentalBackfillTimer.Tick+=delegate{RunEnvironmentalBackfill(false);};environmentalBackfillTimer.Start();
        }
        private void UpdateEnvironmentalBackfillStatus()
        {
            if(environmentalBackfillStatus==null||environmentalBackfillStatus.IsDisposed)return;
            // Backfill counts as enabled only when environmentEnabled (default "false") and
            // environmentBackfillEnabled (default "true") are both "true", ignoring case.
            bool enabled=Setting("environmentEnabled","false").Equals("true",StringComparison.OrdinalIgnoreCase)&&Setting("environmentBackfillEnabled","true").Equals("true",StringComparison.OrdinalIgnoreCase);
            environmentalBackfillStatus.Text=!enabled?"Environmental backfill disabled.":(environmentalBackfillRunning?"Checking missing environmental data…":lastEnvironmentalBackfill);
        }
        /// <summary>
        /// Runs at most one backfill: it picks a candidate history entry, fetches its data, applies
        /// the result, records the attempt in settings, and then refreshes the screens. Manual runs
        /// also report the outcome in a dialog.
        /// </summary>
        private async void RunEnvironmentalBackfill(bool manual)
        {
            if(IsDisposed||Disposing)return;
            // A manual run ignores the automatic-backfill switch but still requires environmental
            // data to be enabled.
            if(!Setting("environmentEnabled","false").Equals("true",StringComparison.OrdinalIgnoreCase)||(!manual&&!Setting("environmentBackfillEnabled","true").Equals("true",StringComparison.OrdinalIgnoreCase))){if(manual)AppDialog.Show(this,"Enable environmental data and Save Settings first. Manual checks also work when automatic backfill is off.","Environmental backfill");UpdateEnvironmentalBackfillStatus();return;}
            // Any other environmental, sync or backup job, or any open owned window, makes this
            // run skip. Only manual runs explain the skip to the user.
            if(weatherHistoryRunning||environmentalBackfillRunning||environmentalRunning||cloudSyncRunning||automaticBackupRunning||OwnedForms.Any(form=>form.Visible)){if(manual)AppDialog.Show(this,"Wait for the current dialog, save, backup or synchronization to finish.","Environmental backfill");return;}
            // The running flag is set before the await, so timer ticks during the fetch are
            // rejected by the check above.
            environmentalBackfillRunning=true;UpdateCloudStatus();UpdateEnvironmentalBackfillStatus();bool changed=false;
            try
            {
                var now=DateTime.UtcNow;
                var candidate=EnvironmentalBackfill.Select(store.History(),settings,now,manual);
                // A null candidate means nothing is due. The message differs for manual and
                // automatic runs, and the return still passes through the finally block.
                if(candidate==null){lastEnvironmentalBackfill=manual?"No eligible missing environmental data. Manual checks use active entries from the last 7 days with a saved location/time zone, and bypass the automatic retry wait.":"No eligible missing data due for retry. Automatic retries use a 6-hour interval, up to 3 attempts.";if(manual)AppDialog.Show(this,lastEnvironmentalBackfill,"Environmental backfill");return;}
                var result=await EnvironmentalData.Fetch(candidate.Location,candidate.Local,now,null,store,WeatherRecordInfo.Meta(candidate.Raw,"WeatherStationId"),manual,true);
                if(IsDisposed||Disposing)return;
                // Settings, other jobs or open editors may have changed during the await. In that
                // case the fetched result is dropped, and no attempt or settings write is
                // recorded.
                if(!Setting("environmentEnabled","false").Equals("true",StringComparison.OrdinalIgnoreCase)||(!manual&&!Setting("environmentBackfillEnabled","true").Equals("true",StringComparison.OrdinalIgnoreCase))||environmentalRunning||cloudSyncRunning||automaticBackupRunning||OwnedForms.Any(form=>form.Visible)){lastEnvironmentalBackfill="Retry finished; update deferred because settings changed or an editor is open.";return;}
                // Notes whether the grid's current row is the candidate entry so selection can be
                // restored after reloading. This assumes the current row's Tag is a Record.
                bool preserveSelection=historyGrid.CurrentRow!=null&&((Record)historyGrid.CurrentRow.Tag).Raw==candidate.Raw;
                string newRaw=candidate.Raw;
                // Apply reports whether the entry changed and passes out the replacement raw text.
                // An InvalidOperationException falls back to the old raw text and a status
                // message.
                try{changed=EnvironmentalBackfill.Apply(store,candidate,result,out newRaw,manual);}
                catch(InvalidOperationException){
                    newRaw=candidate.Raw;lastEnvironmentalBackfill="Entry changed while checking; the old entry was not restored.";
                }
                // The attempt is recorded and settings are saved whether or not data changed, so
                // the retry schedule moves forward.
                EnvironmentalBackfill.RecordAttempt(settings,candidate,newRaw,DateTime.UtcNow,store.History(),manual);
                store.Write("settings.json",settings);
                if(changed)
                {
                    ReloadData();RefreshHistory();RefreshToday();UpdateCloudStatus();
                    // Selection follows the entry by matching its new raw text, because reloading
                    // rebuilds the grid rows.
                    if(preserveSelection)foreach(DataGridViewRow row in historyGrid.Rows){var saved=row.Tag as Record;if(saved!=null&&saved.Raw==newRaw){historyGrid.CurrentCell=row.Cells[0];break;}}
                    lastEnvironmentalBackfill="Environmental data recovered for "+candidate.Local.ToString("yyyy-MM-dd hh:mm tt",CultureInfo.InvariantCulture)+"; change recorded in Audit trail.";
                    status.Text=lastEnvironmentalBackfill;
                }
                else if(store.History().Contains(candidate.Raw))lastEnvironmentalBackfill="Checked "+candidate.Local.ToString("yyyy-MM-dd hh:mm tt",CultureInfo.InvariantCulture)+". "+result.Summary;
                if(manual)AppDialog.Show(this,lastEnvironmentalBackfill,"Environmental backfill");
            }
            catch(Exception exception)
            {
                if(!IsDisposed&&!Disposing){lastEnvironmentalBackfill="Environmental retry could not finish: "+exception.Message;if(manual)AppDialog.Show(this,lastEnvironmentalBackfill,"Environmental backfill");}
            }
            finally
            {
                // Clearing the flag in finally means a failed run cannot block later ones. A
                // changed entry, or a sync left pending, schedules cloud sync.
                environmentalBackfillRunning=false;
                if (!IsDisposed && !Disposing)
                {
                    UpdateCloudStatus();UpdateEnvironmentalBackfillStatus();
                    if(changed||environmentalDeferredSync){environmentalDeferredSync=false;ScheduleAutomaticCloudSync();}
                }
            }
        }

        /// <summary>
        /// Creates one 60-second timer. Each tick tries to collect weather history, and that method
        /// limits real fetches to one per hour.
        /// </summary>
        private void StartWeatherHistory()
        {
            if (weatherHistoryTimer!=null) return; weatherHistoryTimer=new Timer{Interval=60000}; weatherHistoryTimer.Tick+=delegate{CollectWeatherHistory();}; weatherHistoryTimer.Start();
        }
        private async void CollectWeatherHistory()
        {
            // Returns without fetching while any related job or owned window is active, before the
            // next hourly slot, or when environmental data is disabled.
            if(IsDisposed||Disposing||weatherHistoryRunning||environmentalRunning||environmentalBackfillRunning||cloudSyncRunning||automaticBackupRunning||OwnedForms.Any(f=>f.Visible)||DateTime.UtcNow<nextWeatherHistory||!Setting("environmentEnabled","false").Equals("true",StringComparison.OrdinalIgnoreCase))return;
            // The next slot is set before fetching, so a failed fetch also waits an hour before
            // the next try.
            weatherHistoryRunning=true;nextWeatherHistory=DateTime.UtcNow.AddHours(1);
            try
            {
                // An unknown time zone id or malformed saved coordinates throw here, and the empty
                // catch below swallows that like any fetch failure.
                var location=SavedEnvironmentalLocation();var now=DateTime.UtcNow;var zone=TimeZoneInfo.FindSystemTimeZoneById(location.TimeZoneId);
                await EnvironmentalData.Fetch(location,TimeZoneInfo.ConvertTimeFromUtc(now,zone),now,null,store,"",false,false);
            }
            catch(Exception) { }
            finally { weatherHistoryRunning=false; }
        }

        private LinkLabel EnvironmentalCredit()
        {
            const string full="Weather: NOAA / NWS | Space weather: NOAA SWPC";
            var link=new LinkLabel{Text=full,AutoSize=true,LinkColor=gold,ActiveLinkColor=Color.DeepSkyBlue,VisitedLinkColor=gold,Margin=new Padding(8,8,8,4)};
            // Each link's start and length come from the position of its phrase in the full text.
            // The target address is stored as LinkData and read back on click.
            link.Links.Clear(); link.Links.Add(full.IndexOf("NOAA / NWS",StringComparison.Ordinal),"NOAA / NWS".Length,"https://www.weather.gov/");
            link.Links.Add(full.IndexOf("NOAA SWPC",StringComparison.Ordinal),"NOAA SWPC".Length,"https://www.swpc.noaa.gov/products/planetary-k-index");
            link.LinkClicked+=delegate(object s,LinkLabelLinkClickedEventArgs e){Run(delegate{Process.Start(Convert.ToString(e.Link.LinkData));});};
            return link;
        }
        /// <summary>
        /// Builds the location from settings. Coordinates are parsed with invariant culture and
        /// default to 0, and the time zone defaults to the local system zone's id.
        /// </summary>
        private EnvironmentalLocation SavedEnvironmentalLocation()
        {
            return new EnvironmentalLocation{Label=Setting("environmentLocationName",""),Latitude=double.Parse(Setting("environmentLatitude","0"),CultureInfo.InvariantCulture),Longitude=double.Parse(Setting("environmentLongitude","0"),CultureInfo.InvariantCulture),TimeZoneId=Setting("environmentTimeZone",TimeZoneInfo.Local.Id)};
        }
    }
}
