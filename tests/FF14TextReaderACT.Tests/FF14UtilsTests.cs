using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Advanced_Combat_Tracker;
using FF14TextReaderACT;
using FFXIV_ACT_Plugin;
using Xunit;

namespace FF14TextReaderACT.Tests
{
    public class FF14UtilsTests
    {
        /// <summary>
        /// One game-reading stand-in registered in ACT's plug-in list for all tests, since FF14Utils
        /// keeps the first resource dictionary it gets.
        /// </summary>
        private static readonly Lazy<DataRepository> Repository = new Lazy<DataRepository>(() =>
        {
            // The ACT main form may already exist from another test class, so one is made only
            // when none is set.
            if (ActGlobals.oFormActMain == null) ActGlobals.oFormActMain = new FormActMain();
            var plugin = new FFXIV_ACT_Plugin.FFXIV_ACT_Plugin();
            // FileInfo does not check the disk, so the named DLL need not exist; only the entry's
            // object matters.
            ActGlobals.oFormActMain.ActPlugins.Add(new ActPluginData { pluginFile = new FileInfo("FFXIV_ACT_Plugin.dll"), pluginObj = plugin });
            return plugin.DataRepository;
        });

        private static void LoadMaps(string actions, string statuses)
        {
            // A new Guid per call keeps folders from separate loads apart.
            string dir = Path.Combine(Path.GetTempPath(), "ff14utils_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Named with the same language code, en, that is passed to LoadDataMaps below.
            File.WriteAllText(Path.Combine(dir, "Action.en.tsv"), actions);
            File.WriteAllText(Path.Combine(dir, "Status.en.tsv"), statuses);
            FF14Utils.LoadDataMaps(dir, "en");
            // The folder is gone before any lookup, so the assertions rely on LoadDataMaps having
            // read both files into memory.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SerializeToJsonWritesNestedValuesInvariantly()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German formats 1.5 as "1,5", so this culture shows whether the writer formats
            // numbers with the current culture or invariantly.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var value = new Dictionary<string, object>
                {
                    { "list", new List<object> { 1.5f, true, new Dictionary<string, object> { { "n", 2 } } } },
                    { "text", "a\"b\\c\nd" },
                    { "off", false }
                };

                // The float 1.5 must come out as 1.5, booleans in lower case, the nested
                // dictionary as an object, and the quote, backslash and newline escaped as \", \\
                // and \n.
                Assert.Equal("{\"list\":[1.5,true,{\"n\":2}],\"text\":\"a\\\"b\\\\c\\nd\",\"off\":false}", FF14Utils.SerializeToJson(value));
            }
            finally
            {
                // The culture is put back even when the assertion fails, so later tests on this
                // thread keep their formatting.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GetJobNameNamesKnownIdsOnly()
        {
            // Id 19 is named; an id without a name gives "Unknown" with a capital, unlike the
            // lower-case "unknown" of the action and status maps.
            Assert.Equal("PLD", FF14Utils.GetJobName(19));
            Assert.Equal("Unknown", FF14Utils.GetJobName(99));
        }

        [Fact]
        public void DataMapsNameActionsAndStatuses()
        {
            // Only "7\tAttack" is a usable row: "bad line" has no tab and "x" is not a number, and
            // loading must get past both.
            LoadMaps("7\tAttack\nbad line\nx\tNope\n", "50\tRegen\n");

            // Id 0 gives "none" although the map holds no 0, while a missing id such as 8 gives
            // "unknown".
            Assert.Equal("none", FF14Utils.GetActionName(0));
            Assert.Equal("Attack", FF14Utils.GetActionName(7));
            Assert.Equal("unknown", FF14Utils.GetActionName(8));
            Assert.Equal("Regen", FF14Utils.GetStatusName(50));
            Assert.Equal("unknown", FF14Utils.GetStatusName(51));
        }

        [Fact]
        public void StatusListClampsDurationAndNamesFromMapThenResources()
        {
            LoadMaps("", "50\tRegen\n");
            var repo = Repository.Value;
            // 77 is only in the plug-in's resource names, 50 only in the status map and 88 in
            // neither, so the three buffs test each naming path.
            repo.BuffNames[77] = "Haste";
            var now = DateTime.Now;
            // Remaining time is derived from Timestamp and Duration: 50 started 12 s ago with 30 s
            // gives 18, 77 started 40 s ago gives -10 clamped to 0, and 88 starting 100 s ahead
            // gives 110 clamped to its 10 s duration.
            var combatant = new Combatant
            {
                NetworkBuffs = new List<Buff>
                {
                    new Buff { BuffID = 50, Duration = 30, Timestamp = now.AddSeconds(-12), BuffExtra = 2 },
                    new Buff { BuffID = 77, Duration = 30, Timestamp = now.AddSeconds(-40) },
                    new Buff { BuffID = 88, Duration = 10, Timestamp = now.AddSeconds(100) }
                }
            };

            string json = FF14Utils.GetStatusListJson(combatant);

            // The pattern fixes key order and allows only digits and dots in durations, so a comma
            // decimal or a minus sign would drop a match and fail the count.
            var items = Regex.Matches(json, "\\{\"id\":(\\d+),\"name\":\"([^\"]*)\",\"duration\":([0-9.]+),\"stack\":(\\d+)\\}").Cast<Match>().ToList();
            Assert.Equal(3, items.Count);
            Assert.Equal("Regen", items[0].Groups[2].Value);
            // The range leaves room for the time that passes between taking now and building the
            // JSON, which shortens the 18 s slightly.
            Assert.InRange(double.Parse(items[0].Groups[3].Value, CultureInfo.InvariantCulture), 17, 18.1);
            // The stack count comes from BuffExtra.
            Assert.Equal("2", items[0].Groups[4].Value);
            Assert.Equal("Haste", items[1].Groups[2].Value);
            Assert.Equal("0", items[1].Groups[3].Value);
            Assert.Equal("unknown", items[2].Groups[2].Value);
            Assert.Equal("10", items[2].Groups[3].Value);
        }

        [Fact]
        public void CombatantListLeavesOutUnnamedAndZeroHp()
        {
            // The shared repository's list is replaced, so only these three combatants are seen.
            Repository.Value.Combatants = new List<Combatant>
            {
                new Combatant { ID = 1, Name = "Alys", Job = 19, MaxHP = 100, CurrentHP = 50 },
                new Combatant { ID = 2, Name = "", MaxHP = 100 },
                new Combatant { ID = 3, Name = "Dummy", MaxHP = 0 }
            };

            var list = FF14Utils.GetCombatantListAsObjects();

            Assert.Single(list);
            Assert.Equal("Alys", list[0]["name"]);
            // Entries are dictionaries keyed by field name, and the job is given by name, 19
            // becoming "PLD" as in GetJobName.
            Assert.Equal("PLD", list[0]["job"]);
        }
    }
}
