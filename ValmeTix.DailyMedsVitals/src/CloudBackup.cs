using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Security; using System.Security.Cryptography; using System.Threading.Tasks; using System.Collections.Specialized;

namespace ValmeTix.DailyMedsVitals { public static class CloudBackupBuild{public const string Channel="production";}
    /// <summary>
    /// Automatic cloud synchronization is not provided; the main window only keeps this handle.
    /// </summary>
    internal sealed class FirebaseCloud{readonly Store store;public FirebaseCloud(Store s){store=s;}} }
