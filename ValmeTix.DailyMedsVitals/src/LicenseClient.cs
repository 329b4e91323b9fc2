/*
 * Keeps a license key and device instance ID and activates, validates or deactivates them with
 * form posts to a license server. State is saved to a file encrypted with DPAPI for the current
 * Windows user. Load restores it, and each async operation updates the properties and calls Save.
 * LicenseAccessPolicy then combines those properties with trial state into an access state that
 * decides whether new entries are allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace ValmeTix.DailyMedsVitals {
    internal sealed class LemonLicenseClient {
        /// <summary>
        /// Each operation name is appended to this base to form its endpoint.
        /// </summary>
        private const string BaseUrl="https://api.lemonsqueezy.com/v1/licenses/";
        /// <summary>
        /// Shared by every client instance. A request that runs past 20 seconds throws out of Post.
        /// </summary>
        private static readonly HttpClient Http=new HttpClient{Timeout=TimeSpan.FromSeconds(20)};
        private static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
        /// <summary>
        /// Stored under the user's local application data folder. Save creates the folders.
        /// </summary>
        private static string FilePath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValmeTixSoftware","DailyMedsVitalsRetail","Licensing","license.dat");}}
        public string Key{get;private set;} public string InstanceId{get;private set;} public DateTime LastValidatedUtc{get;private set;} public string Status{get;private set;}
        /// <summary>
        /// Any exception while reading or decrypting is swallowed and an empty client is returned.
        /// ValidateAsync and DeactivateAsync treat that empty client as having no stored license.
        /// </summary>
        public static LemonLicenseClient Load(){var client=new LemonLicenseClient(); try{ if(!File.Exists(FilePath)) return client;
            // The split stops at four parts, so the trailing Status keeps any newline it contains.
            // The order matches Save: key, instance, round-trip timestamp, status.
            string[] parts=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath),null,DataProtectionScope.CurrentUser)).Split(new[]{'\n'},4);
            // An unparsable timestamp leaves LastValidatedUtc at default. For an active
            // activation, the policy treats that as VerificationRequired.
            if(parts.Length!=4)return client; client.Key=parts[0]; client.InstanceId=parts[1]; DateTime utc; if(DateTime.TryParse(parts[2],null,DateTimeStyles.RoundtripKind,out utc)) client.LastValidatedUtc=utc; client.Status=parts[3];
        }catch(Exception){} return client; }
        /// <summary>
        /// Null properties join as empty text. After deactivation the file holds three newlines and
        /// a default timestamp, and Load reads those empty fields back as no activation.
        /// </summary>
        private void Save(){ Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); string values=Key+"\n"+InstanceId+"\n"+LastValidatedUtc.ToString("o")+"\n"+Status;
            byte[] protectedBytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(values),null,DataProtectionScope.CurrentUser); string temp=FilePath+".tmp"; File.WriteAllBytes(temp,protectedBytes);
            // The new bytes go fully to the .tmp file before it replaces or becomes the real file.
            if(File.Exists(FilePath))File.Replace(temp,FilePath,null); else File.Move(temp,FilePath); }
        /// <summary>
        /// Read, Dict and Str chain without throwing. In
        /// Str(Read(Dict(Read(result,"instance")),"id")), a missing or non-object "instance" gives
        /// "".
        /// </summary>
        private static object Read(Dictionary<string,object> map,string key){ object value; return map!=null && map.TryGetValue(key,out value)?value:null; }
        private static Dictionary<string,object> Dict(object value){ return value as Dictionary<string,object>; }
        private static string Str(object value){ return value==null?"":Convert.ToString(value); }
        /// <summary>
        /// The body is parsed before the status check, so a non-JSON error response reports
        /// "unreadable". A JSON error response throws with the HTTP code. Network failures
        /// propagate from PostAsync.
        /// </summary>
        private static async Task<Dictionary<string,object>> Post(string operation,Dictionary<string,string> fields){ using(FormUrlEncodedContent content=new FormUrlEncodedContent(fields))
            using(HttpResponseMessage response=await Http.PostAsync(BaseUrl+operation,content)){ string text=await response.Content.ReadAsStringAsync();
                Dictionary<string,object> result; try{result=Json.Deserialize<Dictionary<string,object>>(text);}catch(Exception){ throw new InvalidOperationException("License server returned an unreadable response.");}
                if(!response.IsSuccessStatusCode)throw new InvalidOperationException("License server rejected the request (HTTP "+(int)response.StatusCode+").");
                return result; } }
        public async Task<string> ActivateAsync(string key){ if(string.IsNullOrWhiteSpace(key))throw new ArgumentException("Enter a license key.");
            Dictionary<string,object> result=await Post("activate",new Dictionary<string,string>{{"license_key",key.Trim()},{"instance_name",Environment.MachineName}});
            // A JSON true deserializes to a bool, and Convert.ToString gives "True", hence the
            // case-insensitive match.
            if(!string.Equals(Str(Read(result,"activated")),"True",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("License activation was not accepted.");
            // These checks throw before any property changes, so the stored license stays as it
            // was.
            string instance=Str(Read(Dict(Read(result,"instance")),"id")); if(instance.Length==0)throw new InvalidOperationException("Activation succeeded but no instance ID was returned. Contact support before retrying.");
            string status=Str(Read(Dict(Read(result,"license_key")),"status")); if(!string.Equals(status,"active",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("License activated but is not active. Contact support before retrying.");
            // The trimmed key is kept, and state is saved only after every check passes.
            Key=key.Trim(); InstanceId=instance; LastValidatedUtc=DateTime.UtcNow; Status=status; Save(); return "Activation accepted. Status: "+(Status==""?"unknown":Status)+"."; }
        public async Task<string> ValidateAsync(){ if(string.IsNullOrEmpty(Key)||string.IsNullOrEmpty(InstanceId))return "No activated license is stored.";
            Dictionary<string,object> result=await Post("validate",new Dictionary<string,string>{{"license_key",Key},{"instance_id",InstanceId}});
            // A missing license_key object leaves Status as "".
            bool valid=string.Equals(Str(Read(result,"valid")),"True",StringComparison.OrdinalIgnoreCase); Status=Str(Read(Dict(Read(result,"license_key")),"status"));
            // Anything short of valid plus "active" saves Status as "invalid" and keeps the old
            // LastValidatedUtc. Evaluate then returns LicenseExpired. If Post throws, nothing is
            // changed or saved.
            if(valid && string.Equals(Status,"active",StringComparison.OrdinalIgnoreCase))LastValidatedUtc=DateTime.UtcNow; else Status="invalid"; Save();
            return valid&&string.Equals(Status,"active",StringComparison.OrdinalIgnoreCase)?"License is valid. Status: active.":"License is not valid. Status: "+Status+"."; }
        public async Task<string> DeactivateAsync(){ if(string.IsNullOrEmpty(Key)||string.IsNullOrEmpty(InstanceId))return "No activated license is stored.";
            Dictionary<string,object> result=await Post("deactivate",new Dictionary<string,string>{{"license_key",Key},{"instance_id",InstanceId}});
            // Local values are cleared and saved only when the server confirms.
            if(!string.Equals(Str(Read(result,"deactivated")),"True",StringComparison.OrdinalIgnoreCase))return "Server did not confirm deactivation; local license retained.";
            Key=null; InstanceId=null; Status=null; LastValidatedUtc=default(DateTime); Save(); return "Device deactivated. Your health records are unchanged."; }
    }
    /// <summary>
    /// Plain inputs, so the policy can be evaluated without a client or trial object.
    /// </summary>
    internal sealed class LicenseAccessSnapshot { public DateTime UtcNow,TrialEndsUtc,LastValidatedUtc; public bool ClockWarning,HasActivation; public string LicenseStatus; }
    internal static class LicenseAccessPolicy {
        public static readonly TimeSpan OfflineGrace=TimeSpan.FromHours(72);
        internal static LicenseAccessState EvaluateForApp(TrialState trial, LemonLicenseClient license, DateTime utcNow){ return Evaluate(trial,license,utcNow); }
        public static LicenseAccessState Evaluate(TrialState trial,LemonLicenseClient license,DateTime utcNow){
            return EvaluateSnapshot(new LicenseAccessSnapshot{UtcNow=utcNow,TrialEndsUtc=trial.ExpiresUtc,ClockWarning=trial.ClockWarning,HasActivation=!string.IsNullOrEmpty(license.InstanceId),LicenseStatus=license.Status,LastValidatedUtc=license.LastValidatedUtc}); }
        /// <summary>
        /// Checks run in a fixed order: clock warning, then a non-active status on an activation,
        /// then freshness of an active license, then the trial dates.
        /// </summary>
        public static LicenseAccessState EvaluateSnapshot(LicenseAccessSnapshot input){ if(input==null)throw new ArgumentNullException("input");
            if(input.ClockWarning)return LicenseAccessState.ClockWarning;
            if(input.HasActivation && !string.IsNullOrEmpty(input.LicenseStatus) && !string.Equals(input.LicenseStatus,"active",StringComparison.OrdinalIgnoreCase))return LicenseAccessState.LicenseExpired;
            if(input.HasActivation && string.Equals(input.LicenseStatus,"active",StringComparison.OrdinalIgnoreCase)){
                // Any future timestamp ends as VerificationRequired, here or through the
                // negative-age check. Example: validated at 10:00 gives Active at 10:04 and
                // OfflineGrace at 11:00. Seventy-two hours and one minute later it gives
                // VerificationRequired.
                if(input.LastValidatedUtc==default(DateTime) || input.LastValidatedUtc>input.UtcNow.AddMinutes(5))return LicenseAccessState.VerificationRequired;
                TimeSpan age=input.UtcNow-input.LastValidatedUtc; if(age<TimeSpan.Zero)return LicenseAccessState.VerificationRequired;
                if(age<=TimeSpan.FromMinutes(5))return LicenseAccessState.Active; if(age<=OfflineGrace)return LicenseAccessState.OfflineGrace; return LicenseAccessState.VerificationRequired; }
            // This is reached with no activation, or with an activation whose status is empty. At
            // exactly TrialEndsUtc the result is TrialEnded.
            return input.UtcNow<input.TrialEndsUtc?LicenseAccessState.Trial:LicenseAccessState.TrialEnded; }
        /// <summary>
        /// Only Trial, Active and OfflineGrace return true.
        /// </summary>
        public static bool WouldAllowNewEntries(LicenseAccessState state){ return state==LicenseAccessState.Trial||state==LicenseAccessState.Active||state==LicenseAccessState.OfflineGrace; }
        /// <summary>
        /// The default branch covers VerificationRequired and any other value.
        /// </summary>
        public static string Description(LicenseAccessState state){ switch(state){case LicenseAccessState.Trial:return "Trial period: evaluation available.";case LicenseAccessState.Active:return "License verified online recently (within 5 minutes).";case LicenseAccessState.OfflineGrace:return "Previously validated license: within 72-hour offline grace. Live subscription status not confirmed.";case LicenseAccessState.TrialEnded:return "Trial ended. New entries require an active license; existing records and exports remain available.";case LicenseAccessState.LicenseExpired:return "License not active. Existing records and exports remain available.";case LicenseAccessState.ClockWarning:return "System clock or trial state requires review. Records are safe.";default:return "Online license verification required. Existing records and exports remain available.";} }
    }
}
