/*
 * Defines the plugin's settings tree and reads and writes it as indented JSON in config.jsonc
 * inside a config folder next to the plugin. Load replaces the shared Settings instance from the
 * file, or creates and saves defaults when the file is absent. It then fills sections left null,
 * seeds ACT event filters when none exist, rebuilds the event-type cache and calls
 * ScriptAlarmManager.LoadAlarms. Save writes Settings and then calls
 * ScriptAlarmManager.SaveAlarms. The speech client and text filter read Settings on each use, so
 * they see a replaced instance at their next access. Both methods log failures to
 * ActGlobals.oFormActMain's exception log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Advanced_Combat_Tracker;

namespace FF14TextReaderACT
{
    /// <summary>
    /// DataContractJsonSerializer runs no constructors or property initializers when reading, so
    /// members absent from the file come back null or zero; Load repairs the sections it relies on.
    /// </summary>
    [DataContract]
    public class PluginSettings
    {
        [DataMember]
        public GeneralSettings General { get; set; } = new GeneralSettings();
        [DataMember]
        public TtsSettings Tts { get; set; } = new TtsSettings();
        [DataMember]
        public ScriptAlarmSettings ScriptAlarm { get; set; } = new ScriptAlarmSettings();
    }

    [DataContract]
    public class GeneralSettings
    {
        [DataMember]
        public string Language { get; set; } = "Japanese";

        [DataMember]
        public bool CheckUpdateOnStartup { get; set; } = true;

        [DataMember]
        public string LastSkippedVersion { get; set; } = "";

        [DataMember]
        public bool VirusCheckOnDownload { get; set; } = false;
    }

    [DataContract]
    public class TtsSettings
    {
        [DataMember]
        public bool StartBouyomiChanOnStartup { get; set; } = false;
        [DataMember]
        public List<TtsCondition> Conditions { get; set; } = new List<TtsCondition>();

        [DataMember]
        public string BouyomiChanPath { get; set; } = "";

        [DataMember]
        public int LocalTcpPort { get; set; } = 50001;

        /// <summary>
        /// Size of the repeat-suppression history; 0 turns suppression off and empties the history
        /// on the next non-test message.
        /// </summary>
        [DataMember]
        public int ConsecutiveSuppressionCount { get; set; } = 3;
    }

    [DataContract]
    public class TtsCondition
    {
        [DataMember]
        public bool IsEnabled { get; set; } = true;

        [DataMember]
        public string Name { get; set; } = "";

        [DataMember]
        public List<string> ChatTypes { get; set; } = new List<string>();

        [DataMember]
        public List<MessageCondition> MessageConditions { get; set; } = new List<MessageCondition>();

        /// <summary>
        /// The clone gets its own ChatTypes list and new MessageCondition objects, so editing the
        /// copy's lists or conditions leaves the original unchanged.
        /// </summary>
        public TtsCondition Clone()
        {
            var clone = (TtsCondition)this.MemberwiseClone();
            clone.ChatTypes = new List<string>(this.ChatTypes);
            clone.MessageConditions = new List<MessageCondition>();
            foreach (var mc in this.MessageConditions)
            {
                clone.MessageConditions.Add(new MessageCondition
                {
                    MatchType = mc.MatchType,
                    Text = mc.Text,
                    Operator = mc.Operator
                });
            }
            return clone;
        }
    }

    [DataContract]
    public class MessageCondition
    {
        /// <summary>
        /// TtsProcessor selects substring matching for this default and for any value it does not
        /// recognise.
        /// </summary>
        [DataMember]
        public string MatchType { get; set; } = "部分一致";

        [DataMember]
        public string Text { get; set; } = "";

        [DataMember]
        public string Operator { get; set; } = "AND";
    }

    [DataContract]
    public class ScriptAlarmSettings
    {
        /// <summary>
        /// Ignored by the serializer, so alarm conditions are not written to config.jsonc and are
        /// absent after reading; Load and Save call ScriptAlarmManager alongside this file.
        /// </summary>
        [IgnoreDataMember]
        public List<ScriptAlarmCondition> Conditions { get; set; } = new List<ScriptAlarmCondition>();

        [DataMember]
        public bool ExcludeDamageLog { get; set; } = true;

        [DataMember]
        public bool ExcludeHealLog { get; set; } = true;

        [DataMember]
        public bool ExcludeBuffApplyLog { get; set; } = true;

        [DataMember]
        public bool ExcludeDebuffApplyLog { get; set; } = true;

        [DataMember]
        public bool ExcludeBuffRemoveLog { get; set; } = true;

        [DataMember]
        public bool ExcludeDebuffRemoveLog { get; set; } = true;

        [DataMember]
        public bool NotifyActEvents { get; set; } = true;

        /// <summary>
        /// Keys are labels whose first two characters are a hex event type, such as "1A:
        /// NetworkBuff"; the value says whether that type is enabled.
        /// </summary>
        [DataMember]
        public Dictionary<string, bool> ActEventFilters { get; set; } = new Dictionary<string, bool>();

        /// <summary>
        /// Not serialized; it holds the parsed numbers of enabled event types and goes stale
        /// whenever ActEventFilters changes until RebuildActEventCache runs.
        /// </summary>
        [IgnoreDataMember]
        public HashSet<int> EnabledActEventTypesCache { get; private set; } = new HashSet<int>();

        /// <summary>
        /// The cache can be null after deserialization because initializers do not run, hence the
        /// recreation. Each enabled key adds its first two characters parsed as hex, so "1A:
        /// NetworkBuff" adds 26. Shorter keys and non-hex prefixes are skipped, and two keys
        /// sharing a prefix yield one entry.
        /// </summary>
        public void RebuildActEventCache()
        {
            if (EnabledActEventTypesCache == null)
                EnabledActEventTypesCache = new HashSet<int>();
            else
                EnabledActEventTypesCache.Clear();

            if (ActEventFilters == null) return;

            foreach (var kvp in ActEventFilters)
            {
                if (kvp.Value == true && !string.IsNullOrEmpty(kvp.Key) && kvp.Key.Length >= 2)
                {
                    string hexStr = kvp.Key.Substring(0, 2);
                    if (int.TryParse(hexStr, System.Globalization.NumberStyles.HexNumber, null, out int typeId))
                    {
                        EnabledActEventTypesCache.Add(typeId);
                    }
                }
            }
        }
    }

    [DataContract]
    public class ScriptAlarmCondition
    {
        /// <summary>
        /// Takes the first 16 of the GUID's 32 hex digits; a deserialized object keeps the Id
        /// stored in the file.
        /// </summary>
        [DataMember]
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 16);

        [DataMember]
        public string Name { get; set; } = "アラーム1";

        [DataMember]
        public string Comment { get; set; } = "";

        [DataMember]
        public string RootFilePath { get; set; } = "";

        [DataMember]
        public bool UseWindow { get; set; } = true;

        [DataMember]
        public bool AlwaysOnTop { get; set; } = true;

        [DataMember]
        public int Opacity { get; set; } = 50;

        [DataMember]
        public string StartCondition { get; set; } = "";

        [DataMember]
        public string EndCondition { get; set; } = "";

        [DataMember]
        public string Location { get; set; } = "100,401,217,515";

        [DataMember]
        public int Index { get; set; }
        
        [DataMember]
        public bool IsEnabled { get; set; }
        
        [DataMember]
        public int BgColorArgb { get; set; }
        
        [DataMember]
        public bool IsDebug { get; set; }

        [DataMember]
        public string JsConfig { get; set; } = "{}";

        [DataMember]
        public Dictionary<string, string> ChildLocations { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Shallow copy: the clone shares the ChildLocations dictionary with the original, so
        /// changing its entries affects both.
        /// </summary>
        public ScriptAlarmCondition Clone()
        {
            return (ScriptAlarmCondition)this.MemberwiseClone();
        }
    }

    public static class SettingsManager
    {
        private static readonly string FileName = "config.jsonc";
        public static PluginSettings Settings { get; private set; } = new PluginSettings();

        /// <summary>
        /// A folder named dll, in any case, is stepped out of. X\dll\plugin.dll resolves to
        /// X\config\config.jsonc, and so does X\plugin.dll.
        /// </summary>
        internal static string ConfigPath
        {
            get
            {
                string asmLoc = System.IO.Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location);
                string baseDir = asmLoc;
                if (System.IO.Path.GetFileName(asmLoc).ToLower() == "dll")
                {
                    baseDir = System.IO.Path.GetDirectoryName(asmLoc);
                }
                return System.IO.Path.Combine(baseDir, "config", FileName);
            }
        }

        public static void Load()
        {
            try
            {
                string path = ConfigPath;
                System.Console.WriteLine("[FF14TextReaderACT] Loading settings from: " + path);
                if (ActGlobals.oFormActMain != null)
                {
                    ActGlobals.oFormActMain.WriteExceptionLog(new System.Exception("Info"), "FF14TextReaderACT: Loading settings from " + path);
                }

                // If reading throws, Settings keeps its previous instance and the catch skips
                // every repair below.
                if (File.Exists(path))
                {
                    using (var fs = new FileStream(path, FileMode.Open))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(PluginSettings));
                        Settings = (PluginSettings)serializer.ReadObject(fs);
                    }
                }
                else
                {
                    // Writing the defaults out means the next Load finds a file; this Save also
                    // runs SaveAlarms before LoadAlarms below.
                    Settings = new PluginSettings();
                    Save();
                }
                
                // Fills sections that were missing or null in the file so later code can
                // dereference them.
                if (Settings.General == null) Settings.General = new GeneralSettings();
                if (Settings.Tts == null) Settings.Tts = new TtsSettings();
                if (Settings.Tts.Conditions == null) Settings.Tts.Conditions = new List<TtsCondition>();
                if (Settings.ScriptAlarm == null) Settings.ScriptAlarm = new ScriptAlarmSettings();
                if (Settings.ScriptAlarm.ActEventFilters == null) Settings.ScriptAlarm.ActEventFilters = new Dictionary<string, bool>();

                // Only an empty filter map is seeded, so the user's choices survive reloads. A
                // label is enabled when its two-character prefix is in defaultOn: "03:
                // AddCombatant" starts on and "00: LogLine" starts off.
                if (Settings.ScriptAlarm.ActEventFilters.Count == 0)
                {
                    string[] defaultOn = new string[] { "03", "04", "08", "0C", "14", "15", "16", "17" };
                    string[] allKeys = new string[]
                    {
                        "00: LogLine", "01: ChangeZone", "02: ChangePrimaryPlayer", "03: AddCombatant", "04: RemoveCombatant",
                        "08: UpdateCombatant", "0B: PartyList", "0C: PlayerStats", "14: NetworkStartsCasting", "15: NetworkAbility", 
                        "16: NetworkAOEAbility", "17: NetworkCancelAbility", "18: NetworkDoT", "19: NetworkDeath", "1A: NetworkBuff", 
                        "1B: NetworkTargetIcon (Head Marker)", "1C: NetworkRaidMarker (Floor Marker)", "1D: NetworkTargetMarker (Player Marker)", 
                        "1E: NetworkBuffRemove", "1F: NetworkGauge", "20: NetworkWorld", "21: Network6D (Actor Control)", "22: NetworkNameToggle", 
                        "23: NetworkTether", "24: LimitBreak", "25: NetworkActionSync", "26: NetworkStatusEffects", "27: NetworkUpdateHP", 
                        "28: Map", "29: SystemLogMessage", "2A: StatusList3"
                    };
                    foreach (var key in allKeys)
                    {
                        string hexCode = key.Substring(0, 2);
                        Settings.ScriptAlarm.ActEventFilters[key] = defaultOn.Contains(hexCode);
                    }
                }
                // Rebuilt after seeding so the cache reflects the filters actually in effect.
                Settings.ScriptAlarm.RebuildActEventCache();

                ScriptAlarmManager.LoadAlarms();
            }
            catch (Exception ex)
            {
                if (ActGlobals.oFormActMain != null)
                {
                    ActGlobals.oFormActMain.WriteExceptionLog(ex, "FF14TextReaderACT: Load settings failed.");
                }
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, and the writer indents with two spaces. A
        /// missing config directory is created first. SaveAlarms runs inside the same try, so a
        /// failed settings write skips it.
        /// </summary>
        public static void Save()
        {
            try
            {
                string path = ConfigPath;
                if (ActGlobals.oFormActMain != null)
                {
                    ActGlobals.oFormActMain.WriteExceptionLog(new System.Exception("Info"), "FF14TextReaderACT: Saving settings to " + path);
                }
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (var fs = new FileStream(path, FileMode.Create))
                {
                    using (var writer = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonWriter(fs, System.Text.Encoding.UTF8, false, true, "  "))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(PluginSettings));
                        serializer.WriteObject(writer, Settings);
                    }
                }
                ScriptAlarmManager.SaveAlarms();
            }
            catch (Exception ex)
            {
                if (ActGlobals.oFormActMain != null)
                {
                    ActGlobals.oFormActMain.WriteExceptionLog(ex, "FF14TextReaderACT: Save settings failed.");
                }
            }
        }
    }
}
