/*
 * Turns a parsed Record into one line of readable text and builds two small pieces of the Windows
 * Forms interface. Readings collects display parts in a fixed order: blood pressure, numeric
 * readings with units from UnitConversions, text fields labelled by key, a self-care completion
 * line and a note marker. It then joins them with semicolons. BetaLayout stacks a grid, a button
 * row and a hint in one column, and ScaleGuides looks up the pain and function help texts by exact
 * name. The three classes share no state, so their methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals {
    /// <summary>
    /// Stateless: the output depends only on the record and the metric flag, so the same inputs
    /// always give the same text.
    /// </summary>
    public static class RecordPresentation {
        /// <summary>
        /// Every numeric reading in Readings goes through this helper, so formatting and metric
        /// conversion happen inside UnitConversions and not in this class.
        /// </summary>
        static string N(Record r, string key, bool metric) { return UnitConversions.DisplayText(r, key, metric); }
        /// <summary>
        /// Unrecognized records show their error followed by the original line.
        /// </summary>
        public static string Readings(Record r, bool metric = false) {
            // Record.Parse can fill some fields before it fails, for example a skipped injection
            // whose dates are rejected. Those partial values are not shown, only Error and Raw.
            if (!r.Recognized) return r.Error + " — " + r.Raw;
            // Parts are added in display order and joined once at the end, so the order of the
            // blocks below is the order the user reads.
            var parts = new List<string>();
            // An empty string from DisplayText means no reading.
            string sys = N(r, "Systolic", metric), dia = N(r, "Diastolic", metric);
            // The combined form is used only when both values exist.
            if (sys != "" && dia != "") parts.Add("BP " + sys + "/" + dia + " mmHg");
            else { if (sys != "") parts.Add("Systolic " + sys + " mmHg"); if (dia != "") parts.Add("Diastolic " + dia + " mmHg"); }
            // Keys and labels are parallel arrays, so they must stay the same length and order.
            string[] keys = { "Pulse", "BloodSugar", "SpO2", "BodyTemp", "Pain", "Function", "Weight", "Severity", "Distance", "AverageHeartRate", "MaximumHeartRate", "Steps", "OutdoorTemp", "Humidity", "Pressure", "PressureChange", "Rain", "Kp" };
            // Pulse is listed here and not inside the BP branch above. A BP record that also has a
            // pulse therefore reads "BP sys/dia mmHg; Pulse …", with the pulse as a second part.
            string[] labels = { "Pulse", "Blood sugar", "Blood Oxygen (SpO2)", "Temperature", "Pain", "Function", "Weight", "Severity", "Distance", "Average HR", "Maximum HR", "Steps", "Outdoor temperature", "Humidity", "Pressure", "Pressure change", "Rain", "Kp" };
            // A unit starting with "/" is attached directly. Other units follow after a space.
            for (int i = 0; i < keys.Length; i++) { string value = N(r, keys[i], metric), unit = UnitConversions.Unit(keys[i], metric); if (value != "") parts.Add(labels[i] + " " + value + (unit.StartsWith("/") ? unit : (unit == "" ? "" : " " + unit))); }
            // Each text field is labelled with its raw key name, so a skipped injection shows
            // "Status: Skipped". MedsScheduled and WeightUnit are not in this list, so they are
            // never shown even when Record.Parse filled them.
            foreach (string key in new[] { "Status", "OriginallyDue", "NextPlannedDate", "Medication", "Dose", "Reason", "Category", "Event", "Treatment", "Response", "Site", "WorkoutTime", "PausedTime", "AveragePace", "Effort", "MedsTaken", "MedsSkipped" }) {
                // Pace alone is converted for the unit system. Other text values are shown as
                // stored, labelled with their key.
                string value = key == "AveragePace" ? UnitConversions.Pace(r, metric) : r.Get(key);
                // Record.Get returns "" both for a missing key and for a stored empty value, so
                // the two cases are skipped alike.
                if (value != "") parts.Add(key + ": " + value);
            }
            // Kind is "SelfCare" only for the six Record.SelfCare types, and Type then holds that
            // key, which gives a part such as "Shower completed".
            if (r.Kind == "SelfCare") parts.Add(r.Type + " completed");
            // The note text itself is not shown, only a marker.
            if (r.Get("Notes") != "") parts.Add("[NOTE]");
            // A recognized record with no values at all, such as an exercise record with only a
            // status it does not list, still yields its status. A record with nothing stored
            // returns "".
            return string.Join("; ", parts);
        }
    }

    /// <summary>
    /// Builds one shared vertical layout so the screens that use it get the same grid, button and
    /// hint arrangement.
    /// </summary>
    internal static class BetaLayout {
        /// <summary>
        /// One Fill column: the grid takes the free height, the buttons and the hint their own.
        /// </summary>
        public static TableLayoutPanel Stack(Control grid, Control buttons, Control hint) {
            // The panel fills whatever parent it is added to. Three rows match the three controls
            // added below.
            var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            // A single column set to 100 percent gives every child the full panel width.
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0 is the only percent row, so the grid gets all the height left after the two
            // auto-size rows have taken theirs.
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Rows 1 and 2 size to their content, so the buttons and the hint stay at their
            // natural height when the window is resized.
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize)); stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Any Dock value the caller set on these controls is overwritten, so each child always
            // fills its own cell.
            grid.Dock = DockStyle.Fill; buttons.Dock = DockStyle.Fill; hint.Dock = DockStyle.Fill;
            // Cell positions are (column, row). The order grid, buttons, hint must match the row
            // styles above, or the grid would land in an auto-size row and lose the free height.
            stack.Controls.Add(grid, 0, 0); stack.Controls.Add(buttons, 0, 1); stack.Controls.Add(hint, 0, 2);
            // The panel is not attached to any parent here. The caller must add it to a container
            // before it is shown.
            return stack;
        }
    }

    /// <summary>
    /// Holds the fixed help texts for the pain and function ratings. Text returns the same constant
    /// each time and throws ArgumentException for any name other than exactly "Pain" or "Function".
    /// </summary>
    internal static class ScaleGuides {
        /// <summary>
        /// Higher numbers mean worse pain, which is the opposite direction from the function scale.
        /// </summary>
        private const string Pain = "PAIN SCALE — 0 TO 10\n" +
            "Choose the closest overall description rather than matching one example exactly. The same injury or condition can produce different intensities of pain.\n\n" +
            "0 — No pain\nYou feel no pain at rest or during the activity you’re rating. You might notice pressure, touch, or stiffness, but those sensations do not hurt.\nExamples: Sitting comfortably without an ache; moving a joint without pain; touching a previously sore area that has completely healed.\n\n" +
            "1 — Barely noticeable pain\nThere is a faint painful sensation, but it seldom draws your attention. You may notice it when you check the area or make a particular movement, then readily forget about it.\nExamples: A tiny scratch briefly stinging against a sleeve; slight tenderness when pressing a small bruise; a faint muscle ache at the end of a stretch.\n\n" +
            "2 — Mild discomfort\nThe pain attracts your attention occasionally, but it is easy to set aside. You can continue what you’re doing without needing to change your plans, although you may avoid rubbing or pressing the sore area.\nExamples: A shallow scrape stinging while you wash it; mild muscle soreness when getting out of a chair; a small blister rubbing against your shoe for a few steps.\n\n" +
            "3 — Noticeable but manageable pain\nYou are clearly aware of the pain, and it returns to your attention throughout an activity. You can usually concentrate on something else and complete ordinary tasks, perhaps with a small adjustment.\nExamples: A paper cut stinging each time you handle something; a mild headache that remains noticeable while you read; a bruised shin aching as you walk, without making you stop.\n\n" +
            "4 — Persistent, distracting pain\nThe pain repeatedly interrupts your attention. You can still carry on, but you find yourself changing position, protecting the sore area, or pausing to let the discomfort settle. Ignoring it takes effort.\nExamples: A toothache distracting you throughout a meal; a pulled shoulder muscle hurting whenever you reach for something; a headache making you reread sentences because your attention keeps returning to the pain.\n\n" +
            "5 — Pain that noticeably slows you down\nPain has become a significant part of what you’re managing. You can complete some activities, but they take longer or require frequent breaks. You may postpone tasks that would normally be straightforward.\nExamples: Back pain that makes you alternate between sitting, standing, and lying down; knee pain that makes you take a household chore in several stages; recurring cramps that make you stop what you’re doing until each wave eases.\n\n" +
            "6 — Strong pain that substantially interferes\nPain occupies much of your attention and makes sustained concentration difficult. You can manage some necessary tasks, but completing them requires considerable effort. You may stop an activity before finishing because the pain is too distracting or exhausting.\nExamples: A strong headache that prevents you from following a television program; back spasms that repeatedly stop you while dressing; shoulder pain that makes washing or preparing food difficult enough that you need to rest partway through.\n\n" +
            "7 — Severe pain that dominates your attention\nIt is difficult to keep your attention on anything other than the pain. Conversation and simple tasks may still be possible, but you frequently lose your train of thought or have to stop. Much of your effort goes toward finding relief or enduring the sensation.\nExamples: A migraine that makes following a conversation difficult; repeated sharp nerve pain that interrupts nearly every attempt to do something; intense tooth pain that keeps you awake and makes it hard to concentrate even on a short message.\n\n" +
            "8 — Overwhelming pain\nPain leaves very little room for clear thought or ordinary activity. You may be able to answer a brief question or make a necessary movement, but doing so takes substantial effort. Even when you are outwardly quiet, the experience can feel overwhelming.\nExamples: Severe abdominal cramping that makes you stop speaking while a wave passes; intense burning nerve pain that prevents you from following a short explanation; powerful muscle spasms with only brief moments in which you can concentrate on anything else.\n\n" +
            "9 — Almost unbearable pain\nThe pain feels close to the limit of what you can endure. You have very little attention or energy available for anything else, and periods of relief may be absent or extremely brief. Describing the pain or asking for help may itself take considerable effort.\nExamples: Relentless pain that remains extreme in every position you try; repeated intense waves that return before you have recovered from the previous one; severe pain that allows you to respond only a few words at a time before your attention is overwhelmed again.\n\n" +
            "10 — Worst pain imaginable\nThis is the upper endpoint of the scale: pain as extreme as you can imagine experiencing. It feels completely consuming. You do not need to identify a particular injury, display a particular behavior, or have experienced this level before to understand the endpoint.\nExamples: An overwhelming crushing sensation that eclipses everything around you; an extreme burning or tearing sensation that feels beyond your ability to endure; several intense painful sensations occurring together with no meaningful relief.\n\n" +
            "Rate your experience, not your appearance. Being able to speak, remaining still, or being accustomed to chronic pain does not rule out a high rating. Use the examples as comparisons, and record function separately.";
        /// <summary>
        /// Higher numbers mean better function, with 5 as the stated baseline.
        /// </summary>
        private const string Function = "FUNCTION SCALE — 0 TO 10\n" +
            "Higher numbers mean better function. Rate ability, not how busy you were. Use your usual mobility aids. Pain and function are separate ratings.\n\n" +
            "0 — Unable to perform basic activities.\nExample: Need help with nearly all personal care and movement.\n\n" +
            "1 — Almost completely limited.\nExample: Can manage one small task, such as drinking or using the phone; otherwise need help.\n\n" +
            "2 — Severely limited.\nExample: Can do a little personal care, but spend most of the day resting and need substantial help.\n\n" +
            "3 — Very limited.\nExample: Can dress or prepare a simple snack, but little else; frequent rest is necessary.\n\n" +
            "4 — Below usual function.\nExample: Can manage basic self-care and a few light tasks, but leave much of the day's work undone.\n\n" +
            "5 — Moderate function — your usual baseline.\nExample: Can handle personal care and some routine chores by pacing yourself and taking breaks.\n\n" +
            "6 — Better than usual.\nExample: Can complete more routine tasks, with fewer or shorter breaks.\n\n" +
            "7 — Good function.\nExample: Can manage most planned activities, perhaps an exercise walk and several chores, with manageable limitations.\n\n" +
            "8 — Very good function.\nExample: Can stay active for much of the day; only demanding activities require extra rest or adjustment.\n\n" +
            "9 — Nearly unrestricted.\nExample: Can complete almost everything you want to do, with only minor limitations.\n\n" +
            "10 — No meaningful activity limitations.\nExample: Can complete intended daily activities without symptoms limiting you or requiring extra rest.\n\n" +
            "Personal tracking guide: choose your own baseline; this guide uses 5 as a midpoint. This is a custom guide, not a standardized clinical assessment.";
        /// <summary>
        /// Matching is exact and case-sensitive. Any other name throws.
        /// </summary>
        public static string Text(string scale) { if (scale == "Pain") return Pain; if (scale == "Function") return Function; throw new ArgumentException("Unknown scale", "scale"); }
    }
}
