/*
 * Lets a user correct one saved history entry and works out when weekly injections fall due. Each
 * entry is a slash-separated line. HistoryEdit splits it into tokens, maps each editable value to
 * a token position, and later writes changed values back into a copy of those tokens. It then
 * re-parses the result with Record.Parse so a bad edit is rejected rather than saved.
 * InjectionSchedule builds Injection, Testosterone and InjectionSkipped lines in the same token
 * layout HistoryEdit edits, and replays them in time order to find the next due date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValmeTix.DailyMedsVitals {
  /// <summary>
  /// Editable view of one recognized Record: the constructor decides which fields exist and where
  /// each lives, and Build turns submitted values into a corrected entry line.
  /// </summary>
  public sealed class HistoryEdit {
    private readonly Record original;
    /// <summary>
    /// Raw entry split on '/', kept unchanged so Build can copy it and untouched tokens are written
    /// back byte for byte.
    /// </summary>
    private readonly string[] tokens;
    private readonly bool metric;
    /// <summary>
    /// Token holding HHmm: position 1 for Vitals lines, position 2 otherwise, after the date and an
    /// INDIV-style marker.
    /// </summary>
    private readonly int timeIndex;
    public readonly List<HistoryEditField> Fields = new List<HistoryEditField>();

    public HistoryEdit(Record record, bool metricUnits) {
      // Unrecognized entries get no editor at all; the message points the caller to voiding
      // instead.
      if (record == null || !record.Recognized) throw new ArgumentException("This entry cannot be edited; it can still be marked VOID.");
      original = record; metric = metricUnits;
      tokens = record.Raw.Split('/');
      timeIndex = record.Type == "Vitals" ? 1 : 2;
      if (record.Type == "Vitals") {
        Fields.Add(new HistoryEditField { Key = "Period", Label = "Medication period", Index = 2, Value = PeriodName(record.Get("Period")) });
        // Systolic, diastolic and pulse share token 3 as dot-separated parts, so "120.80.70" gives
        // sub-indices 0, 1 and 2.
        AddNumber("Systolic",3,0); AddNumber("Diastolic",3,1); AddNumber("Pulse",3,2);
        AddNumber("BloodSugar",4); AddNumber("SpO2",5); AddNumber("BodyTemp",6);
        AddNumber("Pain",7); AddNumber("Function",8);
        // A token 9 containing ':' is a prefixed field such as MedsTaken:, so weight is offered
        // only when that slot is missing or unprefixed.
        if (tokens.Length <= 9 || !tokens[9].Contains(":")) AddNumber("Weight",9);
        // Medication lists are located by prefix, not position, and are added only if the entry
        // already has that token.
        AddPrefixed("MedsScheduled","Scheduled medications (names separated by |)","MedsScheduled:");
        AddPrefixed("MedsTaken","Taken medications (names separated by |)","MedsTaken:");
        AddPrefixed("MedsSkipped","Skipped medications and reasons","MedsSkipped:");
      } else if (record.Type == "Exercise") {
        // Only completed V2 workouts and skipped workouts get fields; other Exercise entries end
        // with none, and the Notes fallback below also excludes Exercise.
        if (tokens[3] == "Completed" && tokens.Length > 4 && tokens[4] == "V2") {
          AddNumber("Distance",5); AddText("WorkoutTime","Workout time (minutes:seconds)",6,true,true); AddText("PausedTime","Paused time (minutes:seconds)",7,true);
          string[] ex = {"AverageHeartRate","MaximumHeartRate","Steps","PainBefore","PainAfter","FunctionBefore","FunctionAfter"};
          // The seven extra numbers take tokens 8 through 14, leaving Effort at 15 and Notes at
          // 16.
          for (int i = 0; i < ex.Length; i++) AddNumber(ex[i],8+i); AddText("Effort","Effort",15); AddText("Notes","Notes",16);
        } else if (tokens[3] == "Skipped") { AddText("Reason","Reason skipped",4); AddText("Notes","Notes",5); }
      } else if (tokens[1] == "TESTOSTERONE") AddText("Dose","Dose",3);
      else switch (record.Type) {
        case "BP": AddNumber("Systolic",4); AddNumber("Diastolic",5); AddNumber("Pulse",6); break;
        case "Pulse": AddNumber("Pulse",4); break;
        case "BloodSugar": case "Blood Sugar": AddNumber("BloodSugar",4); break;
        case "SpO2": AddNumber("SpO2",4); break;
        case "BodyTemp": AddNumber("BodyTemp",4); break;
        case "Weight": AddNumber("Weight",4); break;
        case "PainFunction": AddNumber("Pain",4); AddNumber("Function",5); break;
        case "Environment": string[] env = {"OutdoorTemp","Humidity","Pressure","PressureChange","Rain","Kp"}; for (int i = 0; i < env.Length; i++) AddNumber(env[i],4+i); break;
        case "PRN": case "PumpBolus": AddText("Medication","Medication name",5); AddText("Dose","Dose",6); AddText("Reason","Reason taken",7); AddText("Notes","Notes",8); break;
        // These positions match the InjectionSkipped line written by
        // InjectionSchedule.BuildSkipped: name 5, due 6, reason 7, next date 8, notes 9.
        case "InjectionSkipped": AddText("Medication","Medication name",5); AddText("OriginallyDue","Skipped due date (YYYY-MM-DD)",6,false,true); AddText("Reason","Reason skipped",7,false,true); AddText("NextPlannedDate","Next planned date (YYYY-MM-DD, optional)",8); AddText("Notes","Notes",9); break;
        case "Injection": AddText("Medication","Medication name",5); AddText("Dose","Dose",6,false,true); AddText("Site","Injection site",7,false,true); AddText("OriginallyDue","Originally due (YYYY-MM-DD)",8); AddText("Notes","Notes",9); break;
        case "Testosterone": AddText("Dose","Dose",4); AddText("Site","Injection site",5); AddText("OriginallyDue","Originally due (YYYY-MM-DD)",6); AddText("Notes","Notes",7); break;
        case "SYMPTOM": AddText("Category","Category",4); AddNumber("Severity",5); AddText("Event","What happened",6); AddText("Treatment","Treatment",7); AddText("Response","Response",8); AddText("Notes","Notes",9); break;
      }
      // Any other entry gets a Notes field: an existing "Notes:" or "Note:" token is edited in
      // place with its own prefix. Otherwise a new slot is placed past both the last token and the
      // highest field index. For a seven-token BP entry with fields at 4–6, that is max(7, 7) = 7.
      if (!Fields.Any(f=>f.Key=="Notes") && record.Type != "Exercise") {
        int note = Array.FindIndex(tokens,t=>t.StartsWith("Notes:",StringComparison.OrdinalIgnoreCase) || t.StartsWith("Note:",StringComparison.OrdinalIgnoreCase));
        string prefix = note < 0 ? "Notes:" : tokens[note].Substring(0,tokens[note].IndexOf(':')+1);
        Fields.Add(new HistoryEditField { Key="Notes", Label="Notes", Index=note < 0 ? Math.Max(tokens.Length,Fields.Select(f=>f.Index+1).DefaultIfEmpty(0).Max()) : note, Prefix=prefix, Value=record.Get("Notes") });
      }
    }
    /// <summary>
    /// Unknown codes are returned unchanged, so an entry with an odd period still shows its raw
    /// code.
    /// </summary>
    public static string PeriodName(string code) { return code == "111" ? "Morning" : code == "222" ? "Evening" : code == "333" ? "Afternoon" : code == "000" ? "Vitals only" : code; }
    /// <summary>
    /// Text fields leave NumberKey unset, which is how Build tells them apart from numbers.
    /// </summary>
    private void AddText(string key,string label,int index,bool duration=false,bool required=false) { Fields.Add(new HistoryEditField { Key=key,Label=label,Index=index,Value=original.Get(key),Duration=duration,Required=required }); }
    private void AddPrefixed(string key,string label,string prefix) {
      // Matching is ordinal and case-sensitive, unlike the Notes lookup in the constructor.
      int index = Array.FindIndex(tokens,t=>t.StartsWith(prefix,StringComparison.Ordinal));
      if (index >= 0) Fields.Add(new HistoryEditField { Key=key,Label=label,Index=index,Prefix=prefix,Value=original.Get(key) });
    }
    private void AddNumber(string key,int index,int subIndex=-1) {
      // Keys without a fixed label are split at lower-to-upper boundaries, so "AverageHeartRate"
      // becomes "Average Heart Rate"; a non-empty unit is then added in parentheses.
      string baseLabel = key=="SpO2" ? "Blood Oxygen (SpO2)" : key=="BodyTemp" ? "Temperature" : key=="BloodSugar" ? "Blood sugar" : Regex.Replace(key,"([a-z])([A-Z])","$1 $2");
      string unit = UnitConversions.Unit(key,metric);
      // No Vitals value is required. Single-measure entries require their value, BP only systolic
      // and diastolic, SYMPTOM its severity and Exercise its distance, so clearing other numbers
      // erases them.
      Fields.Add(new HistoryEditField { Key=key,Label=baseLabel+(unit=="" ? string.Empty : " ("+unit+")"),Value=UnitConversions.DisplayText(original,key,metric),Index=index,SubIndex=subIndex,NumberKey=key,Required=original.Type!="Vitals" && (new[] {"Pulse","BloodSugar","Blood Sugar","SpO2","BodyTemp","Weight"}.Contains(original.Type) || (original.Type=="BP" && (key=="Systolic" || key=="Diastolic")) || (original.Type=="SYMPTOM" && key=="Severity") || (original.Type=="Exercise" && key=="Distance")) });
    }
    /// <summary>
    /// Keys listed here must be whole numbers after conversion to canonical units.
    /// </summary>
    private static bool Integer(string key) { return new[] {"Systolic","Diastolic","Pulse","SpO2","Pain","Function","Severity","Steps","AverageHeartRate","MaximumHeartRate","PainBefore","PainAfter","FunctionBefore","FunctionAfter"}.Contains(key); }
    /// <summary>
    /// Inclusive ranges in canonical units; any key not listed, such as Pain, Function or Severity,
    /// falls to 0–10.
    /// </summary>
    private static Tuple<double,double> Bounds(string key) { switch (key) { case "Systolic": return Tuple.Create(1.0,350.0); case "Diastolic": return Tuple.Create(1.0,250.0); case "Pulse": return Tuple.Create(1.0,300.0); case "Humidity": case "SpO2": return Tuple.Create(0.0,100.0); case "BloodSugar": return Tuple.Create(1.0,1000.0); case "BodyTemp": return Tuple.Create(80.0,115.0); case "Weight": return Tuple.Create(1.0,1500.0); case "Distance": return Tuple.Create(0.01,200.0); case "OutdoorTemp": return Tuple.Create(-150.0,150.0); case "Pressure": return Tuple.Create(10.0,40.0); case "PressureChange": return Tuple.Create(-10.0,10.0); case "Rain": return Tuple.Create(0.0,100.0); case "Kp": return Tuple.Create(0.0,9.0); case "Steps": return Tuple.Create(0.0,200000.0); case "AverageHeartRate": case "MaximumHeartRate": return Tuple.Create(0.0,300.0); default: return Tuple.Create(0.0,10.0); } }
    /// <summary>
    /// Returns the rebuilt entry line or throws ArgumentException with a user-facing message.
    /// Fields missing from values, or whose text equals their initial Value, leave their token
    /// untouched.
    /// </summary>
    public string Build(DateTime moment,IDictionary<string,string> values) {
      var parts = tokens.ToList();
      // Date and time are rewritten only when they actually change, so an unchanged entry keeps
      // its original formatting.
      if (moment.Date != original.Moment.Date) parts[0] = moment.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
      if (moment.Hour != original.Moment.Hour || moment.Minute != original.Moment.Minute) parts[timeIndex] = moment.ToString("HHmm",CultureInfo.InvariantCulture);
      foreach (HistoryEditField field in Fields) {
        string text; if (!values.TryGetValue(field.Key,out text)) continue;
        text = text ?? "";
        // Comparison is against the displayed text, so re-submitting the form unchanged never
        // re-encodes a value.
        if (text == field.Value) continue;
        string encoded;
        if (field.NumberKey != "") {
          text = text.Trim(); if (field.Required && text == "") throw new ArgumentException(field.Label + " is required.");
          encoded = "";
          // The entry is parsed and converted to canonical units, then range- and integer-checked
          // with a 1e-9 tolerance. A weight whose stored unit is kg is converted back before
          // formatting, so the token stays in the unit it was written in. Clearing an optional
          // number encodes an empty token.
          if (text != "") { double? parsed=Record.Numeric(text); if (!parsed.HasValue) throw new ArgumentException(field.Label+" must be a finite number."); double value=UnitConversions.ToCanonical(field.NumberKey,parsed.Value,metric); var bounds=Bounds(field.NumberKey); if (value < bounds.Item1-1e-9 || value > bounds.Item2+1e-9 || (Integer(field.NumberKey) && Math.Abs(value-Math.Round(value))>1e-9)) throw new ArgumentException(field.Label+" is outside the allowed range or requires a whole number."); if (field.NumberKey=="Weight" && original.Get("WeightUnit").Equals("kg",StringComparison.OrdinalIgnoreCase)) value=UnitConversions.ToDisplay("Weight",value,true); encoded=UnitConversions.Format(value); }
          // Stored weight units are re-appended: always for Vitals with a WeightUnit, and for
          // Weight entries only if the old token contained letters.
          if (field.NumberKey=="Weight" && original.Type=="Vitals" && encoded!="" && original.Get("WeightUnit")!="") encoded+=" "+original.Get("WeightUnit");
          else if (field.NumberKey=="Weight" && original.Type=="Weight" && field.Index<tokens.Length && tokens[field.Index].Any(char.IsLetter) && encoded!="") encoded+=" "+original.Get("WeightUnit");
        } else {
          if (field.Required && string.IsNullOrWhiteSpace(text)) throw new ArgumentException(field.Label+" is required.");
          // Durations must parse as minutes:seconds; a required one, the workout time, must also
          // be above zero.
          if (field.Duration && text != "") { double? seconds=Record.DurationSeconds(text); if (!seconds.HasValue || (field.Required && seconds<=0)) throw new ArgumentException(field.Label+" must use minutes:seconds."); }
          DateTime due; if (field.Key=="OriginallyDue" && text!="" && !DateTime.TryParseExact(text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out due)) throw new ArgumentException("Originally due must use YYYY-MM-DD.");
          // Period is stored as a code, the reverse of PeriodName; any other label is refused.
          if (field.Key=="Period") { if (!new[] {"Morning","Afternoon","Evening","Vitals only"}.Contains(text)) throw new ArgumentException("Choose a medication period."); encoded=text=="Morning"?"111":text=="Afternoon"?"333":text=="Evening"?"222":"000"; }
          else encoded=field.Prefix+Record.Encode(text);
        }
        while (parts.Count<=field.Index) parts.Add("");
        // Sub-indexed values replace one dot-separated part, padding missing parts, so editing the
        // pulse in "120.80" yields "120.80.<pulse>".
        if (field.SubIndex >= 0) { var sub=parts[field.Index].Split('.').ToList(); while (sub.Count<=field.SubIndex) sub.Add(""); sub[field.SubIndex]=encoded; parts[field.Index]=string.Join(".",sub); }
        else parts[field.Index]=encoded;
      }
      string entry=string.Join("/",parts);
      // Re-parsing is the final check: the line must still be recognized and of the same type.
      Record edited=Record.Parse(entry);
      if (!edited.Recognized || edited.Type!=original.Type) throw new ArgumentException("The corrected entry could not be read.");
      if (edited.Type=="PainFunction" && !edited.Number("Pain").HasValue && !edited.Number("Function").HasValue) throw new ArgumentException("Choose pain, function, or both.");
      // Heart rates are compared only when both are present.
      if (edited.Type=="Exercise" && edited.Number("MaximumHeartRate").GetValueOrDefault() < edited.Number("AverageHeartRate").GetValueOrDefault() && edited.Number("MaximumHeartRate").HasValue && edited.Number("AverageHeartRate").HasValue) throw new ArgumentException("Maximum heart rate cannot be lower than average heart rate.");
      return entry;
    }
  }
  /// <summary>
  /// Weekly injection logic over medication dictionaries; Build and BuildSkipped write lines in the
  /// token layouts HistoryEdit edits.
  /// </summary>
  internal static class InjectionSchedule {
    private sealed class ScheduleState { public DateTime? Due; public bool Review; }
    /// <summary>
    /// Missing keys and null values both read as "".
    /// </summary>
    private static string Text(IDictionary<string,object> med,string key) { object value; return med.TryGetValue(key,out value) ? Convert.ToString(value)??"" : ""; }
    public static bool IsWeekly(IDictionary<string,object> med) {
      string classification=Text(med,"Classification"), frequency=Text(med,"Frequency");
      // PRN, continuous and as-needed medications are excluded before the weekly test.
      if (classification.IndexOf("PRN",StringComparison.OrdinalIgnoreCase)>=0 || classification.Equals("Continuous",StringComparison.OrdinalIgnoreCase) || frequency.IndexOf("Continuous",StringComparison.OrdinalIgnoreCase)>=0 || frequency.IndexOf("needed",StringComparison.OrdinalIgnoreCase)>=0) return false;
      // Weekly means a Weekly classification or an "Every 7 days" frequency, and it also needs an
      // injectable: a testosterone name, Injection form, or intramuscular or subcutaneous route.
      return (classification.Equals("Weekly",StringComparison.OrdinalIgnoreCase)||frequency.Equals("Every 7 days",StringComparison.OrdinalIgnoreCase)) && (IsTestosterone(med)||Text(med,"DosageForm").Equals("Injection",StringComparison.OrdinalIgnoreCase)||new[] {"Intramuscular","Subcutaneous"}.Contains(Text(med,"Route"),StringComparer.OrdinalIgnoreCase));
    }
    public static bool IsTestosterone(IDictionary<string,object> med) { return Text(med,"Name").StartsWith("Testosterone",StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Blank gives null; non-blank text that isn't yyyy-MM-dd throws rather than being ignored.
    /// </summary>
    public static DateTime? FirstDue(string text) { if (string.IsNullOrWhiteSpace(text)) return null; DateTime due; if (!DateTime.TryParseExact(text.Trim(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out due)) throw new ArgumentException("First injection due date must use YYYY-MM-DD."); return due.Date; }
    public static bool Matches(Record r,IDictionary<string,object> med,bool allowLegacy) {
      if (!r.Recognized || (r.Type!="Injection" && r.Type!="Testosterone")) return false;
      // An entry carrying a MedicationId matches only the same non-empty Id. An entry without one
      // matches only as a legacy Testosterone entry, when allowed and the medication's name starts
      // with Testosterone.
      string id=Text(med,"Id"); if (r.Get("MedicationId") != "") return id != "" && r.Get("MedicationId")==id; return allowLegacy && r.Type=="Testosterone" && IsTestosterone(med);
    }
    /// <summary>
    /// Replays the medication's injections and skips in time order, starting from the configured
    /// first due date.
    /// </summary>
    private static ScheduleState Evaluate(IDictionary<string,object> med,IEnumerable<Record> records,bool allowLegacy) {
      var state=new ScheduleState { Due=FirstDue(Text(med,"InjectionFirstDue")) };
      string id=Text(med,"Id");
      // At equal moments injections sort before skips, so a skip is judged against the due date
      // that injection set.
      foreach (Record r in records.Where(rec=>Matches(rec,med,allowLegacy) || (rec.Recognized && rec.Type=="InjectionSkipped" && id!="" && rec.Get("MedicationId")==id)).OrderBy(r=>r.Moment).ThenBy(r=>r.Type=="InjectionSkipped"?1:0)) {
        // Each injection resets the due date to seven days after its own date and clears any
        // review flag.
        if (r.Type!="InjectionSkipped") { state.Due=r.Moment.Date.AddDays(7); state.Review=false; }
        else if (state.Due.HasValue && r.Get("OriginallyDue")==state.Due.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)) { state.Due=FirstDue(r.Get("NextPlannedDate")); state.Review=!state.Due.HasValue; }
      }
      return state;
    }
    /// <summary>
    /// Due and NeedsReview each replay the full history; both throw if a stored date is malformed.
    /// </summary>
    public static DateTime? Due(IDictionary<string,object> med,IEnumerable<Record> records,bool allowLegacy) { return Evaluate(med,records,allowLegacy).Due; }
    public static bool NeedsReview(IDictionary<string,object> med,IEnumerable<Record> records,bool allowLegacy) { return Evaluate(med,records,allowLegacy).Review; }
    public static string BuildSkipped(IDictionary<string,object> med,DateTime when,string scheduledDue,string reason,string nextPlanned,string notes) {
      DateTime? due=FirstDue(scheduledDue), next=FirstDue(nextPlanned);
      if (string.IsNullOrWhiteSpace(Text(med,"Id")) || !due.HasValue || string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A scheduled due date and reason for skipping are required.");
      // A next planned date must fall strictly after both the skipped due date and the day the
      // skip is recorded.
      if (next.HasValue && (next.Value <= due.Value || next.Value <= when.Date)) throw new ArgumentException("Next planned date must be after the skipped due date and skip date.");
      // Tokens: date, INDIV, time, type, Id 4, name 5, due 6, reason 7, next date 8, notes 9.
      return when.ToString("yyyy-MM-dd/INDIV/HHmm/",CultureInfo.InvariantCulture)+"InjectionSkipped/"+Record.Encode(Text(med,"Id"))+"/"+Record.Encode(Text(med,"Name"))+"/"+due.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+"/"+Record.Encode(reason.Trim())+"/"+(next.HasValue?next.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):"")+"/"+Record.Encode(notes);
    }
    /// <summary>
    /// Only calendar dates are compared; the time of day is ignored.
    /// </summary>
    public static bool IsDueOnDate(IDictionary<string,object> med,IEnumerable<Record> records,bool allowLegacy,DateTime date) { DateTime? due=Due(med,records,allowLegacy); return due.HasValue && due.Value.Date==date.Date; }
    public static string Build(IDictionary<string,object> med,DateTime when,string dose,string site,string originallyDue,string notes) {
      if (string.IsNullOrWhiteSpace(dose) || string.IsNullOrWhiteSpace(site)) throw new ArgumentException("Enter the dose taken and injection site.");
      // An originally-due date on or after the injection day is refused.
      DateTime? due=FirstDue(originallyDue); if (due.HasValue && due.Value >= when.Date) throw new ArgumentException("Originally due date must be earlier than the injection date.");
      string prefix=when.ToString("yyyy-MM-dd/INDIV/HHmm/",CultureInfo.InvariantCulture);
      // Testosterone keeps dose, site, due and notes at 4–7 and appends Id and name as prefixed
      // tokens; Injection puts Id and name first, at 4 and 5.
      if (IsTestosterone(med)) return prefix+"Testosterone/"+Record.Encode(dose.Trim())+"/"+Record.Encode(site.Trim())+"/"+Record.Encode(originallyDue.Trim())+"/"+Record.Encode(notes)+"/InjectionId:"+Record.Encode(Text(med,"Id"))+"/InjectionName:"+Record.Encode(Text(med,"Name"));
      return prefix+"Injection/"+Record.Encode(Text(med,"Id"))+"/"+Record.Encode(Text(med,"Name"))+"/"+Record.Encode(dose.Trim())+"/"+Record.Encode(site.Trim())+"/"+Record.Encode(originallyDue.Trim())+"/"+Record.Encode(notes);
   }
    }
}
