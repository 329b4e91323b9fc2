/*
 * Defines a guidance rule that tests one field of a Record against either a numeric threshold or a
 * piece of text, and converts that rule to and from settings dictionaries. Numeric fields are read
 * through UnitConversions.DisplayRecord and compared using Operator and Threshold. Text fields are
 * read with record.Get and compared with "equals" or "contains". Validate runs inside Matches,
 * Data and FromData, so an ill-formed trigger throws instead of matching or being stored. Read
 * loads the whole "clinicianTriggers" list and fails if any entry is invalid or two share an Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValmeTix.DailyMedsVitals
{
    /// <summary>One clinician-authored guidance trigger.</summary>
    public sealed class ClinicianTrigger
    {
        /// <summary>
        /// Field is matched case-sensitively against these two lists. A Field in neither list, such
        /// as "systolic" in lower case, fails Validate.
        /// </summary>
        public static readonly string[] NumericFields = { "Systolic", "Diastolic", "Pulse", "SpO2", "BodyTemp", "BloodSugar", "Pain", "Function", "Weight", "Severity", "Distance", "AverageHeartRate", "MaximumHeartRate", "Steps", "PainBefore", "PainAfter", "FunctionBefore", "FunctionAfter", "AverageSpeed", "MedicationPercent", "PumpBolusCount", "SelfCareCount", "OutdoorTemp", "Humidity", "Pressure", "PressureChange", "Rain", "Kp" };
        public static readonly string[] TextFields = { "Event", "Notes", "Reason", "Status", "Category", "Medication", "Dose", "Site", "Treatment", "Response", "SelfCareKey" };
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public string Field = "";
        public string Operator = "";
        public string Scope = "";
        public string MatchText = "";
        public string Instructions = "";
        public string ClinicianId = "";
        public bool Enabled = true;
        public double Threshold;

        public bool IsNumeric { get { return NumericFields.Contains(Field); } }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Instructions)) throw new ArgumentException("Enter a trigger name and the clinician's instructions.");
            if (!IsNumeric && !TextFields.Contains(Field)) throw new ArgumentException("Choose a supported reading or text field.");
            if (IsNumeric)
            {
                // NaN and infinite thresholds are rejected, because every comparison with NaN is
                // false and the trigger could never fire.
                if (!new[] { ">=", "<=", ">", "<", "=" }.Contains(Operator) || double.IsNaN(Threshold) || double.IsInfinity(Threshold)) throw new ArgumentException("Choose a comparison and enter a finite numeric threshold.");
            }
            else if (!new[] { "equals", "contains" }.Contains(Operator) || string.IsNullOrWhiteSpace(MatchText)) throw new ArgumentException("Choose a text comparison and enter the text to match.");
        }

        public bool Matches(Record record)
        {
            Validate();
            // Validate has already run, so an ill-formed trigger throws even when it is disabled.
            // A disabled trigger, a null record or an unrecognized record yields false.
            if (!Enabled || record == null || !record.Recognized) return false;
            // An empty Scope accepts every record. Otherwise Scope must equal the record's Type,
            // its Kind or its Category field. "PRN" is also accepted for PumpBolus and
            // Testosterone records, so a "PRN" trigger on a PumpBolus record goes on to the
            // comparison.
            if (Scope != "" && Scope != record.Type && Scope != record.Kind && Scope != record.Get("Category"))
            {
                if (!(Scope == "PRN" && (record.Type == "PumpBolus" || record.Type == "Testosterone"))) return false;
            }
            if (IsNumeric)
            {
                double? value = UnitConversions.DisplayRecord(record, Field, false);
                // A record with no value for the field never matches, whatever the operator.
                if (!value.HasValue) return false;
                switch (Operator)
                {
                    case ">=": return value.Value >= Threshold;
                    case "<=": return value.Value <= Threshold;
                    case ">": return value.Value > Threshold;
                    case "<": return value.Value < Threshold;
                    // "=" uses exact double equality on the converted value. A threshold of 98.6
                    // matches only a display value of exactly 98.6, not one that differs by a
                    // rounding step.
                    default: return value.Value == Threshold;
                }
            }
            string actual = record.Get(Field);
            // A missing or empty text field never matches, even for "contains".
            if (actual == "") return false;
            // "equals" trims both sides and ignores case. "contains" does not trim MatchText, so
            // with MatchText "dizzy", Notes "Felt Dizzy today" matches "contains" but not
            // "equals".
            return Operator == "equals" ? actual.Trim().Equals(MatchText.Trim(), StringComparison.OrdinalIgnoreCase) : actual.IndexOf(MatchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public Dictionary<string, object> Data()
        {
            Validate();
            // Threshold and MatchText are stored for every trigger, so a text trigger keeps
            // Threshold 0.
            return new Dictionary<string, object> { { "Id", Id }, { "Name", Name }, { "Field", Field }, { "Operator", Operator }, { "Scope", Scope }, { "Threshold", Threshold }, { "MatchText", MatchText }, { "Instructions", Instructions }, { "Enabled", Enabled }, { "ClinicianId", ClinicianId } };
        }

        public static ClinicianTrigger FromData(Dictionary<string, object> data)
        {
            ClinicianTrigger trigger = new ClinicianTrigger
            {
                Id = Store.Text(data, "Id"),
                Name = Store.Text(data, "Name"),
                Field = Store.Text(data, "Field"),
                Operator = Store.Text(data, "Operator"),
                Scope = Store.Text(data, "Scope"),
                MatchText = Store.Text(data, "MatchText"),
                Instructions = Store.Text(data, "Instructions"),
                ClinicianId = Store.Text(data, "ClinicianId")
            };
            object enabled;
            // The invariant culture means a threshold stored as the string "1.5" parses with a
            // dot. A missing Enabled leaves the default of true.
            if (data.TryGetValue("Enabled", out enabled)) trigger.Enabled = Convert.ToBoolean(enabled, CultureInfo.InvariantCulture);
            object threshold;
            if (data.TryGetValue("Threshold", out threshold)) trigger.Threshold = Convert.ToDouble(threshold, CultureInfo.InvariantCulture);
            else if (trigger.IsNumeric) throw new ArgumentException("A numeric clinician trigger is missing its threshold.");
            trigger.Validate();
            return trigger;
        }

        public static List<ClinicianTrigger> Read(Dictionary<string, object> settings)
        {
            object raw;
            // A missing key means no triggers, while a key present with a null value is an error.
            if (!settings.TryGetValue("clinicianTriggers", out raw)) return new List<ClinicianTrigger>();
            if (raw == null) throw new ArgumentException("Clinician trigger settings are invalid.");
            List<ClinicianTrigger> result = new List<ClinicianTrigger>();
            foreach (object item in Store.ArrayOf(raw))
            {
                Dictionary<string, object> data = item as Dictionary<string, object>;
                if (data == null) throw new ArgumentException("A clinician trigger has invalid settings.");
                // FromData throws on any invalid entry, so one bad trigger makes the whole read
                // fail instead of being skipped.
                result.Add(FromData(data));
            }
            // Ids are compared ordinally and case-sensitively, so "ab" and "AB" count as distinct.
            if (result.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count() != result.Count) throw new ArgumentException("Clinician trigger identifiers must be unique.");
            return result;
        }
    }
}
