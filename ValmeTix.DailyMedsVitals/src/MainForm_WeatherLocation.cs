/*
 * Builds a modal dialog for choosing a weather location and entry time zone, and holds static
 * tracker tables plus a tab control that paints its header strip. The dialog searches
 * WeatherLocationCatalog on a worker thread, fills a results list, and choosing a result starts an
 * async EnvironmentalData.FindTimeZone lookup that preselects the zone. Manual coordinates are an
 * alternative path. Closure flags and a revision counter, shared by the event handlers, decide
 * which buttons are enabled and which async completions may still update the form. The caller's
 * location is written only when "Use location" passes its checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when the dialog closes with DialogResult.OK, which only the "Use
        /// location" handler sets; only then are the passed location's fields overwritten. The
        /// configured flag seeds whether the saved location is usable and whether its time zone
        /// starts out confirmed.
        /// </summary>
        private bool ConfigureWeatherLocation(EnvironmentalLocation location, bool configured)
        {
            using (var dialog = new Form { Text = "Weather location", Width = 800, Height = 740, Font = Font, StartPosition = FormStartPosition.CenterParent })
            {
                var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
                dialog.Controls.Add(root);
                var p = Flow(true);
                p.Dock = DockStyle.Top;
                root.Controls.Add(p);
                var f = new EntryFields(p);
                p.Controls.Add(SettingsText("Enter a U.S. town/city and state, or a ZIP code. Your home address is not needed. Search uses the bundled U.S. Census directory and works offline. Choose a result to look up its time zone with NOAA."));
                var query = f.Text("Query", "Town / city or ZIP code", false);
                var state = new ComboBox { Width = 500, DropDownStyle = ComboBoxStyle.DropDownList };
                state.Items.Add(new Choice("", "All states (town search)"));
                // If the state list cannot be read, the dropdown keeps only the all-states entry,
                // whose empty key is passed to Search.
                try { foreach (var s in WeatherLocationCatalog.States()) state.Items.Add(new Choice(s.State, s.Name)); } catch { }
                state.SelectedIndex = 0;
                f.Add("State", "State (for town / city)", state);
                var find = Button("Find location", delegate { });
                p.Controls.Add(find);
                var results = new ComboBox { Width = 580, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 720 };
                f.Add("Result", "Choose matching location", results);
                var message = SettingsText(configured ? "Saved location: " + EnvironmentalLocationText(location) : "No weather location selected. Search above, or use Advanced coordinates.");
                p.Controls.Add(message);
                var zone = new ComboBox { Width = 580, DropDownStyle = ComboBoxStyle.DropDownList };
                // Zones are listed by display name, ignoring case, and the saved TimeZoneId is
                // preselected when Windows offers it.
                foreach (var tz in TimeZoneInfo.GetSystemTimeZones().OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    var choice = new Choice(tz.Id, tz.DisplayName);
                    zone.Items.Add(choice);
                    if (choice.Key == location.TimeZoneId) zone.SelectedItem = choice;
                }
                // Falls back to the machine's local zone; if neither matches, nothing is selected
                // and "Use location" refuses until the user picks one.
                if (zone.SelectedIndex < 0) foreach (Choice c in zone.Items) if (c.Key == TimeZoneInfo.Local.Id) zone.SelectedItem = c;
                f.Add("TimeZone", "Entry time zone", zone);
                var confirmed = new CheckBox { Text = "Time zone confirmed (change above if needed)", AutoSize = true, Checked = configured, Margin = new Padding(4) };
                p.Controls.Add(confirmed);
                var advanced = new CheckBox { Text = "Advanced: enter coordinates manually", AutoSize = true, Margin = new Padding(4) };
                p.Controls.Add(advanced);
                var manual = Flow(true);
                manual.Padding = new Padding(0);
                var manualFields = new EntryFields(manual);
                p.Controls.Add(manual);
                var latitude = manualFields.Text("Latitude", "Latitude (-90 to 90)", false);
                var longitude = manualFields.Text("Longitude", "Longitude (-180 to 180)", false);
                // Invariant culture writes a dot decimal, the same format the Use handler parses
                // back.
                latitude.Text = location.Latitude.ToString(CultureInfo.InvariantCulture);
                longitude.Text = location.Longitude.ToString(CultureInfo.InvariantCulture);
                manual.Visible = false;
                p.Controls.Add(SettingsText("Location directory: U.S. Census Bureau, 2025 Gazetteer. ZIP search uses approximate Census ZIP areas; some postal/PO-box ZIPs and small communities are absent. Try a nearby town or Advanced coordinates. Use location stages this choice; Save Settings applies it."));
                var bottom = Footer(dialog);
                // State shared by the handlers below: canUse means a search result or saved
                // location exists, searching and lookingUp mark work in flight, and the selected*
                // values hold the last chosen result.
                bool canUse = configured, searching = false, lookingUp = false;
                double selectedLat = location.Latitude, selectedLon = location.Longitude;
                string selectedName = location.Label;
                // Generation counter: cancelLookup increments it, and each lookup compares its
                // captured value on completion. If result A starts at 1 and result B is then
                // chosen (2), A's late completion sees 1 ≠ 2 and changes nothing.
                int revision = 0;
                CancellationTokenSource lookup = null;
                var use = Button("Use location", delegate
                {
                    Run(delegate
                    {
                        // Each check throws with a user-facing message inside Run, so any failure
                        // leaves the location untouched and the dialog open.
                        if (searching || lookingUp) throw new Exception("Wait for the location lookup to finish.");
                        double lat = selectedLat, lon = selectedLon;
                        if (advanced.Checked)
                        {
                            // Manual mode ignores the search selection and needs both fields to
                            // parse as invariant-culture numbers.
                            if (!double.TryParse(latitude.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                                || !double.TryParse(longitude.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
                                throw new Exception("Enter valid decimal coordinates, using a dot.");
                        }
                        else if (!canUse) throw new Exception("Find and choose a matching location first.");
                        // Both paths need an explicit confirmation, which the handlers below clear
                        // whenever coordinates or zone change.
                        if (!confirmed.Checked || zone.SelectedItem == null) throw new Exception("Check the entry time zone, then select Time zone confirmed.");
                        var candidate = new EnvironmentalLocation { Latitude = lat, Longitude = lon, TimeZoneId = ((Choice)zone.SelectedItem).Key };
                        // Validated on a separate object, so location is changed only after
                        // Validate returns.
                        candidate.Validate();
                        location.Latitude = lat; location.Longitude = lon; location.TimeZoneId = candidate.TimeZoneId;
                        location.Label = advanced.Checked ? "Manual coordinates" : selectedName;
                        dialog.DialogResult = DialogResult.OK; dialog.Close();
                    });
                });
                bottom.Controls.Add(use);
                bottom.Controls.Add(Button("Cancel", delegate { dialog.Close(); }));
                // Recomputes control enablement from the flags; every handler calls it after
                // changing searching, lookingUp, canUse or advanced.
                Action update = delegate
                {
                    use.Enabled = !searching && !lookingUp && (canUse || advanced.Checked);
                    find.Enabled = !searching;
                    results.Enabled = !searching && !advanced.Checked;
                };
                Action cancelLookup = delegate
                {
                    // Bumping revision makes any pending lookup drop its result, even one that
                    // finishes before the cancellation is seen.
                    revision++;
                    if (lookup != null) { lookup.Cancel(); lookup.Dispose(); lookup = null; }
                    lookingUp = false;
                };
                find.Click += async delegate
                {
                    // Guards against re-entry, since the click can arrive again while the previous
                    // search is awaited.
                    if (searching) return;
                    cancelLookup();
                    // A new search invalidates the previous choice and confirmation; unchecking
                    // advanced also raises its CheckedChanged handler.
                    searching = true; canUse = false; confirmed.Checked = false; results.Items.Clear(); advanced.Checked = false;
                    message.Text = "Searching the local directory…";
                    update();
                    // Read on the UI thread before Task.Run, because the worker must not touch the
                    // controls.
                    var term = query.Text;
                    var region = ((Choice)state.SelectedItem).Key;
                    try
                    {
                        var places = await Task.Run(() => WeatherLocationCatalog.Search(term, region));
                        // The dialog may be closed while the search runs, so its controls are left
                        // alone.
                        if (dialog.IsDisposed) return;
                        // At most 100 results are listed; with 250 matches, 100 appear and the
                        // message asks the user to narrow the search.
                        foreach (var place in places.Take(100)) results.Items.Add(place);
                        message.Text = places.Length == 0
                            ? "No match. Try a nearby town and state, a five-digit ZIP, or Advanced coordinates."
                            : places.Length > 100
                                ? "More than 100 matches. Select a state or enter more of the town name, then search again."
                                : "Choose the correct result below to look up its time zone.";
                        // Setting SelectedIndex raises SelectedIndexChanged, so a single match
                        // starts its time zone lookup at once.
                        if (places.Length == 1) results.SelectedIndex = 0;
                    }
                    catch (Exception error) { if (!dialog.IsDisposed) message.Text = error.Message; }
                    finally { searching = false; if (!dialog.IsDisposed) update(); }
                };
                results.SelectedIndexChanged += async delegate
                {
                    // Ignores changes that leave no WeatherPlace selected, such as the list being
                    // cleared.
                    if (!(results.SelectedItem is WeatherPlace)) return;
                    cancelLookup();
                    var place = (WeatherPlace)results.SelectedItem;
                    // Captured after cancelLookup has bumped revision, so this lookup owns the new
                    // generation.
                    var request = revision;
                    selectedLat = place.Latitude; selectedLon = place.Longitude; selectedName = place.ToString();
                    latitude.Text = selectedLat.ToString(CultureInfo.InvariantCulture);
                    longitude.Text = selectedLon.ToString(CultureInfo.InvariantCulture);
                    // Confirmation is cleared until the lookup suggests a zone or the user
                    // confirms one manually.
                    canUse = true; confirmed.Checked = false;
                    lookingUp = true;
                    message.Text = place + Environment.NewLine + "Finding time zone with NOAA…";
                    // The token source cancels itself after 12 seconds; cancelLookup may also
                    // cancel it sooner.
                    lookup = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    var token = lookup.Token; update();
                    try
                    {
                        var id = await EnvironmentalData.FindTimeZone(new EnvironmentalLocation { Latitude = selectedLat, Longitude = selectedLon, TimeZoneId = TimeZoneInfo.Local.Id }, token, null);
                        // Discards the result if the dialog closed or a newer selection, search or
                        // mode switch has happened.
                        if (dialog.IsDisposed || request != revision) return;
                        var match = zone.Items.Cast<Choice>().FirstOrDefault(c => c.Key == id);
                        // Thrown into the catch below, which shows the manual fallback message.
                        if (match == null) throw new Exception("This Windows installation does not offer the suggested time zone.");
                        zone.SelectedItem = match; confirmed.Checked = true;
                        message.Text = place + Environment.NewLine + "Time zone found. Review it above before using this location.";
                    }
                    catch (Exception)
                    {
                        // Timeouts, cancellation and lookup errors all land here; a stale request
                        // leaves the newer one's message alone.
                        if (!dialog.IsDisposed && request == revision) message.Text = place + Environment.NewLine + "Time zone could not be determined. Choose the correct time zone above and check Time zone confirmed.";
                    }
                    finally
                    {
                        // Only the current request clears lookingUp and disposes the token source,
                        // so a stale completion cannot dispose a newer lookup's source.
                        if (!dialog.IsDisposed && request == revision)
                        {
                            lookingUp = false;
                            if (lookup != null) { lookup.Dispose(); lookup = null; }
                            update();
                        }
                    }
                };
                // Switching mode cancels any lookup in progress, and entering manual mode revokes
                // confirmation.
                advanced.CheckedChanged += delegate
                {
                    cancelLookup();
                    manual.Visible = advanced.Checked;
                    if (advanced.Checked) { confirmed.Checked = false; message.Text = "Enter coordinates and confirm the time zone above. No lookup is required."; }
                    update();
                };
                // Edits to manual coordinates revoke confirmation so the zone is reviewed again.
                latitude.TextChanged += delegate { if (advanced.Checked) confirmed.Checked = false; };
                longitude.TextChanged += delegate { if (advanced.Checked) confirmed.Checked = false; };
                // SelectionChangeCommitted fires only for user changes, so the zone set by the
                // lookup keeps its confirmation.
                zone.SelectionChangeCommitted += delegate { confirmed.Checked = false; };
                // Cancels a lookup still running when the dialog closes, including on Cancel.
                dialog.FormClosed += delegate { cancelLookup(); };
                ThemeControl(dialog);
                FitContactDialog(dialog);
                update();
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }
        /// <summary>
        /// Each key has an entry in TrackerLabels below.
        /// </summary>
        static readonly string[] TrackerKeys = { "BP", "Pulse", "BloodSugar", "SpO2", "BodyTemp", "Weight", "PainFunction", "Scheduled", "Injection", "PRN", "PumpBolus", "Exercise", "SelfCare", "NV", "Bowel", "Bladder", "AD", "Fall", "Skin", "Dizziness", "NeuroImplant", "Environment", "OtherEvent" };
        static readonly Dictionary<string, string> TrackerLabels = new Dictionary<string, string>
        {
            {"BP","Blood Pressure"},{"Pulse","Pulse"},{"BloodSugar","Blood Sugar"},{"SpO2","Blood Oxygen (SpO2)"},{"BodyTemp","Temperature"},{"Weight","Weight"},{"PainFunction","Pain / Function"},{"Scheduled","Scheduled Medications"},{"Injection","Scheduled Injections"},{"PRN","PRN Medications"},{"PumpBolus","Pump Bolus (under PRN)"},
            {"Exercise","Exercise / Walk"},{"SelfCare","Self Care"},{"NV","Nausea & Vomiting"},{"Bowel","Bowel Event"},{"Bladder","Bladder / Urinary"},{"AD","Autonomic Dysreflexia"},{"Fall","Fall / Near-Fall"},{"Skin","Skin Issue"},{"Dizziness","Dizziness / Near-Fainting"},{"NeuroImplant","Neurological / Device"},{"Environment","Environmental Readings"},
            {"OtherEvent","Other Symptom / Event"}
        };
        /// <summary>
        /// Choice list of 21 entries: it has no Scheduled or PumpBolus entry, PRN and Exercise
        /// carry different labels than TrackerLabels, and BodyTemp comes before SpO2.
        /// </summary>
        static readonly Choice[] types = {new Choice("BP","Blood Pressure"),new Choice("Pulse","Pulse"),new Choice("BloodSugar","Blood Sugar"),new Choice("BodyTemp","Temperature"),new Choice("SpO2","Blood Oxygen (SpO2)"),new Choice("Weight","Weight"),new Choice("PainFunction","Pain / Function"),new Choice("Injection","Scheduled Injections"),new Choice("PRN","PRN Medication / Pump Bolus"),new Choice("Exercise","Exercise Walk"),new Choice("SelfCare","Self Care"),new Choice("NV","Nausea & Vomiting"),new Choice("Bowel","Bowel Event"),new Choice("Bladder","Bladder / Urinary"),new Choice("AD","Autonomic Dysreflexia"),new Choice("Fall","Fall / Near-Fall"),new Choice("Skin","Skin Issue"),new Choice("Dizziness","Dizziness / Near-Fainting"),new Choice("NeuroImplant","Neurological / Device"),new Choice("Environment","Environmental Readings"),new Choice("OtherEvent","Other Symptom / Event")};
        static readonly string[] SymptomTreatmentChoices = {"None","Rest","Fluids","Medication","Monitoring","Contacted clinician","Emergency care","Other"};
        static readonly string[] SymptomResponseChoices = {"Not yet known","No change","Improved","Resolved","Worsened"};
        static readonly string[] BowelAlertSigns = {"Manual disimpaction required","Blood / rectal bleeding","Unable to pass gas","Vomiting","Fever","Persistent / severe abdominal pain or distension","Possible autonomic dysreflexia","Other trigger"};
        /// <summary>
        /// Tab control that fills the header strip to the right of its last tab with a fixed dark
        /// color.
        /// </summary>
        sealed class DarkHeaderTabControl : TabControl
        {
            protected override void WndProc(ref Message m)
            {
                // Default painting runs first, and the strip is drawn over it afterwards.
                base.WndProc(ref m);
                const int WM_PAINT = 0x000F;
                if (m.Msg == WM_PAINT && !IsDisposed && TabCount > 0)
                    using (Graphics g = CreateGraphics())
                    {
                        int right = 0;
                        // Takes the rightmost edge over all tabs, because tabs may span several
                        // rows.
                        for (int i = 0; i < TabCount; i++) right = Math.Max(right, GetTabRect(i).Right);
                        // The strip height is the bottom of the first tab's rectangle.
                        int height = GetTabRect(0).Bottom;
                        // Paints only when a gap remains to the right of the tabs and the header
                        // has height.
                        if (right < Width && height > 0)
                            using (SolidBrush brush = new SolidBrush(Color.FromArgb(28, 40, 54)))
                                g.FillRectangle(brush, new Rectangle(right, 0, Width - right, height));
                    }
            }
        }
    }
}
