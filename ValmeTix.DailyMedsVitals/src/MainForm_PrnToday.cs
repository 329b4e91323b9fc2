/*
 * Builds and sizes the entry fields for as-needed (PRN) medications, shows their recorded dose
 * timing, saves single entries of many types, and fills the Today summary tab. BuildPrnFields
 * replaces the medication drop-down and its dependent fields each time the selection changes.
 * LayoutSinglePrnFields sizes those controls once their native handles exist.
 * UpdatePrnTimingDisplay and the PRN branch of SaveSingle turn the medication's settings into a
 * minute interval and a dose limit in the same way and pass them to Timing.Calculate. SaveSingle
 * builds a slash-separated record string from the date, time, type and field values, hands it to
 * Save, and on success ClearSingleAfterSave resets the form. RefreshToday reads today's recognized
 * records into the summary text, the date label and the tab caption.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValmeTix.DailyMedsVitals
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the whole PRN field set from scratch, creating a new drop-down each time. The
        /// fields shown depend on which of three cases the selection falls into: the unlisted entry
        /// (med null), a testosterone medication, or any other saved medication.
        /// </summary>
        private void BuildPrnFields()
        {
            // prn must already hold a control here, because its selection is read before the
            // replacement is created.
            var previous = prn.SelectedItem;
            // building stays true until every field exists; the SelectedIndexChanged handler
            // checks it, so changing the selection during the build does not start a nested
            // rebuild.
            building = true;
            single.Clear();
            prn = new ComboBox { Width = 600, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
            prn.Items.AddRange(AsNeededMedications().Cast<object>().ToArray());
            // This Choice is not a Medication, so picking it leaves med null. That shows a
            // free-text Name field, a typed Dose and no dose or reason choices from the medication.
            if (TrackerEnabled("PRN")) prn.Items.Add(previous as Choice ?? new Choice("unlisted", "Medication not listed"));
            prn.SelectedItem = previous;
            // On the first build, or when the previous item is no longer listed, nothing is
            // selected and the first entry is chosen instead. An empty list leaves med null, which
            // shows the free-text Name field.
            if (prn.SelectedIndex < 0 && prn.Items.Count > 0) prn.SelectedIndex = 0;
            SizeMedicationDropDown(prn);
            single.Add("Medication", "Medication", prn);
            // A ComboBox's preferred width often cannot be read until its
            // native handle exists. Resize as soon as that handle is ready so
            // long medication names are visible.
            prn.HandleCreated += (s, e) => LayoutSinglePrnFields();
            var med = prn.SelectedItem as Medication;
            if (med == null) single.Text("Name", "Medication name");
            // Matches by name prefix, ignoring case. This variant has Site and OriginallyDue
            // fields, and SaveSingle recognizes it by the presence of the Site input.
            bool isTestosterone = med != null && med.Get("Name").StartsWith("Testosterone", StringComparison.OrdinalIgnoreCase);
            bool pumpMedication = IsPumpMedication(med);
            if (isTestosterone)
            {
                // The dose starts as the medication's stored Dose text rather than as a list of
                // choices.
                single.Text("Dose", "Dose taken").Text = med.Get("Dose");
                single.Combo("Site", "Injection site", new[] { "Left Lower Glute", "Right Lower Glute", "Left thigh", "Right thigh" });
                single.Text("OriginallyDue", "Originally due date, if late (YYYY-MM-DD)");
            }
            else
            {
                // Pump medications read their bolus keys and the rest read their PRN keys. For
                // example, with no PrnDoseChoices stored and Dose "5 mg", the list is just "5 mg";
                // if both are missing, the list is empty.
                var doseChoices = med == null ? new string[0] : Choices(med, pumpMedication ? "BolusDoseChoices" : "PrnDoseChoices", pumpMedication ? "BolusDose" : "Dose");
                var dose = single.Combo("Dose", "Dose taken", doseChoices, med == null);
                // The first choice is preselected so that a saved medication never starts with a
                // blank dose.
                if (doseChoices.Length > 0) dose.Text = doseChoices[0];
                var reasonChoices = med == null ? new string[0] : Choices(med, "PrnReasonChoices", "Indication");
                // Medication-specific reasons come first, then the defaults. Distinct keeps the
                // first copy of each, so a stored "pain" remains and the default "Pain" is
                // dropped; blank entries are removed.
                reasonChoices = reasonChoices
                    .Concat(new[] { "Breakthrough Pain", "Pain", "Headache", "Anxiety", "Panic Attack", "Nausea", "Other" })
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                single.Combo("Reason", "Reason Taken (Optional)", reasonChoices);
                // Height 0 in MaximumSize leaves the height unlimited, so the text wraps within
                // the width, and the 44-pixel minimum keeps room for at least a short message.
                prnTimingLabel = new Label { AutoSize = true, MaximumSize = new Size(600, 0), MinimumSize = new Size(0, 44) };
                single.Panel.Controls.Add(prnTimingLabel);
                prnTimingLabel.HandleCreated += (s, e) => LayoutSinglePrnFields();
                // Topical medications get an optional list of sites; SaveSingle folds the checked
                // ones into the notes instead of storing them as a separate segment.
                if (IsTopicalMedication(med))
                {
                    var sites = new CheckedListBox { Width = 440, Height = 130, CheckOnClick = true };
                    sites.Items.AddRange(new[] { "Shoulders", "Left shoulder", "Right shoulder", "Left arm", "Right arm", "Mid-back / mid-spine", "Other (describe in notes)" });
                    single.Add("Sites", "Application sites (optional)", sites);
                }
            }
            // Every variant ends with the Notes field.
            single.Text("Notes", "Notes", true);
            building = false;
            // The handler is attached only to the new drop-down and only after building is
            // cleared, so picking another medication triggers exactly one rebuild.
            prn.SelectedIndexChanged += (s, e) => { if (!building) BuildPrnFields(); };
            ApplyTheme();
            // If the handles do not exist yet, this call returns at once, and the HandleCreated
            // handlers above repeat it later.
            LayoutSinglePrnFields();
        }

        /// <summary>
        /// Fits the drop-down and the timing label between their own left edge and the nearer of
        /// two right edges, clamping each width to 40–600 pixels.
        /// </summary>
        private void LayoutSinglePrnFields()
        {
            // Resize the drop-down and timing label once the native handles
            // exist, keeping them inside the visible entry area.
            if (sizingSingleFields || prn == null || prn.IsDisposed || singleScroll == null || singleCurrentButton == null
                || !singleScroll.IsHandleCreated || !prn.IsHandleCreated || !singleCurrentButton.IsHandleCreated) return;
            // The flag blocks a nested call from resizing again while widths are being changed;
            // finally clears it even if sizing throws.
            sizingSingleFields = true;
            try
            {
                // Both edges are converted to screen coordinates so that controls in different
                // containers can be compared. The scroll area's edge keeps 20 pixels clear of its
                // client width.
                int rightEdge = Math.Min(
                    singleCurrentButton.PointToScreen(new Point(singleCurrentButton.Width, 0)).X,
                    singleScroll.PointToScreen(new Point(singleScroll.ClientSize.Width - 20, 0)).X);
                // Example: button edge at 900 and scroll edge at 880 give 880; with the drop-down
                // starting at 300, the width is 580. A start at 100 would give 780, which is
                // capped to 600.
                int availableWidth = Math.Max(40, Math.Min(600, rightEdge - prn.PointToScreen(Point.Empty).X));
                if (prn.Width != availableWidth) prn.Width = availableWidth;
                if (prnTimingLabel != null && !prnTimingLabel.IsDisposed && prnTimingLabel.IsHandleCreated)
                {
                    // The label is measured from its own left edge, so it can get a different
                    // width from the drop-down above it.
                    int availableLabelWidth = Math.Max(40, Math.Min(600, rightEdge - prnTimingLabel.PointToScreen(Point.Empty).X));
                    if (prnTimingLabel.MaximumSize.Width != availableLabelWidth)
                        prnTimingLabel.MaximumSize = new Size(availableLabelWidth, 0);
                }
            }
            finally { sizingSingleFields = false; }
        }

        /// <summary>
        /// A medication is topical if its Route is "Topical" or its DosageForm is one of the listed
        /// forms, ignoring case. A null medication is never topical.
        /// </summary>
        private static bool IsTopicalMedication(Medication med)
        {
            if (med == null) return false;
            string form = med.Get("DosageForm");
            return med.Get("Route").Equals("Topical", StringComparison.OrdinalIgnoreCase)
                || new[] { "Roll-on", "Cream", "Ointment", "Gel", "Patch" }.Contains(form, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The method returns silently until the PRN controls and the date picker exist. The
        /// unlisted entry gets a prompt instead of timing, because it has no stored limits.
        /// </summary>
        private void UpdatePrnTimingDisplay()
        {
            if (prnTimingLabel == null || prn == null || singleDate == null) return;
            var med = prn.SelectedItem as Medication;
            if (med == null) { prnTimingLabel.Text = "Choose a saved medication to show recorded timing information."; return; }
            bool pump = IsPumpMedication(med);
            var now = DateTime.Now;
            // The interval is always in minutes: pump settings are already in minutes, and PRN
            // settings are in hours and multiplied by 60. For example, PrnMinIntervalHours "4"
            // gives 240. A missing number becomes 0.
            double interval = (Record.Numeric(med.Get(pump ? "BolusMinIntervalMinutes" : "PrnMinIntervalHours")) ?? 0) * (pump ? 1 : 60);
            // The cast truncates, so a stored maximum of 3.7 becomes 3; 0 means no maximum was
            // entered.
            int limit = (int)(Record.Numeric(med.Get(pump ? "BolusMaximum" : "PrnMaxDoses24h")) ?? 0);
            // The calendar-day window is used only when BolusLimitWindow is exactly "Calendar day
            // (midnight)". Any other value, including empty, is passed as false.
            var result = Timing.Calculate(records, med.Get("Id"), med.Get("Name"), pump, interval, limit, med.Get("BolusLimitWindow") == "Calendar day (midnight)", now);
            var lines = new List<string>();
            if (pump)
            {
                lines.Add("Based on recorded boluses and entered settings; check pump/controller.");
                lines.Add(med.Get("BolusDose") != "" ? "Prescribed bolus: " + med.Get("BolusDose") : "Bolus dose: not entered");
                // The minutes are shown back as hours with up to eight decimals and no trailing
                // zeros. For example, 90 minutes shows as "1.5 hours".
                lines.Add(interval > 0 ? "Minimum interval: " + (interval / 60.0).ToString("0.########", CultureInfo.InvariantCulture) + " hours" : "Minimum interval: not entered");
                // With no maximum, only the count is shown. An empty window setting is displayed
                // as "Rolling 24 hours", which matches the false flag passed above.
                lines.Add(limit <= 0 ? "Recorded: " + result.Count + "; maximum not entered" : result.Count + " / " + limit + " recorded; " + result.Remaining + " remaining (" + (med.Get("BolusLimitWindow") == "" ? "Rolling 24 hours" : med.Get("BolusLimitWindow")) + ")");
                lines.Add(result.LastDose.HasValue ? "Last recorded: " + result.LastDose.Value.ToString("yyyy-MM-dd hh:mm tt", CultureInfo.InvariantCulture) : "Last recorded: none");
                if (!result.Configured) lines.Add("Enter prescribed bolus interval and maximum in Medications.");
                else if (!result.Available && result.NextTime.HasValue)
                {
                    // The wait is clamped to zero in case the estimated time has already passed by
                    // the time this runs.
                    var wait = result.NextTime.Value - now; if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                    lines.Add("Estimated next: " + result.NextTime.Value.ToString("yyyy-MM-dd hh:mm tt", CultureInfo.InvariantCulture) + " | Wait: " + FormatWait(wait));
                }
                else lines.Add("No wait under entered limits; pump availability is not verified.");
            }
            else
            {
                lines.Add(result.LastDose.HasValue ? "Last recorded: " + result.LastDose.Value.ToString("yyyy-MM-dd hh:mm tt", CultureInfo.InvariantCulture) : "Last recorded: none");
                if (!result.Configured) lines.Add("No medication-specific timing limits are recorded.");
                else if (!result.Available && result.NextTime.HasValue) lines.Add("Medication schedule: WAIT until " + result.NextTime.Value.ToString("yyyy-MM-dd hh:mm tt", CultureInfo.InvariantCulture));
                else lines.Add("No timing conflict found in the recorded schedule. This is not advice to take a dose.");
                // The count line appears only when a maximum is set.
                if (limit > 0) lines.Add(result.Count + " of " + limit + " administrations in the rolling 24-hour period");
            }
            prnTimingLabel.Text = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Rounds up to whole seconds and formats them as hours:minutes:seconds, without wrapping
        /// at 24 hours. For example, 3930.2 seconds becomes 3931, shown as "01:05:31"; 26 hours
        /// shows as "26:00:00".
        /// </summary>
        private static string FormatWait(TimeSpan wait)
        {
            long seconds = (long)Math.Ceiling(Math.Max(0, wait.TotalSeconds));
            return (seconds / 3600).ToString("00") + ":" + ((seconds % 3600) / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        private static string[] Choices(Medication m, string key, string fallback)
        {
            // If the key exists, its stored list wins even when it holds no usable text, so an
            // empty stored list gives no choices rather than the fallback. Blank items are
            // removed.
            object values; if (m.Data.TryGetValue(key, out values)) return Store.ArrayOf(values).Select(Convert.ToString).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            // Without the key, the fallback value becomes a one-item list, or no items if it is
            // empty.
            return m.Get(fallback) == "" ? new string[0] : new[] { m.Get(fallback) };
        }

        private void ClearSingleAfterSave()
        {
            // The window remains open for consecutive entries. Clear every
            // field and return the date/time controls to the current moment.
            var now = DateTime.Now;
            // The date and time are reset before the fields are rebuilt for the next entry.
            singleDate.Value = now;
            singleTime.Value = now;
            BuildSingleFields();
            status.Text = "Saved. Ready for another entry.";
        }

        /// <summary>
        /// Validation failures are thrown as exceptions whose text is the user-facing message;
        /// nothing is saved when one is thrown. Each branch adds its type segment to common, and
        /// types that do not return early share the unusual-value check and the notes suffix at the
        /// end.
        /// </summary>
        private void SaveSingle()
        {
            string type = SelectedType;
            var dateTime = CombineDateAndTime(singleDate.Value, singleTime.Value);

            // If the user declines to confirm the combined moment, nothing is validated or saved.
            if (!ConfirmMoment(dateTime)) return;

            string datePrefix = dateTime.ToString("yyyy-MM-dd/", CultureInfo.InvariantCulture);
            string hhmm = dateTime.ToString("HHmm");
            // Example: an entry at 7:05 PM gives hhmm "1905", so common becomes the date,
            // "/INDIV/1905/", and the type segments follow.
            string common = datePrefix + "INDIV/" + hhmm + "/";
            string notes = single.Value("Notes");

            if (type == "Injection")
            {
                // Injections are saved by their own method, so they skip the unusual-value check
                // and the notes suffix below.
                SaveScheduledInjection(dateTime);
                return;
            }
            else if (type == "BP")
            {
                common += "BP/" + single.Number("Systolic", "Systolic", 1, 350, true) + "/" + single.Number("Diastolic", "Diastolic", 1, 250, true) + "/" + single.Number("Pulse", "Pulse", 1, 300, false);
            }
            else if (type == "Pulse")
            {
                common += "Pulse/" + single.Number("Value", "Pulse", 1, 300, true);
            }
            else if (type == "Environment")
            {
                // Each triple holds a field name, its minimum and its maximum, parsed with the
                // invariant culture. The values keep a fixed order and position, so the segment
                // always has six parts even when some are empty.
                var fields = new[] { new[] { "OutdoorTemp", "-150", "150" }, new[] { "Humidity", "0", "100" }, new[] { "Pressure", "10", "40" }, new[] { "PressureChange", "-10", "10" }, new[] { "Rain", "0", "100" }, new[] { "Kp", "0", "9" } };
                var values = new List<string>();
                foreach (var f in fields)
                {
                    string v = CanonicalNumber(single, f[0], f[0], f[0], double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture), false);
                    values.Add(v);
                }
                // At least one of the six readings must be filled in.
                if (!values.Any(v => v != "")) throw new Exception("Enter at least one environmental reading.");
                common += "Environment/" + string.Join("/", values);
            }
            else if (type == "BloodSugar")
            {
                common += "BloodSugar/" + CanonicalNumber(single, "Value", "BloodSugar", "Blood sugar", 1, 1000, true);
            }
            else if (type == "BodyTemp")
            {
                common += "BodyTemp/" + CanonicalNumber(single, "Value", "BodyTemp", "Temperature", 80, 115, true);
            }
            else if (type == "SpO2")
            {
                common += "SpO2/" + single.Number("Value", "Blood Oxygen (SpO2)", 0, 100, true);
            }
            else if (type == "Weight")
            {
                // Weight is always tagged with the "lb" unit segment.
                common += "Weight/" + CanonicalNumber(single, "Value", "Weight", "Weight", 1, 1500, true) + "/lb";
            }
            else if (type == "PainFunction")
            {
                // Both values are optional, but at least one must be present.
                string pain = single.Number("Pain", "Pain", 0, 10, false), function = single.Number("Function", "Function", 0, 10, false);
                if (pain == "" && function == "") throw new Exception("Choose pain, function, or both.");
                common += "PainFunction/" + pain + "/" + function;
            }
            else if (type == "SelfCare")
            {
                // The selected index is used directly as a position in Record.SelfCare, so the
                // Care list must keep the same order as that array.
                common += Record.SelfCare[((ComboBox)single.Inputs["Care"]).SelectedIndex] + "/1";
            }
            else if (type == "PRN")
            {
                var med = prn.SelectedItem as Medication;
                string name = med == null ? single.Value("Name") : med.Get("Name");
                // The unlisted entry is saved with the id "unlisted" and the name typed by the
                // user.
                string id = med == null ? "unlisted" : med.Get("Id");
                string dose = single.Value("Dose");
                if (name == "" || dose == "") throw new Exception("Enter the medication name and dose taken.");
                if (single.Inputs.ContainsKey("Site"))
                {
                    string site = single.Value("Site");
                    if (site == "") throw new Exception("Enter the injection site.");
                    string originalDue = single.Value("OriginallyDue");
                    if (originalDue != "")
                    {
                        DateTime originalDate;
                        // The original due date must parse exactly as yyyy-MM-dd and fall strictly
                        // before the injection's day; the same day is rejected.
                        if (!DateTime.TryParseExact(originalDue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out originalDate) || originalDate >= dateTime.Date)
                            throw new Exception("Originally due date must be earlier than the injection date.");
                    }
                    common += "Testosterone/" + Record.Encode(dose) + "/" + Record.Encode(site) + "/" + Record.Encode(originalDue) + "/" + Record.Encode(notes);
                }
                else
                {
                    bool pump = IsPumpMedication(med);
                    if (med != null)
                    {
                        // The limits are worked out the same way as in UpdatePrnTimingDisplay, but
                        // they are checked at the entry's own moment instead of now, so a
                        // backdated dose is compared with the records around its time.
                        var result = Timing.Calculate(records, id, name, pump, (Record.Numeric(med.Get(pump ? "BolusMinIntervalMinutes" : "PrnMinIntervalHours")) ?? 0) * (pump ? 1 : 60), (int)(Record.Numeric(med.Get(pump ? "BolusMaximum" : "PrnMaxDoses24h")) ?? 0), med.Get("BolusLimitWindow") == "Calendar day (midnight)", dateTime);
                        // Declining the confirmation abandons the save and keeps the form as
                        // entered.
                        if (!result.Available && !Confirm("Configured timing shows a wait until " + result.NextTime.Value.ToString("yyyy-MM-dd hh:mm tt", CultureInfo.InvariantCulture) + ". Record this administration anyway?")) return;
                    }
                    if (single.Inputs.ContainsKey("Sites"))
                    {
                        string sites = string.Join(", ", ((CheckedListBox)single.Inputs["Sites"]).CheckedItems.Cast<string>());
                        // Example: Left arm and Right arm checked, with notes "after shower", give
                        // "Application sites: Left arm, Right arm; after shower".
                        if (sites != "") notes = "Application sites: " + sites + (notes == "" ? "" : "; " + notes);
                    }
                    common += (pump ? "PumpBolus" : "PRN") + "/" + Record.Encode(id) + "/" + Record.Encode(name) + "/" + Record.Encode(dose) + "/" + Record.Encode(single.Value("Reason")) + "/" + Record.Encode(notes);
                    // Pump boluses are stored under a different type and carry two extra segments,
                    // the dosage form and the route.
                    if (pump) common += "/" + Record.Encode(med.Get("DosageForm")) + "/" + Record.Encode(med.Get("Route"));
                }
                // The PRN branch always returns here, so its notes are stored as a positional
                // segment and never also as the Notes suffix.
                if (Save(common)) ClearSingleAfterSave(); return;
            }
            else if (type == "Exercise")
            {
                // Only one exercise entry is allowed at any exact date and minute.
                if (records.Any(r => r.Type == "Exercise" && r.Moment == dateTime)) throw new Exception("An exercise entry already exists at this exact date and minute. Choose a different time.");
                // Exercise records use their own layout: EXERCISE replaces INDIV and the status
                // follows the time. Skipped entries store only a reason and notes.
                common = datePrefix + "EXERCISE/" + hhmm + "/" + single.Value("Status") + "/";
                if (single.Value("Status") == "Skipped") common += Record.Encode(single.Value("Reason")) + "/" + Record.Encode(notes);
                else
                {
                    string workout = single.Value("WorkoutTime");
                    string paused = single.Value("PausedTime");
                    // A dot is accepted as the separator, so "26.17" is stored as "26:17".
                    workout = workout.Replace('.', ':');
                    paused = paused.Replace('.', ':');
                    if (Record.DurationSeconds(workout) == null || Record.DurationSeconds(workout) <= 0) throw new Exception("Workout time must use minutes:seconds, such as 26:17.");
                    if (paused != "" && Record.DurationSeconds(paused) == null) throw new Exception("Paused time must use minutes:seconds.");
                    common += "V2/" + CanonicalNumber(single, "Distance", "Distance", "Distance", 0.01, 200, true) + "/" + Record.Encode(workout) + "/" + Record.Encode(paused);
                    // These seven optional numbers keep a fixed order. Steps are capped at 200000,
                    // heart rates at 300 and the pain and function scores at 10.
                    foreach (string name in new[] { "AverageHeartRate", "MaximumHeartRate", "Steps", "PainBefore", "PainAfter", "FunctionBefore", "FunctionAfter" })
                        common += "/" + single.Number(name, name, 0, name == "Steps" ? 200000 : (name.Contains("Heart") ? 300 : 10), false);
                    double? averageHeart = Record.Numeric(single.Value("AverageHeartRate"));
                    double? maximumHeart = Record.Numeric(single.Value("MaximumHeartRate"));
                    // The check applies only when both heart rates are present. For example, an
                    // average of 140 with a maximum of 120 is rejected.
                    if (maximumHeart < averageHeart && maximumHeart != null && averageHeart != null) throw new Exception("Maximum heart rate cannot be lower than average heart rate.");
                    common += "/" + Record.Encode(single.Value("Effort")) + "/" + Record.Encode(notes);
                }
                if (Save(common)) ClearSingleAfterSave(); return;
            }
            else if (IsSymptomType(type))
            {
                string severity = single.Number("Severity", "Severity", 0, 10, true);
                if (single.Value("Event") == "") throw new Exception("Describe what happened.");
                string[] trigger = new string[0];
                if (type == "Bowel" && single.Inputs.ContainsKey("BowelAlertSigns"))
                {
                    trigger = ((CheckedListBox)single.Inputs["BowelAlertSigns"]).CheckedItems.Cast<string>().ToArray();
                    // Checked bowel signs are appended to the notes after any text the user
                    // entered.
                    if (trigger.Length > 0) notes = (notes == "" ? "" : notes + "; ") + "BM trigger signs: " + string.Join(", ", trigger);
                }
                common += "SYMPTOM/" + type + "/" + severity + "/" + Record.Encode(single.Value("Event")) + "/" + Record.Encode(single.Value("Treatment")) + "/" + Record.Encode(single.Value("Response")) + "/" + Record.Encode(notes);
                // The bowel checks run only after a successful save and before the form is
                // cleared, because they read the Event text from fields that clearing rebuilds.
                if (Save(common)) { if (type == "Bowel") EvaluateBowelContactTriggers(dateTime, single.Value("Event"), trigger); ClearSingleAfterSave(); } return;
            }
            // This is reached by BP, Pulse, Environment, BloodSugar, BodyTemp, SpO2, Weight,
            // PainFunction, SelfCare and any unmatched type. Only the values that belong to the
            // current type are passed; the rest are empty.
            if (!ConfirmUnusual(type == "BP" ? single.Value("Systolic") : "", type == "BP" ? single.Value("Diastolic") : "",
                type == "BloodSugar" ? single.Value("Value") : "", type == "SpO2" ? single.Value("Value") : "", type == "BodyTemp" ? single.Value("Value") : "")) return;
            // For these types, notes are added as a labelled final segment, and only when they are
            // present.
            if (notes != "") common += "/Notes:" + Record.Encode(notes);
            if (Save(common)) ClearSingleAfterSave();
        }

        /// <summary>
        /// Lays out the Today tab in three rows: the heading with the Refresh button, the date, and
        /// a read-only text box that takes the remaining height.
        /// </summary>
        private void BuildToday()
        {
            todayTab.Padding = new Padding(28, 20, 28, 20);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The heading, action row, and date each receive their exact
            // wrapped height. AutoSize is safe here because the results box
            // owns all remaining height with RowStyle.Percent.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            todayTab.Controls.Add(root);
            // A FlowLayoutPanel gives the native caption a real control height.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
            todayHeading = new Label { Text = "Today", AutoSize = true, Margin = new Padding(8, 10, 16, 12) };
            actions.Controls.Add(todayHeading);
            var refresh = Button("Refresh", RefreshToday); refresh.Tag = "Primary"; refresh.Margin = new Padding(0, 0, 8, 8);
            actions.Controls.Add(refresh);
            root.Controls.Add(actions, 0, 0);
            todayDateLabel = new Label { AutoSize = true, Margin = new Padding(8, 0, 8, 14) };
            root.Controls.Add(todayDateLabel, 0, 1);
            todayText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(8, 0, 8, 0) };
            root.Controls.Add(todayText, 0, 2);
        }

        /// <summary>
        /// Selects the entry whose Choice key matches. If there is no match or no list yet, the
        /// selection is left unchanged.
        /// </summary>
        private void SelectSingleType(string key)
        {
            if (typeList == null) return;
            for (int i = 0; i < typeList.Items.Count; i++)
            {
                Choice choice = typeList.Items[i] as Choice;
                if (choice != null && choice.Key == key) { typeList.SelectedIndex = i; return; }
            }
        }

        private void RefreshToday()
        {
            // Only recognized records dated today count; everything below reads from this list.
            var rows = records.Where(r => r.Recognized && r.Moment.Date == DateTime.Today).ToList();
            var lines = new List<string>();
            var missing = new List<string>();
            bool incomplete = false;
            foreach (var period in new[] { new Choice("111", "Morning"), new Choice("333", "Afternoon"), new Choice("222", "Evening") })
            {
                // For each period, the latest vitals record whose Period value equals the choice
                // key is used.
                var r = rows.Where(x => x.Type == "Vitals" && x.Get("Period") == period.Key).OrderByDescending(x => x.Moment).FirstOrDefault();
                // A period counts as due only when the Scheduled tracker is enabled and Scheduled
                // returns at least one item for its label. Unscheduled periods never make the day
                // incomplete.
                bool scheduled = TrackerEnabled("Scheduled") && Scheduled(period.Label).Any();
                lines.Add(period.Label.ToUpper() + ": " + (
                    !scheduled ? "NOT SCHEDULED" : r == null ? "NOT RECORDED" : "RECORDED at " + r.Moment.ToString("hh:mm tt", CultureInfo.InvariantCulture)));
                if (scheduled && r == null) { incomplete = true; missing.Add(period.Label); }
                lines.Add("");
            }
            // Weight is checked only on days IsWeightDay accepts, and only while the Weight
            // tracker is enabled.
            if (TrackerEnabled("Weight") && IsWeightDay(DateTime.Today))
            {
                var weight = DisplayTime.LatestWeight(rows, DateTime.Today);
                if (weight != null) { lines.Add("WEIGHT: RECORDED — " + UnitConversions.DisplayText(weight, "Weight", MetricUnits) + " " + UnitConversions.Unit("Weight", MetricUnits) + " at " + DisplayTime.Clock(weight.Moment)); lines.Add(""); }
                else { lines.Add("WEIGHT: NOT RECORDED"); lines.Add(""); incomplete = true; missing.Add("Weight"); }
            }
            AddInjectionToday(lines, missing, ref incomplete);
            // This takes the last exercise record in list order, whereas the vitals use the latest
            // moment.
            var exercise = rows.LastOrDefault(r => r.Type == "Exercise");
            // The distance is shown in miles and only when the record holds a numeric Distance.
            if (TrackerEnabled("Exercise")) lines.Add("EXERCISE WALK: " + (exercise == null ? "NOT RECORDED" : exercise.Get("Status") + (exercise.Number("Distance").HasValue ? " - " + UnitConversions.Format(exercise.Number("Distance").Value) + " mi" : "")));
            lines.Add("");
            if (TrackerEnabled("Exercise") && exercise == null) { incomplete = true; missing.Add("Exercise Walk"); }
            // Each self-care type with at least one record today is counted; types with zero
            // records are left out.
            var counts = Record.SelfCare.Select(key => new { Key = key, Count = rows.Count(r => r.Type == key) }).Where(x => x.Count > 0).ToList();
            if (counts.Count == 0) lines.Add("SELF CARE: NONE RECORDED TODAY");
            else { lines.Add("SELF CARE RECORDED TODAY:"); foreach (var c in counts) lines.Add(c.Key + ": " + c.Count); }
            lines.Add("");
            lines.Add("MEDICATION EXCEPTIONS:");
            // Any record with a non-empty MedsSkipped value is listed, whatever its type.
            var skipped = rows.Where(r => r.Get("MedsSkipped") != "").ToList();
            if (skipped.Count == 0) lines.Add("NONE RECORDED - No medications have been marked skipped today.");
            foreach (var r in skipped) lines.Add(r.Moment.ToString("hh:mm tt", CultureInfo.InvariantCulture) + "  " + r.Get("MedsSkipped"));
            // Reminders are on unless the setting is something other than "true", ignoring case; a
            // missing setting defaults to "true".
            bool reminders = Setting("reminders", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
            lines.Add("");
            lines.Add(!reminders ? "REMINDERS DISABLED IN SETTINGS." : incomplete ? "STILL TO RECORD: " + string.Join(", ", missing) : "TODAY IS COMPLETE: All scheduled daily items have been recorded.");
            todayDateLabel.Text = DateTime.Today.ToString("dddd, MMMM d, yyyy");
            todayText.Lines = lines.ToArray();
            // The tab caption shows a pending marker only when reminders are on and something is
            // still missing.
            todayTab.Text = reminders && incomplete ? "Today / Pending" : "Today";
        }
    }
}
