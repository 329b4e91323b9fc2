/*
 * Small data holders. Choice pairs a key with the label shown in lists. Medication wraps a loosely
 * typed field dictionary, counts a missing "Active" entry as active, and builds a display name
 * from name, strength and bolus mode.
 */
using System;
using System.Collections.Generic;
namespace ValmeTix.DailyMedsVitals {
    internal sealed class Choice { public string Key,Label; public Choice(string key,string label){Key=key;Label=label;} public override string ToString(){return Label;}}
    internal sealed class Medication { public Dictionary<string,object> Data; public string Get(string key){return Store.Text(Data,key);} public bool Active{get{return !Data.ContainsKey("Active") || Convert.ToBoolean(Data["Active"]);}}
        public override string ToString(){ string mode=Get("Frequency").Equals("Continuous with bolus doses",StringComparison.OrdinalIgnoreCase)?" (pump bolus)":""; return Get("Name")+(Get("Strength")==""?"":" — "+Get("Strength"))+mode;} }
}
