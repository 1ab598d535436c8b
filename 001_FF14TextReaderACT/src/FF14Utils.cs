/*
 * Turns live combatant data from the ACT FFXIV plugin into plain dictionaries and JSON text. It
 * finds the plugin among ACT's loaded plugins, reaches its DataRepository through dynamic calls,
 * and reads combatants and their buffs from it. Action and status names come from tab-separated
 * files loaded by LoadDataMaps. The plugin's buff resource dictionary is a fallback for status
 * names. Until LoadDataMaps runs, the maps are empty, so nonzero action IDs resolve to "unknown".
 * The nested dictionaries and lists built here are turned into JSON text by SerializeToJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FF14TextReaderACT
{
    public static class FF14Utils
    {
        /// <summary>
        /// Each call to LoadDataMaps replaces both maps whole rather than merging into them.
        /// </summary>
        private static Dictionary<uint, string> _actionMap = new Dictionary<uint, string>();
        private static Dictionary<uint, string> _statusMap = new Dictionary<uint, string>();

        public enum JobIDs
        {
            Unknown = -1, ADV = 0, GLA = 1, PUG = 2, MRD = 3, LNC = 4, ARC = 5, CNJ = 6, THM = 7, CRP = 8, BSM = 9, ARM = 10, GSM = 11, LTW = 12, WVR = 13, ALC = 14, CUL = 15, MIN = 16, BOT = 17, FSH = 18,
            PLD = 19, MNK = 20, WAR = 21, DRG = 22, BRD = 23, WHM = 24, BLM = 25, ACN = 26, SMN = 27, SCH = 28, ROG = 29, NIN = 30, MCH = 31, DRK = 32, AST = 33, SAM = 34, RDM = 35, BLU = 36,
            GNB = 37, DNC = 38, RPR = 39, SGE = 40, VPR = 41, PCT = 42
        }

        /// <summary>
        /// Example: 24 gives "WHM" and 99 gives "Unknown"; -1 is defined as Unknown, so it also
        /// yields "Unknown".
        /// </summary>
        public static string GetJobName(int jobId)
        {
            return Enum.IsDefined(typeof(JobIDs), jobId) ? ((JobIDs)jobId).ToString() : "Unknown";
        }

        /// <summary>
        /// Matches on the upper-cased file name, so case doesn't matter, and returns the first
        /// match. Any exception while walking ACT's plugin list is swallowed and gives null.
        /// </summary>
        public static object GetFFXIVPlugin()
        {
            try
            {
                foreach (var plugin in Advanced_Combat_Tracker.ActGlobals.oFormActMain.ActPlugins)
                {
                    if (plugin.pluginFile.Name.ToUpper().Contains("FFXIV_ACT_PLUGIN"))
                    {
                        return plugin.pluginObj;
                    }
                }
            }
            catch { }
            return null;
        }

        public static object GetDataRepository()
        {
            var ffxivPlugin = GetFFXIVPlugin();
            if (ffxivPlugin == null) return null;

            // Bound at runtime, so a missing member throws here; the callers GetBuffDictionary and
            // GetCombatantListAsObjects catch that.
            return ((dynamic)ffxivPlugin).DataRepository;
        }

        public static void LoadDataMaps(string dataDir, string languageCode)
        {
            _actionMap = LoadTsvMap(System.IO.Path.Combine(dataDir, $"Action.{languageCode}.tsv"));
            _statusMap = LoadTsvMap(System.IO.Path.Combine(dataDir, $"Status.{languageCode}.tsv"));
        }

        private static Dictionary<uint, string> LoadTsvMap(string path)
        {
            var map = new Dictionary<uint, string>();
            // A missing file yields an empty map, so every lookup against it falls through to
            // "unknown".
            if (!System.IO.File.Exists(path)) return map;

            // The file is read whole before parsing, so a read failure leaves the map empty rather
            // than partly filled.
            try
            {
                var lines = System.IO.File.ReadAllLines(path, Encoding.UTF8);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split('\t');
                    // Rows whose first column isn't a uint, such as a header, are skipped and
                    // extra columns are ignored. If an ID repeats, its last row wins. Example:
                    // "7\tAttack\tx" stores 7 → "Attack".
                    if (parts.Length >= 2 && uint.TryParse(parts[0], out uint key))
                    {
                        map[key] = parts[1];
                    }
                }
            }
            catch (Exception) { }
            return map;
        }

        public static string GetActionName(uint id)
        {
            // ID 0 is reported as "none", kept apart from an unmapped ID.
            if (id == 0) return "none";
            return _actionMap.TryGetValue(id, out var name) ? name : "unknown";
        }

        public static string GetStatusName(uint id)
        {
            if (id == 0) return "none";
            return _statusMap.TryGetValue(id, out var name) ? name : "unknown";
        }

        /// <summary>
        /// Only a found dictionary is cached; a null result is not stored, so the lookup is tried
        /// again on the next call.
        /// </summary>
        private static System.Collections.IDictionary _buffDict = null;
        public static System.Collections.IDictionary GetBuffDictionary()
        {
            if (_buffDict != null) return _buffDict;

            try
            {
                dynamic repo = GetDataRepository();
                if (repo == null) return null;

                // Looks up the enum by type name in the plugin's own assembly. Enum.Parse throws
                // if "BuffList_JP" is not a member, and the catch turns that into null.
                Type type = ((object)repo).GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == "ResourceType");
                if (type != null)
                {
                    dynamic buffEnumValue = Enum.Parse(type, "BuffList_JP");
                    _buffDict = repo.GetResourceDictionary(buffEnumValue) as System.Collections.IDictionary;
                    return _buffDict;
                }
            }
            catch (Exception) { }
            return null;
        }

        public static List<Dictionary<string, object>> GetStatusListAsObjects(object combatant)
        {
            var list = new List<Dictionary<string, object>>();
            // Any failure ends the loop, and the buffs gathered so far are returned.
            try
            {
                dynamic receivedBuffs = ((dynamic)combatant).NetworkBuffs;
                if (receivedBuffs == null) return list;

                var buffMap = GetBuffDictionary();

                foreach (dynamic buff in receivedBuffs)
                {
                    uint id = buff.BuffID;
                    if (id != 0)
                    {
                        string name = GetStatusName(id);
                        // The fallback runs only when the TSV map lacks the ID. The key passed is
                        // a boxed uint, so it matches only if the dictionary's keys are uint too.
                        if (name == "unknown" && buffMap != null && buffMap.Contains(id))
                        {
                            name = buffMap[id]?.ToString() ?? "unknown";
                        }

                        float fullDuration = buff.Duration;
                        DateTime timestamp = buff.Timestamp;
                        
                        // Remaining time is the apply time plus the duration, minus now, clamped
                        // to between 0 and the full duration. Example: a 30 s buff applied 12 s
                        // ago gives 18; one applied 40 s ago gives 0.
                        double remaining = (timestamp.AddSeconds(fullDuration) - DateTime.Now).TotalSeconds;
                        remaining = Math.Max(0, Math.Min(remaining, fullDuration));

                        list.Add(new Dictionary<string, object>
                        {
                            { "id", id },
                            { "name", name },
                            { "duration", (float)remaining },
                            { "fullDuration", fullDuration },
                            { "stack", (uint)buff.BuffExtra }
                        });
                    }
                }
            }
            catch (Exception) { }
            return list;
        }

        public static string GetStatusListJson(object combatant)
        {
            var list = GetStatusListAsObjects(combatant);
            var items = new List<string>();
            // The JSON is built by hand and leaves out fullDuration. The invariant culture keeps
            // the decimal point a dot, as in 12.5, whatever the machine's locale.
            foreach (dynamic buff in list)
            {
                string durStr = ((float)buff["duration"]).ToString(System.Globalization.CultureInfo.InvariantCulture);
                items.Add("{" +
                    $"\"id\":{buff["id"]}," +
                    $"\"name\":\"{buff["name"].ToString().Replace("\"", "\\\"")}\"," +
                    "\"duration\":" + durStr + "," +
                    $"\"stack\":{buff["stack"]}" +
                    "}");
            }
            return "[" + string.Join(",", items) + "]";
        }

        public static Dictionary<string, object> GetCombatantAsObject(dynamic c)
        {
            // This method has no try block, so a failing dynamic cast propagates to the caller.
            uint id = (uint)c.ID;
            string name = (string)c.Name;
            int jobId = (int)c.Job;
            string jobName = GetJobName(jobId);

            uint castingId = (uint)c.CastBuffID;
            bool isCasting = castingId != 0;
            // Cast times are read only while a cast is in progress. Example: 1.2 of 3.0 seconds
            // gives castPct 40.
            float castDurMax = isCasting ? (float)c.CastDurationMax : 0;
            float castDurCurrent = isCasting ? (float)c.CastDurationCurrent : 0;
            float castPct = castDurMax > 0 ? (castDurCurrent / castDurMax) * 100f : 0;

            var obj = new Dictionary<string, object>
            {
                { "id", id },
                { "name", name },
                { "castingId", castingId },
                { "castingName", GetActionName(castingId) },
                { "castingPercentage", castPct },
                { "castingProgress", castDurCurrent },
                { "castingTime", castDurMax },
                { "isCasting", isCasting },
                { "heading", (float)c.Heading },
                { "hpMax", (int)c.MaxHP },
                { "hpCurrent", (int)c.CurrentHP },
                { "mpMax", (int)c.MaxMP },
                { "mpCurrent", (int)c.CurrentMP },
                { "job", jobName },
                { "x", (float)c.PosX },
                { "y", (float)c.PosY },
                { "z", (float)c.PosZ }
            };

            obj.Add("statusList", GetStatusListAsObjects(c));

            return obj;
        }

        public static List<Dictionary<string, object>> GetCombatantListAsObjects()
        {
            var list = new List<Dictionary<string, object>>();
            // Any exception stops the scan and returns the combatants collected so far.
            try
            {
                var repo = GetDataRepository();
                if (repo == null) return list;

                var combatantList = ((dynamic)repo).GetCombatantList();
                if (combatantList == null) return list;

                foreach (var c in combatantList)
                {
                    if (c != null)
                    {
                        string name = (string)c.Name;
                        int maxHp = (int)c.MaxHP;

                        // Entries with no name or zero max HP are skipped.
                        if (!string.IsNullOrEmpty(name) && maxHp > 0)
                        {
                            list.Add(GetCombatantAsObject(c));
                        }
                    }
                }
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>
        /// Recursive, so nested dictionaries and lists become nested JSON objects and arrays.
        /// </summary>
        public static string SerializeToJson(object obj)
        {
            if (obj == null) return "null";
            
            // Strings must be handled before the IEnumerable case, since a string is itself
            // enumerable and would otherwise come out as an array of characters.
            if (obj is string s) return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";
            if (obj is float f) return f.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (obj is double d) return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (obj is bool b) return b ? "true" : "false";
            // Other numeric types, such as decimal, are not listed here and fall through to the
            // quoted ToString at the end.
            if (obj is int || obj is uint || obj is long || obj is byte || obj is short) return obj.ToString();

            // Dictionaries are checked before IEnumerable because they are also enumerable.
            // Without that order they would be written as arrays of entries, and keys would be
            // written through their ToString.
            if (obj is System.Collections.IDictionary dict)
            {
                var sb = new StringBuilder();
                sb.Append("{");
                bool first = true;
                foreach (System.Collections.DictionaryEntry kv in dict)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append($"\"{kv.Key}\":{SerializeToJson(kv.Value)}");
                }
                sb.Append("}");
                return sb.ToString();
            }

            if (obj is System.Collections.IEnumerable enumObj)
            {
                var sb = new StringBuilder();
                sb.Append("[");
                bool first = true;
                foreach (var item in enumObj)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append(SerializeToJson(item));
                }
                sb.Append("]");
                return sb.ToString();
            }

            // Any other type is written as a quoted string from its ToString.
            return "\"" + obj.ToString().Replace("\"", "\\\"") + "\"";
        }
    }
}
