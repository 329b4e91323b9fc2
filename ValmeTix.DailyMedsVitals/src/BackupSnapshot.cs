/*
 * Plain data holder: history lines, medication and audit entries as key/value maps, and one
 * settings map.
 */
using System.Collections.Generic;

namespace ValmeTix.DailyMedsVitals
{
    public sealed class BackupSnapshot
    {
        public string[] History;
        public Dictionary<string, object>[] Medications;
        public Dictionary<string, object>[] Audit;
        public Dictionary<string, object> Settings;
    }
}
