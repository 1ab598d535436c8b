/*
 * Round-trips settings and script alarms through the config folder beside the plug-in assembly.
 * Every test calls Load first, since all share that folder and the static Settings; the first
 * deletes the folder so Load has to create defaults. Alarms go through their own
 * script_alarms.jsonc, which the tests expect SettingsManager's Save and Load to write and read as
 * well.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FF14TextReaderACT;
using Xunit;

namespace FF14TextReaderACT.Tests
{
    public class SettingsManagerTests
    {
        /// <summary>
        /// The folder where the tests expect config.jsonc and script_alarms.jsonc.
        /// </summary>
        private static readonly string ConfigDir = Path.Combine(Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location), "config");

        [Fact]
        public void FirstLoadWritesDefaultsAndFillsTheActEventFilters()
        {
            // Removing the whole folder makes Load find no file and write defaults.
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);

            SettingsManager.Load();

            Assert.True(File.Exists(Path.Combine(ConfigDir, "config.jsonc")));
            // Of the 31 default filters, only the types listed are on; the cache is sorted first
            // because its order is not fixed.
            Assert.Equal(31, SettingsManager.Settings.ScriptAlarm.ActEventFilters.Count);
            Assert.Equal(new[] { 0x03, 0x04, 0x08, 0x0C, 0x14, 0x15, 0x16, 0x17 }, SettingsManager.Settings.ScriptAlarm.EnabledActEventTypesCache.OrderBy(t => t));
        }

        [Fact]
        public void SavedValuesComeBackAfterLoad()
        {
            SettingsManager.Load();
            SettingsManager.Settings.General.Language = "English";
            SettingsManager.Settings.Tts.LocalTcpPort = 50123;
            // The test expects the filter key's leading hex, 1A, to become type 0x1A in the cache
            // rebuilt by the next Load.
            SettingsManager.Settings.ScriptAlarm.ActEventFilters["1A: NetworkBuff"] = true;
            SettingsManager.Save();

            SettingsManager.Load();

            Assert.Equal("English", SettingsManager.Settings.General.Language);
            Assert.Equal(50123, SettingsManager.Settings.Tts.LocalTcpPort);
            Assert.Contains(0x1A, SettingsManager.Settings.ScriptAlarm.EnabledActEventTypesCache);
        }

        [Fact]
        public void AlarmsComeBackInIndexOrderWithTheirFields()
        {
            SettingsManager.Load();
            // Listed out of Index order (300, 100, 200), so the reload has to restore 100, 200,
            // 300.
            SettingsManager.Settings.ScriptAlarm.Conditions = new List<ScriptAlarmCondition>
            {
                new ScriptAlarmCondition { Name = "third", Index = 300 },
                new ScriptAlarmCondition
                {
                    Name = "first", Index = 100, JsConfig = "{\"a\":1}", Location = "1,2,3,4",
                    ChildLocations = new Dictionary<string, string> { { "child", "5,6,7,8" } }
                },
                new ScriptAlarmCondition { Name = "second", Index = 200 }
            };
            SettingsManager.Save();

            SettingsManager.Load();

            var alarms = SettingsManager.Settings.ScriptAlarm.Conditions;
            Assert.Equal(new[] { "first", "second", "third" }, alarms.Select(a => a.Name));
            Assert.Equal("{\"a\":1}", alarms[0].JsConfig);
            Assert.Equal("1,2,3,4", alarms[0].Location);
            // The dictionary of child locations has to survive the JSON round trip as well as the
            // plain strings.
            Assert.Equal("5,6,7,8", alarms[0].ChildLocations["child"]);
        }

        [Fact]
        public void MissingAlarmsFileGivesAnEmptyList()
        {
            SettingsManager.Load();
            SettingsManager.Settings.ScriptAlarm.Conditions = new List<ScriptAlarmCondition> { new ScriptAlarmCondition() };
            SettingsManager.Save();
            // LoadAlarms finds no file, starts from an empty list and assigns it, replacing the
            // one alarm still in memory.
            File.Delete(Path.Combine(ConfigDir, "script_alarms.jsonc"));

            SettingsManager.Load();

            Assert.Empty(SettingsManager.Settings.ScriptAlarm.Conditions);
        }
    }
}
