/*
 * Keeps the state the main form's parts share: settings, the records and medications read from the
 * store, control references, busy flags and timers. The helpers read settings with fallbacks,
 * decide which trackers are on and in what order, pick medications for a period or for as-needed
 * use, and tie a clicked chart point to its History row. Scheduled, AsNeededMedications,
 * HasWeightForDate and HitPoint read the lists that ReloadData last filled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm {
        private readonly Store store;
        /// <summary>
        /// Values are untyped; Setting and SettingList fall back only when a key is absent or null,
        /// not when a saved list is empty.
        /// </summary>
        private Dictionary<string, object> settings;
        private readonly FirebaseCloud cloud;
        private List<Record> records = new List<Record>();
        private List<Medication> meds = new List<Medication>();
        private EntryFields single, vitalLeft, vitalRight;
        private ComboBox prn, metric, range;
        private Label prnTimingLabel, todayHeading, todayDateLabel, environmentalBackfillStatus, automaticBackupStatus, encryptedBackupStatus;
        private ListBox typeList;
        private GoldDateTimePicker singleDate, singleTime, vitalsDate, vitalsTime;
        private Panel singleScroll;
        private Button singleCurrentButton;
        private TabPage vitalsTab, todayTab, singleTab, medsTab, historyTab, contactsTab, settingsTab;
        private TextBox todayText;
        private Font todayTitleFont;
        private DataGridView medGrid, checklist, historyGrid;
        private GoldComboBox period;
        private Chart chart;
        private Action refreshContactsTab;
        private Form cloudBackupManagerWindow;
        // UI thread only. cloudSyncRunning is never set: automatic cloud synchronization is not provided.
        private bool building, sizingSingleFields, skipAllWithNote, cloudSyncRunning, cloudBackupRunning, automaticBackupRunning, environmentalRunning, environmentalBackfillRunning, weatherHistoryRunning, licenseRefreshRunning, environmentalDeferredSync;
        private System.Windows.Forms.Timer prnTimingTimer, environmentalBackfillTimer, weatherHistoryTimer, licenseRefreshTimer, automaticBackupTimer, cloudBackupTimer;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// A missing or null setting gives the fallback; other values come back as invariant text,
        /// so a stored true reads "True".
        /// </summary>
        private string Setting(string key, string fallback) { object value; return settings.TryGetValue(key, out value) && value != null ? Store.Text(settings, key) : fallback; }
        /// <summary>
        /// For example, an empty saved enabledTrackers turns every tracker off. Convert.ToString
        /// turns a null element into an empty string.
        /// </summary>
        private string[] SettingList(string key, string[] fallback) { object value; return settings.TryGetValue(key, out value) && value != null ? Store.ArrayOf(value).Select(Convert.ToString).ToArray() : fallback; }
        private string[] EnabledTrackers() { return SettingList("enabledTrackers", TrackerKeys); }
        /// <summary>
        /// Exact, case-sensitive match: a saved "prn" does not enable "PRN".
        /// </summary>
        private bool TrackerEnabled(string key) { return EnabledTrackers().Contains(key); }
        /// <summary>
        /// Every tracker once: the saved order of the known keys, then any others in their default
        /// order.
        /// </summary>
        private string[] TrackerOrder() { var saved = SettingList("entryTypeOrder", new string[0]).Where(TrackerKeys.Contains); return saved.Concat(TrackerKeys).Distinct().ToArray(); }
        /// <summary>
        /// No saved list makes every day a weight day. DayOfWeek.ToString() gives the English enum
        /// names whatever the culture.
        /// </summary>
        private string[] WeightDays() { return SettingList("weightDays", new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" }); }
        private bool IsWeightDay(DateTime day) { return WeightDays().Contains(day.DayOfWeek.ToString()); }
        private bool HasWeightForDate(DateTime day) { return DisplayTime.LatestWeight(records, day) != null; }
        private void ReloadData() {
            records = store.History().Select(Record.Parse).ToList();
            meds = MedicationOrdering.Order(store.Objects("medications.json"), SavedMedicationOrder()).Select(data => new Medication { Data = data }).ToList();
        }
        /// <summary>
        /// Active medications whose timing group names the period, such as "Morning and Evening"
        /// for "Evening".
        /// </summary>
        private IEnumerable<Medication> Scheduled(string periodName) { return meds.Where(m => m.Active && m.Get("Classification").IndexOf(periodName, StringComparison.OrdinalIgnoreCase) >= 0); }
        private IEnumerable<Medication> AsNeededMedications() {
            // Pump medications follow only the PumpBolus tracker, even when classified PRN. The
            // conditional binds looser than &&, so prnOn and the PRN or "As needed" tests apply
            // only to the other medications.
            bool prnOn = TrackerEnabled("PRN"), pumpOn = TrackerEnabled("PumpBolus");
            return meds.Where(m => m.Active && (IsPumpMedication(m) ? pumpOn : prnOn && (m.Get("Classification").Equals("PRN", StringComparison.OrdinalIgnoreCase) || m.Get("Frequency").StartsWith("As needed", StringComparison.OrdinalIgnoreCase))));
        }
        private bool IsPumpMedication(Medication m) { return m != null && m.Get("Frequency").Equals("Continuous with bolus doses", StringComparison.OrdinalIgnoreCase); }
        private FlowLayoutPanel Footer(Control parent) { FlowLayoutPanel footer = Flow(false); footer.Dock = DockStyle.Bottom; parent.Controls.Add(footer); return footer; }
        private static DataGridView Grid() {
            return new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BorderStyle = BorderStyle.None };
        }
        /// <summary>
        /// True when the click is on a drawn point whose record is among rows.
        /// </summary>
        private bool HitPoint(Chart target, MouseEventArgs e, IList<Record> rows, out int index) {
            index = -1;
            HitTestResult hit = target.HitTest(e.X, e.Y, ChartElementType.DataPoint);
            if (hit.Series == null || hit.PointIndex < 0 || hit.PointIndex >= hit.Series.Points.Count) return false;
            string raw = hit.Series.Points[hit.PointIndex].Tag as string;
            index = rows.ToList().FindIndex(r => r.Raw == raw);
            return index >= 0;
        }
        /// <summary>
        /// Selects the record in History, and opens its details when asked.
        /// </summary>
        private void SelectInHistory(Record record, bool open) {
            // A record without a row here leaves the selection unchanged, yet its details still
            // open when open is true.
            foreach (DataGridViewRow row in historyGrid.Rows) { var r = row.Tag as Record; if (r != null && r.Raw == record.Raw) { historyGrid.CurrentCell = row.Cells[0]; break; } }
            if (open) ShowRecordDetails(record);
        }
        /// <summary>
        /// Turns the card's photo 90 (clockwise) or 270 degrees through ContactPhoto.Rotate, whose
        /// 350 KB rule applies; the photo controls wait meanwhile. maximumSide is not used.
        /// </summary>
        private void RotatePhoto(ContactCard card, int degrees, int maximumSide, Control[] photoControls) {
            // Any degrees other than 90 passes false. The finally block re-enables the controls
            // even if Rotate throws, and Photo then keeps its old value.
            foreach (Control control in photoControls) control.Enabled = false;
            try { card.Data["Photo"] = ContactPhoto.Rotate(card.Get("Photo"), degrees == 90); }
            finally { foreach (Control control in photoControls) control.Enabled = true; }
        }

        sealed partial class LargeGraph {
            public MainForm form;
            public Form window;
            public DataGridView grid;
            public GraphInteractionState graphState;
            public Action redraw;
        }
    }
}
