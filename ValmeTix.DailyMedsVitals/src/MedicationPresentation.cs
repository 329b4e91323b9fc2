/*
 * Turns one medication's field dictionary into a display row. Columns pairs each data key with its
 * header text, and Cells walks those pairs in the same order, so each cell lines up with the
 * header at the same position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValmeTix.DailyMedsVitals {
    public static class MedicationPresentation {
        public static readonly KeyValuePair<string, string>[] Columns = {
            new KeyValuePair<string, string>("Active", "Status"),
            new KeyValuePair<string, string>("Name", "Medication"),
            new KeyValuePair<string, string>("Strength", "Strength"),
            new KeyValuePair<string, string>("DosageForm", "Dosage form"),
            new KeyValuePair<string, string>("Dose", "Dose"),
            new KeyValuePair<string, string>("Route", "Route"),
            new KeyValuePair<string, string>("Frequency", "Frequency"),
            new KeyValuePair<string, string>("Classification", "Group"),
            new KeyValuePair<string, string>("Prescriber", "Prescriber"),
            new KeyValuePair<string, string>("Indication", "Reason"),
            new KeyValuePair<string, string>("Notes", "Notes")
        };

        public static object[] Cells(Dictionary<string, object> data) {
            // A missing Active entry counts as enabled. A present one goes through
            // Convert.ToBoolean, so a null value reads as false and the cell shows INACTIVE.
            object a; bool enabled = !data.TryGetValue("Active", out a) || Convert.ToBoolean(a);
            // Only the Active column is rewritten to a status word; every other cell takes
            // Store.Text's result for that column's key.
            return Columns.Select(c => (object)(c.Key == "Active" ? (enabled ? "ACTIVE" : "INACTIVE") : Store.Text(data, c.Key))).ToArray();
        }
    }
}
