using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Advanced_Combat_Tracker;

namespace FF14TextReaderACT
{
    /// <summary>
    /// Keeps the script alarms in their own file beside config.jsonc, since ScriptAlarmSettings
    /// leaves them out of it.
    /// </summary>
    public static class ScriptAlarmManager
    {
        private static readonly string FileName = "script_alarms.jsonc";

        private static string AlarmsPath => Path.Combine(Path.GetDirectoryName(SettingsManager.ConfigPath), FileName);

        public static void LoadAlarms()
        {
            var settings = SettingsManager.Settings.ScriptAlarm;
            try
            {
                string path = AlarmsPath;
                var alarms = new List<ScriptAlarmCondition>();
                if (File.Exists(path))
                {
                    using (var fs = new FileStream(path, FileMode.Open))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(List<ScriptAlarmCondition>));
                        alarms = (List<ScriptAlarmCondition>)serializer.ReadObject(fs) ?? alarms;
                    }
                }
                // The tab keeps list order and Index together, so the list is restored in Index
                // order.
                settings.Conditions = alarms.OrderBy(c => c.Index).ToList();
            }
            catch (Exception ex)
            {
                ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT: Load script alarms failed.");
            }
            // config.jsonc gives a null list (initializers do not run on deserialization), and the
            // tab binds to it.
            if (settings.Conditions == null) settings.Conditions = new List<ScriptAlarmCondition>();
        }

        public static void SaveAlarms()
        {
            try
            {
                string path = AlarmsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    using (var writer = JsonReaderWriterFactory.CreateJsonWriter(fs, System.Text.Encoding.UTF8, false, true, "  "))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(List<ScriptAlarmCondition>));
                        serializer.WriteObject(writer, SettingsManager.Settings.ScriptAlarm.Conditions);
                    }
                }
            }
            catch (Exception ex)
            {
                ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT: Save script alarms failed.");
            }
        }
    }
}
