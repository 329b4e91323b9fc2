/*
 * Drives the main window end to end and checks what reached the data files. Window gives each test
 * its own data folder through XDG_DATA_HOME, lets a test seed a Store before MainForm starts, and
 * reaches private members by reflection. A click that opens a modal dialog does not return until
 * that dialog closes, so every test arms OnDialog before such a click, and a handler that opens a
 * further dialog arms the next one first. A watchdog closes dialogs that nobody answers, and
 * Dispose turns them into a failure after restoring state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ValmeTix.DailyMedsVitals;
using Xunit;

namespace DailyMedsVitals.Tests
{
    /// <summary>
    /// Opens the real main window over a data folder of its own (XDG_DATA_HOME), and drives it as a
    /// user does: its buttons, its fields and the dialogs they open.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes the variable, so Dispose can put it back.
        /// </summary>
        readonly string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public readonly TempFolder Folder = new TempFolder();
        public MainForm Form;
        /// <summary>
        /// A new Store on every access, over the app's data folder inside the temp folder, so each
        /// read sees what the form last wrote.
        /// </summary>
        public Store Store { get { return new Store(Path.Combine(Folder.Path, "ValmeTixDailyMedsVitalsRetail")); } }

        /// <summary>
        /// A Windows Forms timer, so it also ticks inside a dialog's own message loop.
        /// </summary>
        readonly Timer watchdog = new Timer { Interval = 1000 };
        /// <summary>
        /// The text of each dialog the watchdog had to close; Dispose fails the test if there is
        /// any.
        /// </summary>
        readonly List<string> unexpected = new List<string>();

        public Window(Action<Store> seed = null)
        {
            // Set before the seed and before MainForm is built, so both use the same data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder.Path);
            if (seed != null) seed(Store);
            Form = new MainForm();
            Form.Show();
            // Lets the new form handle its pending messages before the test acts on it.
            Application.DoEvents();
            // A dialog that no step answers would wait forever: after 20 seconds it is closed and the test fails.
            var opened = new Dictionary<Form, DateTime>();
            watchdog.Tick += delegate
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    // A dialog is timed from the first tick that sees it, so it is closed roughly
                    // 20 seconds after it opened.
                    if (!opened.ContainsKey(dialog)) opened[dialog] = DateTime.Now;
                    else if (DateTime.Now - opened[dialog] > TimeSpan.FromSeconds(20)) { unexpected.Add(dialog.Text + ": " + Text(dialog)); dialog.Close(); }
                }
            };
            watchdog.Start();
        }
        /// <summary>
        /// Reads a private MainForm field by name; a misspelt name makes GetField return null, and
        /// this call then throws.
        /// </summary>
        public T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form); }
        /// <summary>
        /// Calls a private MainForm method; an exception thrown inside it arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        public object Call(string method, params object[] args) { return typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args); }
        /// <summary>
        /// Read from settings.json on every access.
        /// </summary>
        public Dictionary<string, object> Settings { get { return (Dictionary<string, object>)Store.Read("settings.json", null); } }

        /// <summary>
        /// Every control below root, depth first, with each parent before its children; root itself
        /// is not included.
        /// </summary>
        public static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
        /// <summary>Shows the tab first, as a user must: a hidden button does not click.</summary>
        public static void Click(Control root, string text)
        {
            // Pumping messages after selecting the tab lets it become visible before the first
            // enabled button with exactly that text is clicked; First throws when none matches.
            var page = root as TabPage; if (page != null) { ((TabControl)page.Parent).SelectedTab = page; Application.DoEvents(); }
            All(root).OfType<Button>().First(b => b.Text == text && b.Enabled).PerformClick();
        }
        /// <summary>The input that an EntryFields caption (or a label beside it) names.</summary>
        public static Control Input(Control root, string caption)
        {
            var label = All(root).OfType<Label>().First(l => l.Text == caption);
            // The input is the first non-label control after the label among its siblings, in the
            // parent's control order.
            return label.Parent.Controls.Cast<Control>().SkipWhile(c => c != label).Skip(1).First(c => !(c is Label));
        }
        /// <summary>Runs act on the next modal dialog once it shows (ShowDialog runs its own message loop).</summary>
        public static void OnDialog(Action<Form> act)
        {
            // Forms already open are remembered, so only a modal dialog that opens later is picked
            // up.
            var shown = Application.OpenForms.Cast<Form>().ToList();
            // The 100 ms poll is what finds the dialog, since a Windows Forms timer ticks inside
            // any message loop on this thread.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // When several new visible modal forms are open, the most recently opened one is
                // chosen.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && !shown.Contains(f) && f.Visible);
                if (dialog == null) return;
                // The timer stops before act runs, because act usually clicks a button that opens
                // the next dialog and blocks until that dialog closes; an OnDialog armed inside
                // act answers that one.
                timer.Stop(); timer.Dispose();
                act(dialog);
            };
            timer.Start();
        }
        /// <summary>Types a path into Mono's file dialog and accepts it.</summary>
        public static void ChooseFile(Form dialog, string path)
        {
            // In Mono's file dialog the editable combo box holds the file name, and a full path
            // typed there is accepted by Save or Open.
            All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All(dialog).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        }
        /// <summary>
        /// Joins the text of all text boxes, rich ones included, with newlines; labels are left
        /// out.
        /// </summary>
        public static string Text(Form dialog) { return string.Join("\n", All(dialog).OfType<TextBoxBase>().Select(t => t.Text)); }
        public static void Until(Func<bool> done, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // Pumps messages every 20 ms until done holds, so work that finishes later on the UI
            // thread can run; after the given number of seconds it throws TimeoutException.
            while (!done()) { if (DateTime.Now > end) throw new TimeoutException("The window did not finish in time."); Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }
        public void Dispose()
        {
            // The watchdog stops first so it cannot close dialogs during teardown; a form the test
            // already closed is disposed and is skipped.
            watchdog.Dispose();
            if (!Form.IsDisposed) { Form.Close(); Form.Dispose(); }
            // State is restored and the folder is deleted before the assertion, so a failing
            // assert leaves nothing behind for the next test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Folder.Dispose();
            Assert.True(unexpected.Count == 0, "Unanswered dialog: " + string.Join(" | ", unexpected));
        }
    }

    /// <summary>
    /// Shares an xUnit collection with the setup program tests, so tests that change XDG_DATA_HOME
    /// and open forms never run at the same time.
    /// </summary>
    [Collection("stand-ins")]
    public class WindowTests
    {
        /// <summary>
        /// Empty scheduled, taken and skipped medication fields, appended to hand-built vitals
        /// lines.
        /// </summary>
        const string Today = "/MedsScheduled:/MedsTaken:/MedsSkipped:";

        [Fact]
        public void StartRecoversTheJournalShowsSevenTabsAndKeepsTheWindowBounds()
        {
            // Copies of Vitals dated one, two and three days before today, all inside the 7-day
            // range.
            var days = new[] { 1, 2, 3 }.Select(d => StoreTests.Vitals.Replace("2026-12-14", DateTime.Today.AddDays(-d).ToString("yyyy-MM-dd"))).ToArray();
            // Only the first day goes through SaveRecord; overwriting history.json with the other
            // two leaves that day in the save journal alone, so the recovery at start-up must
            // bring it back.
            using (var w = new Window(store => { store.SaveRecord(days[0]); store.Write("history.json", days.Skip(1)); store.Write("settings.json", new Dictionary<string, object> { { "historyMetric", "Pulse" }, { "historyRange", "7 days" }, { "historySelectedRaw", days[1] } }); }))
            {
                // Only the first five characters of each caption are compared, so anything added
                // after them does not matter.
                Assert.Equal(new[] { "Enter Vitals", "Today", "Single Entry / PRN", "Medications", "History", "Contacts", "Settings" }.Select(t => t.Substring(0, 5)), w.Get<TabControl>("tabs").TabPages.Cast<TabPage>().Select(p => p.Text.Substring(0, 5)));
                Assert.Equal(days.OrderBy(r => r), w.Store.History().OrderBy(r => r));
                w.Get<TabControl>("tabs").SelectedTab = w.Get<TabPage>("historyTab"); Application.DoEvents();
                // The current row's Tag holds the record that historySelectedRaw named.
                Assert.Equal(days[1], ((ValmeTix.DailyMedsVitals.Record)w.Get<DataGridView>("historyGrid").CurrentRow.Tag).Raw);
                w.Form.Close();
                // Closing the form saves its width to settings.
                Assert.Equal(w.Form.Width.ToString(), Store.Text(w.Settings, "windowWidth"));
            }
        }

        [Fact]
        public void EnterVitalsSavesReadingsAndTheChecklistThenTodayShowsThem()
        {
            // One once-daily medication in the morning-and-evening group, which must be the single
            // row in the checklist.
            using (var w = new Window(store => store.Write("medications.json", new[] { new Dictionary<string, object> { { "Id", "m1" }, { "Name", "Lisinopril" }, { "Classification", "Morning and Evening" }, { "Frequency", "Once daily" } } })))
            {
                var left = w.Get<EntryFields>("vitalLeft");
                left.Inputs["Systolic"].Text = "128"; left.Inputs["Diastolic"].Text = "82"; left.Inputs["Pulse"].Text = "71";
                w.Get<ComboBox>("period").SelectedItem = "Evening";
                // The chained assignment gives both the date picker and the time picker today plus
                // five minutes.
                w.Get<GoldDateTimePicker>("vitalsDate").Value = w.Get<GoldDateTimePicker>("vitalsTime").Value = DateTime.Today.AddMinutes(5);
                var checklist = w.Get<DataGridView>("checklist");
                Assert.Equal("Lisinopril", ((Medication)checklist.Rows.Cast<DataGridViewRow>().Single().Tag).Get("Name"));
                // Skip all asks for confirmation, which is answered Yes; the note follows because
                // the button requires one.
                Window.OnDialog(d => Window.Click(d, "Yes"));
                Window.Click(w.Get<TabPage>("vitalsTab"), "Skip all (note required)");
                w.Get<EntryFields>("vitalRight").Inputs["Notes"].Text = "Ran out";
                Window.Click(w.Get<TabPage>("vitalsTab"), "Save Vitals");
                string saved = w.Store.History().Single();
                // The typed readings are stored as 128.82.71, and the skip is percent-encoded,
                // with %3A for the colon and %20 for spaces.
                Assert.Contains("/222/128.82.71/", saved);
                Assert.Contains("/MedsSkipped:Lisinopril%3A%20Skipped%20all", saved);
                // Saving the same line again asks about the existing entry, and the handler
                // presses Yes.
                Window.OnDialog(d => Window.Click(d, "Yes"));
                Assert.False((bool)w.Call("Save", saved), "Yes keeps the existing entry, so the same entry is not saved again.");
                // Called directly so the Today text is rebuilt without selecting its tab.
                w.Call("RefreshToday");
                Assert.Contains("EVENING: RECORDED at", w.Get<TextBox>("todayText").Text);
            }
        }

        [Fact]
        public void SingleEntryKeepsPrnTimingAndSavesTheDose()
        {
            // A weekly injection first due three days ahead; the timing label must show that date
            // once Injection is selected.
            var injection = new Dictionary<string, object> { { "Id", "w1" }, { "Name", "Semaglutide" }, { "Classification", "Weekly" }, { "Frequency", "Every 7 days" }, { "DosageForm", "Injection" }, { "InjectionFirstDue", DateTime.Today.AddDays(3).ToString("yyyy-MM-dd") } };
            // The PRN medication has a 500 mg dose and a 4-hour minimum interval, which the saved
            // entry and the timing label reflect below.
            using (var w = new Window(store => store.Write("medications.json", new[] { new Dictionary<string, object> { { "Id", "t1" }, { "Name", "Tylenol" }, { "Classification", "PRN" }, { "Frequency", "As needed (PRN)" }, { "Dose", "500 mg" }, { "PrnMinIntervalHours", "4" } }, injection })))
            {
                w.Call("SelectSingleType", "PRN");
                var single = w.Get<EntryFields>("single");
                Assert.Equal("Tylenol", ((Medication)w.Get<ComboBox>("prn").SelectedItem).Get("Name"));
                single.Inputs["Reason"].Text = "Headache";
                Window.Click(w.Get<TabPage>("singleTab"), "Save Individual Entry");
                var saved = ValmeTix.DailyMedsVitals.Record.Parse(w.Store.History().Single());
                Assert.Equal("PRN", saved.Type);
                Assert.Equal("500 mg", saved.Get("Dose"));
                w.Call("UpdatePrnTimingDisplay");
                // Right after the dose, the 4-hour interval makes the label say WAIT.
                Assert.Contains("Medication schedule: WAIT until", w.Get<Label>("prnTimingLabel").Text);
                // The last item is the not-listed choice; a typed name and dose are saved with the
                // medication id unlisted.
                var prn = w.Get<ComboBox>("prn"); prn.SelectedIndex = prn.Items.Count - 1;
                Assert.Equal("Medication not listed", w.Get<ComboBox>("prn").Text);
                single.Inputs["Name"].Text = "Ibuprofen";
                single.Inputs["Dose"].Text = "200mg";
                Window.Click(w.Get<TabPage>("singleTab"), "Save Individual Entry");
                Assert.Contains(w.Store.History(), line => line.Contains("/PRN/unlisted/Ibuprofen/200mg/"));
                w.Call("SelectSingleType", "Injection");
                // Pumps messages for 1.5 seconds so the label can be updated before it is read.
                var tick = DateTime.Now.AddSeconds(1.5); Window.Until(() => DateTime.Now > tick);
                Assert.StartsWith("Next due: " + injection["InjectionFirstDue"], w.Get<Label>("prnTimingLabel").Text);
            }
        }

        static Dictionary<string, object> Clinician(string id) { return new Dictionary<string, object> { { "Id", id }, { "Role", "Clinician" }, { "Name", "Dr. Ana Lee" }, { "Practice", "Valley Clinic" } }; }

        [Fact]
        public void MedicationIsAddedWithItsPrescriberAndReordered()
        {
            // One clinician contact, c1, and one existing medication, so the new medication is
            // added second and can move up.
            using (var w = new Window(store => { store.Write("settings.json", new Dictionary<string, object> { { "contacts", new[] { Clinician("c1") } } }); store.Write("medications.json", new[] { new Dictionary<string, object> { { "Id", "m0" }, { "Name", "Aspirin" } } }); }))
            {
                // The handler fills in the name and timing group, picks the only contact as
                // prescriber, and saves.
                Window.OnDialog(d =>
                {
                    Window.Input(d, "Medication name").Text = "Zinc";
                    Window.Input(d, "Timing group").Text = "Morning";
                    ((ComboBox)Window.Input(d, "Prescribing doctor (choose a contact or enter a name)")).SelectedIndex = 0;
                    Window.Click(d, "Save medication");
                });
                Window.Click(w.Get<TabPage>("medsTab"), "Add medication");
                var zinc = w.Store.Objects("medications.json").Single(m => Store.Text(m, "Name") == "Zinc");
                // Picking a contact stores its id, not a typed name.
                Assert.Equal("c1", Store.Text(zinc, "PrescriberContactId"));
                var grid = w.Get<DataGridView>("medGrid");
                // Move Up works on the current row, so a cell in the new medication's row is made
                // current first.
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => ((Medication)r.Tag).Get("Name") == "Zinc").Cells[1];
                Window.Click(w.Get<TabPage>("medsTab"), "Move Up");
                // The in-memory list now has the new medication first.
                Assert.Equal("Zinc", w.Get<List<Medication>>("meds")[0].Get("Name"));
            }
        }

        [Fact]
        public void HistoryCorrectsAndVoidsAnEntryWithAnAuditTrail()
        {
            // One vitals line an hour old, with empty fields after the blood-pressure group.
            using (var w = new Window(store => store.SaveRecord(DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd/HHmm") + "/111/120.80.70//////" + Today)))
            {
                var grid = w.Get<DataGridView>("historyGrid");
                var page = w.Get<TabPage>("historyTab");
                grid.CurrentCell = grid.Rows[0].Cells[0];
                // Review and save opens a confirmation while the edit dialog is still up, so its
                // answer is armed inside the first handler before that click.
                Window.OnDialog(d =>
                {
                    Window.Input(d, "Diastolic (mmHg)").Text = "85";
                    Window.Input(d, "Reason for correction (required)").Text = "typo";
                    Window.OnDialog(review => Window.Click(review, "Yes — save change"));
                    Window.Click(d, "Review and save");
                });
                Window.Click(page, "Edit");
                Assert.Contains("/120.85.70/", w.Store.History().Single());
                string csv = Path.Combine(w.Folder.Path, "history.csv");
                // Three nested dialogs: the export prompt, the file chooser it opens, and an OK
                // message; each handler arms the next before the click that opens it.
                Window.OnDialog(d => { Window.OnDialog(file => { Window.OnDialog(ok => Window.Click(ok, "OK")); Window.ChooseFile(file, csv); }); Window.Click(d, "Choose file"); });
                Window.Click(page, "Export CSV");
                // Index 1 is the first data line after the header, and the corrected readings
                // appear there as separate CSV columns.
                Assert.Contains(",120,85,70,", File.ReadAllLines(csv)[1]);
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Window.OnDialog(d =>
                {
                    Window.Input(d, "Reason for deleting record (required)").Text = "duplicate";
                    Window.OnDialog(review => Window.Click(review, "Yes — save change"));
                    Window.Click(d, "Delete Record");
                });
                Window.Click(page, "Delete Record");
                Assert.Empty(w.Store.History());
                int rows = 0;
                Window.OnDialog(d => { rows = Window.All(d).OfType<DataGridView>().Single().Rows.Count; Window.Click(d, "Close"); });
                Window.Click(page, "Audit trail");
                // The audit trail holds two actions, the correction and the deletion.
                Assert.Equal(2, rows);
            }
        }

        [Fact]
        public void EnlargedGraphNavigatesAndKeepsItsPlaceAndRange()
        {
            // Pulse entries 1, 2, 3 and 40 days back at 08:00, each with a pulse of 60 plus its
            // day count.
            using (var w = new Window(store => { foreach (int day in new[] { 1, 2, 3, 40 }) store.SaveRecord(DateTime.Today.AddDays(-day).ToString("yyyy-MM-dd") + "/INDIV/0800/Pulse/" + (60 + day)); }))
            {
                w.Get<ComboBox>("metric").SelectedItem = "Pulse";
                w.Get<ComboBox>("range").SelectedItem = "7 days";
                int shown = -1, older = -1, kept = -1; double marked = 0;
                Window.OnDialog(d =>
                {
                    var grid = Window.All(d).OfType<DataGridView>().Single();
                    Window.Click(d, "90 days");
                    // Under 90 days the 40-day-old entry is listed once.
                    older = grid.Rows.Cast<DataGridViewRow>().Count(r => (string)r.Cells["Date"].Value == DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd"));
                    // Selecting row 1 and switching to 30 days must keep that row current.
                    grid.CurrentCell = grid.Rows[1].Cells[0];
                    Window.Click(d, "30 days");
                    kept = grid.CurrentRow.Index;
                    // The strip line marks the selected point at its OLE Automation date, two days
                    // back at 08:00.
                    marked = Window.All(d).OfType<InteractiveChart>().Single().ChartAreas[0].AxisX.StripLines.Single().IntervalOffset;
                    Window.Click(d, "7 days");
                    // At 7 days only the three recent entries remain.
                    shown = grid.Rows.Count;
                    ((GraphWindow)d).NavigateGraph(Keys.Left);
                    // Closing the dialog lets the Enlarge graph click return so the checks below
                    // can run.
                    d.Close();
                });
                Window.Click(w.Get<TabPage>("historyTab"), "Enlarge graph");
                Assert.Equal(1, older);
                Assert.Equal(1, kept);
                Assert.Equal(DateTime.Today.AddDays(-2).AddHours(8).ToOADate(), marked);
                Assert.Equal(3, shown);
                Assert.Equal("7 days", w.Get<ComboBox>("range").Text);
                // The enlarged window's width is stored as largeGraphW.
                Assert.NotEqual("", Store.Text(w.Settings, "largeGraphW"));
            }
        }

        [Fact]
        public void ContactIsAddedWithAFormattedPhoneAndALinkedOneIsNotRemoved()
        {
            // Clinician c1 is named as a medication's prescriber, which makes it linked.
            using (var w = new Window(store => { store.Write("settings.json", new Dictionary<string, object> { { "contacts", new[] { Clinician("c1") } } }); store.Write("medications.json", new[] { new Dictionary<string, object> { { "Id", "m1" }, { "Name", "Zinc" }, { "PrescriberContactId", "c1" } } }); }))
            {
                var page = w.Get<TabPage>("contactsTab");
                Window.OnDialog(d =>
                {
                    Window.Input(d, "Name").Text = "Dr. Ben Ortiz";
                    Window.Input(d, "Business phone").Text = "217 555 0142";
                    Window.Input(d, "Practice / clinic").Text = "Valley Clinic";
                    Window.Click(d, "Save contact");
                });
                Window.Click(page, "Add clinician");
                // The ten digits typed with spaces come back in the bracketed area-code format.
                Assert.Equal("(217) 555-0142", ContactBook.Read(w.Settings).Single(c => c.Id != "c1").Get("Phone"));
                var grid = Window.All(page).OfType<DataGridView>().Single(); grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => ((ContactCard)r.Tag).Id == "c1").Cells[0];
                string refused = null;
                // Removing the linked contact shows a refusal, which the handler records and
                // dismisses.
                Window.OnDialog(d => { refused = Window.Text(d); Window.Click(d, "OK"); });
                Window.Click(page, "Remove selected");
                Assert.Contains("linked to a medication or trigger", refused);
                // Both contacts remain after the refusal.
                Assert.Equal(2, ContactBook.Read(w.Settings).Count);
            }
        }

        [Fact]
        public void ClinicianTriggerAlertsAfterAMatchingEntry()
        {
            // The trigger fires when systolic is at least 160, and the 170 entered below meets it.
            var trigger = new Dictionary<string, object> { { "Id", "t1" }, { "Name", "High blood pressure" }, { "Field", "Systolic" }, { "Operator", ">=" }, { "Threshold", 160 }, { "Instructions", "Call the clinic" }, { "Enabled", true } };
            using (var w = new Window(store => store.Write("settings.json", new Dictionary<string, object> { { "clinicianTriggers", new[] { trigger } } })))
            {
                var left = w.Get<EntryFields>("vitalLeft");
                left.Inputs["Systolic"].Text = "170"; left.Inputs["Diastolic"].Text = "95";
                w.Get<ComboBox>("period").SelectedItem = "Vitals only";
                string alert = null;
                Window.OnDialog(d => { alert = Window.Text(d); Window.Click(d, "OK"); });
                Window.Click(w.Get<TabPage>("vitalsTab"), "Save Vitals");
                // The alert shows the trigger's name and instructions, and the entry is still
                // saved once.
                Assert.Contains("High blood pressure", alert);
                Assert.Contains("Call the clinic", alert);
                Assert.Single(w.Store.History());
            }
        }

        [Fact]
        public void SettingsSaveUnitsAndFontSize()
        {
            using (var w = new Window())
            {
                var page = w.Get<TabPage>("settingsTab");
                ((TabControl)page.Parent).SelectedTab = page;
                Window.All(page).OfType<RadioButton>().Single(r => r.Text == "Metric (SI)").Checked = true;
                // The font size box is the one with six items; index 4 is 14 points, as the
                // assertions show.
                var size = Window.All(page).OfType<ComboBox>().Single(c => c.Items.Count == 6);
                size.SelectedIndex = 4;
                Window.Click(page, "Save Settings");
                Assert.Equal("Metric", Store.Text(w.Settings, "measurementUnits"));
                Assert.Equal("14", Store.Text(w.Settings, "fontSize"));
                // The new size is applied to the open form at once, not only saved.
                Assert.Equal(14, w.Form.Font.Size);
            }
        }

        [Fact]
        public void VitalsGetEnvironmentalDataAndBackfillRecoversAMissingOne()
        {
            var now = DateTime.UtcNow;
            // WriteWeather gets the same UTC moment that the entries are built from.
            StandInCollection.WriteWeather(now);
            // Two hours before now, as wall-clock time in Central Standard Time, which is where
            // the missing entry is dated.
            var local = TimeZoneInfo.ConvertTimeFromUtc(now.AddHours(-2), TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"));
            // The earlier entry has Unavailable weather and space weather, so backfill has
            // something to recover.
            string missing = local.ToString("yyyy-MM-dd/HHmm") + "/000/..64//////" + Today + "/Weather:Unavailable/SpaceWeather:Unavailable/EnvironmentLocation:39.78%2C-89.65/EnvironmentTimeZone:Central%20Standard%20Time";
            // Automatic backfill is off, so that entry is recovered only by the button below.
            var settings = new Dictionary<string, object> { { "environmentEnabled", true }, { "environmentLocationConfigured", true }, { "environmentLatitude", "39.78" }, { "environmentLongitude", "-89.65" }, { "environmentTimeZone", "Central Standard Time" }, { "environmentBackfillEnabled", false } };
            using (var w = new Window(store => { store.Write("settings.json", settings); store.SaveRecord(missing); }))
            {
                w.Get<EntryFields>("vitalLeft").Inputs["Pulse"].Text = "72";
                w.Get<ComboBox>("period").SelectedItem = "Vitals only";
                // The entry's time is the wall-clock time at the saved location.
                var entered = local.AddHours(2);
                w.Get<GoldDateTimePicker>("vitalsDate").Value = entered; w.Get<GoldDateTimePicker>("vitalsTime").Value = entered;
                Window.Click(w.Get<TabPage>("vitalsTab"), "Save Vitals");
                // History reaches two lines only after the save and its environmental lookup
                // finish, so Until pumps messages until then.
                Window.Until(() => w.Store.History().Count == 2);
                Assert.Contains(w.Form.Controls.OfType<Label>(), l => l.Text.StartsWith("Saved locally. "));
                // The new entry comes first and carries the weather and Kp values.
                var saved = w.Store.History().First();
                Assert.Contains("/Weather:68.0F,45.0%,29.92inHg,+0.20inHg,0.10in/", saved);
                Assert.Contains("/SpaceWeather:Kp3.33/EnvironmentLocation:39.78%2C-89.65", saved);
                string result = null;
                Window.OnDialog(d => { result = Window.Text(d); Window.Click(d, "OK"); });
                Window.Click(w.Get<TabPage>("settingsTab"), "Check missing data now");
                // The check finishes after the click returns and reports in a dialog, so Until
                // waits for the handler to record it.
                Window.Until(() => result != null);
                Assert.Contains("Environmental data recovered", result);
                // The recovery is audited as a correction, and no line still reads
                // Weather:Unavailable.
                Assert.Equal("CORRECT", Store.Text(w.Store.HistoryAudit().Single(), "Action"));
                Assert.DoesNotContain(w.Store.History(), r => r.Contains("Weather:Unavailable"));
            }
        }

        [Fact]
        public void CompleteBackupIsCreatedAndRestoredFromTheSettingsPage()
        {
            using (var w = new Window(store => { store.SaveRecord(StoreTests.Vitals); store.Write("medications.json", new[] { new Dictionary<string, object> { { "Id", "m1" }, { "Name", "Tylenol" } } }); }))
            {
                var page = w.Get<TabPage>("settingsTab");
                string path = Path.Combine(w.Folder.Path, "complete.zip"), message = null;
                // The chooser takes the zip path, then a message reports the result; the inner
                // handler is armed before the path is accepted.
                Window.OnDialog(d => { Window.OnDialog(ok => { message = Window.Text(ok); Window.Click(ok, "OK"); }); Window.ChooseFile(d, path); });
                Window.Click(page, "Create Complete Backup");
                Assert.Contains("created and verified", message);
                // After the backup another entry is saved and the medications are cleared, and
                // ReloadData shows that changed state.
                w.Store.SaveRecord(StoreTests.Vitals.Replace("0830", "0945"));
                w.Store.Write("medications.json", new object[0]);
                w.Call("ReloadData");
                // Restore opens a file chooser, then a Yes confirmation, then an OK message, with
                // each handler arming the next.
                Window.OnDialog(d => { Window.OnDialog(yes => { Window.OnDialog(ok => Window.Click(ok, "OK")); Window.Click(yes, "Yes"); }); Window.ChooseFile(d, path); });
                Window.Click(w.Get<TabPage>("settingsTab"), "Restore Complete Backup");
                Assert.Equal(new[] { StoreTests.Vitals }, w.Store.History());
                Assert.Equal("Tylenol", Store.Text(w.Store.Objects("medications.json").Single(), "Name"));
                // The save journal is empty after the restore, even though an entry was saved
                // after the backup.
                Assert.Empty(w.Store.Objects("record-save-journal.json"));
            }
        }

        [Fact]
        public void BackUpNowWritesDailyAndWeeklyCopies()
        {
            // The backup folder lies outside the Window's temp folder, so the test deletes it
            // itself.
            string folder = Path.Combine(Path.GetTempPath(), "dmv-copies-" + Guid.NewGuid().ToString("N"));
            using (var w = new Window(store => store.Write("settings.json", new Dictionary<string, object> { { "automaticBackupEnabled", true }, { "automaticBackupFolder", folder } })))
            {
                string message = null;
                Window.OnDialog(d => { message = Window.Text(d); Window.Click(d, "OK"); });
                Window.Click(w.Get<TabPage>("settingsTab"), "Back up now");
                Assert.Contains("Automatic backup created", message);
                // Back up now writes both a daily and a weekly copy for today, at the paths
                // AutomaticBackup computes.
                Assert.True(File.Exists(AutomaticBackup.DailyPath(folder, DateTime.Today)));
                Assert.True(File.Exists(AutomaticBackup.WeeklyPath(folder, DateTime.Today)));
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CloudBackupWindowSignsInAndShowsAnUnpaidStatus()
        {
            using (var w = new Window())
            {
                // Cloud Backup opens a window that is not modal, since the click returns; the
                // window is found by its title.
                Window.Click(w.Get<TabPage>("settingsTab"), "Cloud Backup…");
                var cloud = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Cloud Backup");
                var inputs = Window.All(cloud).OfType<TextBox>().Where(t => Convert.ToString(t.Tag) == "SettingsInput").ToList();
                // A random name gives each run an account that does not exist yet, which is why
                // the create-account box is ticked.
                inputs[0].Text = "window-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com"; inputs[1].Text = "long enough";
                Window.All(cloud).OfType<CheckBox>().Single(c => c.Text == "Yes, create a new backup account").Checked = true;
                Window.Click(cloud, "Sign in");
                // Sign-in and the status check finish after their clicks return, so Until waits
                // for each label.
                Window.Until(() => Window.All(cloud).OfType<Label>().Any(l => l.Text == "Signed in. No health data has been uploaded."));
                Window.Click(cloud, "Check status");
                // A new account reports uploads as disabled.
                Window.Until(() => Window.All(cloud).OfType<Label>().Any(l => l.Text.StartsWith("Uploads enabled: False")));
                Window.Click(cloud, "Close");
            }
        }

        [Fact]
        public void LicenceActivationIsRefusedAndTheTrialStillAllowsEntries()
        {
            using (var w = new Window())
            {
                var page = w.Get<TabPage>("settingsTab");
                ((TabControl)page.Parent).SelectedTab = page;
                // The licence key box is the only text box that masks its input.
                Window.All(page).OfType<TextBox>().Single(t => t.UseSystemPasswordChar).Text = "ABCD-1234";
                Window.Click(page, "Activate license");
                // The server refuses the key with HTTP 404, yet the access line still reports the
                // trial.
                Window.Until(() => Window.All(page).OfType<Label>().Any(l => l.Text == "License server rejected the request (HTTP 404)."));
                Assert.Contains(Window.All(page).OfType<Label>(), l => l.Text == "Access assessment: Trial period: evaluation available.");
                w.Get<EntryFields>("vitalLeft").Inputs["Pulse"].Text = "70";
                w.Get<ComboBox>("period").SelectedItem = "Vitals only";
                Window.Click(w.Get<TabPage>("vitalsTab"), "Save Vitals");
                // Vitals still save after the refused activation.
                Assert.Single(w.Store.History());
            }
        }

        [Fact]
        public void DiagnosticsOpenAndAnIssueReportIsSavedFromTheDialog()
        {
            using (var w = new Window(store => store.SaveRecord(StoreTests.Vitals)))
            {
                string diagnostics = null, copied = null, package = Path.Combine(w.Folder.Path, "report.zip"), exported = Path.Combine(w.Folder.Path, "diagnostics.txt");
                // Every step runs inside this handler, because the diagnostics dialog's own loop
                // keeps running until Close is clicked.
                Window.OnDialog(d =>
                {
                    diagnostics = Window.Text(d);
                    Window.Click(d, "Copy Diagnostics");
                    // Copy Diagnostics must put exactly the shown text on the clipboard.
                    copied = Clipboard.GetText();
                    Window.OnDialog(file => Window.ChooseFile(file, exported));
                    Window.Click(d, "Export Diagnostics");
                    // The report form is armed before the link that opens it; it gets a title and
                    // a description, then saves the zip through a file chooser.
                    Window.OnDialog(report =>
                    {
                        Window.Input(report, "Issue title").Text = "Chart is empty";
                        Window.Input(report, "What happened").Text = "Nothing drawn";
                        Window.OnDialog(file => Window.ChooseFile(file, package));
                        Window.Click(report, "Save report package");
                    });
                    var link = Window.All(d).OfType<LinkLabel>().Single(l => l.Text == "Report an issue");
                    // The link is clicked by calling LinkLabel's protected OnLinkClicked through
                    // reflection with its first link.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    Window.Click(d, "Close");
                });
                Window.Click(w.Get<TabPage>("settingsTab"), "Diagnostics (read-only)");
                Assert.NotEqual("", diagnostics);
                Assert.Equal(diagnostics, copied);
                Assert.Equal(diagnostics, File.ReadAllText(exported));
                using (var zip = ZipFile.OpenRead(package))
                {
                    Assert.Contains("report.txt", zip.Entries.Select(e => e.Name));
                    // report.txt in the package names the page the report was started from.
                    using (var reader = new StreamReader(zip.GetEntry("report.txt").Open())) Assert.Contains("Page: Diagnostics — read-only", reader.ReadToEnd());
                }
            }
        }
    }
}
