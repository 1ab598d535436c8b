/*
 * Runs as an ACT plugin that reads FF14 data from two sources and turns it into named JSON events
 * for ScriptAlarmRunner.BroadcastEvent, plus TTS output. InitPlugin loads settings, sets the
 * language, hosts the WPF MainView in ACT's tab, hooks the log-line event ahead of other handlers,
 * loads the data maps and starts a 100 ms polling timer. The timer path diffs each combatant's
 * cast and buff IDs against the previous poll and broadcasts "update". The log path sends "log",
 * "pop"/"unpop", "actevent" and TTS for each live line. DeInitPlugin stops the timer, unhooks the
 * handler and stops running scripts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

using Advanced_Combat_Tracker;

namespace FF14TextReaderACT
{
    public class FF14TextReaderPlugin : IActPluginV1
    {
        /// <summary>
        /// ACT's status label. It is set here at startup, and ProcessTts updates it later through
        /// BeginInvoke.
        /// </summary>
        private Label lblStatus;
        private TabPage pluginPage;
        private MainView mainView;
        private ElementHost elementHost;
        /// <summary>
        /// Thread-pool timer. Its callbacks can overlap when a poll runs longer than the period,
        /// which is why PollCombatants guards itself with _pollLock.
        /// </summary>
        private System.Threading.Timer _pollingTimer;

        /// <summary>
        /// Called once by ACT. The order matters: settings are loaded before anything reads them,
        /// and the view exists before its dispatcher is handed on. The log hook and the timer start
        /// last, so events only flow once the UI and data maps are ready.
        /// </summary>
        public void InitPlugin(TabPage pluginScreenSpace, Label pluginStatusText)
        {
            lblStatus = pluginStatusText;
            pluginPage = pluginScreenSpace;

            // Must run before the language check and MainView construction below, since both read
            // SettingsManager.Settings.
            SettingsManager.Load();
            
            // Apply the language chosen in the settings
            Localization.CurrentLanguage = (SettingsManager.Settings.General.Language == "Japanese") ? Language.Japanese : Language.English;

            mainView = new MainView(this);
            // Gives ScriptAlarmRunner the WPF view's dispatcher, so it has a handle on the UI
            // thread that owns MainView.
            ScriptAlarmRunner.UIDispatcher = mainView.Dispatcher;
            // ElementHost lets the WPF MainView sit inside ACT's WinForms TabPage; DockStyle.Fill
            // makes it fill the tab.
            elementHost = new ElementHost { Dock = DockStyle.Fill, Child = mainView };
            mainView.LoadSettings();

            if (SettingsManager.Settings.Tts.StartBouyomiChanOnStartup)
            {
                BouyomiChanClient.TryLaunch();
            }
            
            // Removes anything already on the tab so only the hosted view remains.
            pluginPage.Controls.Clear();
            pluginPage.Controls.Add(elementHost);
            pluginPage.Text = "FF14 Text Reader";

            // The handler is attached before the data maps load, so log lines arriving in between
            // are handled before LoadDataMaps has run.
            AddOnBeforeLogLineRead();

            string locale = Localization.CurrentLanguage == Language.Japanese ? "ja" : "en";
            // Looks first under ACT's app-data folder. If that directory is missing, it falls back
            // to the same relative path under the process base directory without checking that one
            // exists.
            string dataDir = System.IO.Path.Combine(ActGlobals.oFormActMain.AppDataFolder.FullName, @"plugin\FF14TextReaderACT\data");
            if (!System.IO.Directory.Exists(dataDir))
            {
                dataDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"plugin\FF14TextReaderACT\data");
            }
            // Locale is "ja" for Japanese and "en" for any other language.
            FF14Utils.LoadDataMaps(dataDir, locale);

            // 100ms polling timer (for combatant state changes)
            _pollingTimer = new System.Threading.Timer(PollCombatants, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // The timer is created stopped and then started: first tick after 100 ms, then every
            // 100 ms.
            _pollingTimer.Change(100, 100);

            lblStatus.Text = "FF14 Text Reader Plugin Started";

            // Cleanup old versions and check for updates
            UpdateManager.CleanupOldFiles();
            // Old-file cleanup always runs; the update check runs only when enabled, and its task
            // is not awaited here.
            if (SettingsManager.Settings.General.CheckUpdateOnStartup)
            {
                UpdateManager.CheckUpdateAsync(false);
            }
        }

        /// <summary>
        /// Last snapshot per combatant ID. Each poll replaces it as a whole, so a combatant absent
        /// from one poll is forgotten. When it reappears, that first poll only records a baseline
        /// and raises no events.
        /// </summary>
        private Dictionary<uint, CombatantSnapshot> _previousState = new Dictionary<uint, CombatantSnapshot>();
        // Held by the running poll. A timer callback that finds it taken skips its tick.
        private readonly object _pollLock = new object();

        /// <summary>
        /// Per-poll copy of one combatant's cast state and the set of its non-zero buff IDs, kept
        /// for comparison on the next tick.
        /// </summary>
        private class CombatantSnapshot
        {
            public bool IsCasting;
            public uint CastBuffID;
            public HashSet<uint> Buffs = new HashSet<uint>();
        }

        /// <summary>
        /// Tears down in reverse of startup: stops polling, removes the log handler added through
        /// AddOnBeforeLogLineRead, then stops alarm scripts.
        /// </summary>
        public void DeInitPlugin()
        {
            _pollingTimer?.Dispose();
            _pollingTimer = null;

            ActGlobals.oFormActMain.BeforeLogLineRead -= OActRecorder_BeforeLogLineRead;
            ScriptAlarmRunner.StopAll();
        }

        /// <summary>
        /// Timer callback. It reads the combatant list through the dynamic repository and snapshots
        /// each real combatant. For those seen last poll it emits Change, Add and Remove events. If
        /// any event fired it broadcasts one "update" payload holding all events plus the full JSON
        /// of each changed actor. Any exception ends the tick silently.
        /// </summary>
        private void PollCombatants(object state)
        {
            // TryEnter returns false at once when a previous tick still holds the lock, so that
            // tick is dropped, not queued. The return sits outside the try, so finally only calls
            // Exit after a successful enter.
            if (!System.Threading.Monitor.TryEnter(_pollLock)) return;
            try
            {
                // The early returns here are inside the try, so the finally still releases the
                // lock.
                dynamic repo = FF14Utils.GetDataRepository();
                if (repo == null) return;

                dynamic combatants = repo.GetCombatantList();
                if (combatants == null) return;

                var jsonList = new List<string>();
                var actorList = new List<string>();
                var newState = new Dictionary<uint, CombatantSnapshot>();

                try { uint pId = repo.GetCurrentPlayerID(); } catch { }

                foreach (var c in combatants)
                {
                    if (c == null) continue;
                    string name = (string)c.Name;
                    uint id = (uint)c.ID;
                    int maxHP = (int)c.MaxHP;
                    // Combatants with no name or with MaxHP of zero or less are skipped and also
                    // left out of newState.
                    if (string.IsNullOrEmpty(name) || maxHP <= 0) continue; // Empty/dummy combatant

                    // Gather detailed status
                    uint castBuffID = (uint)c.CastBuffID;
                    // A non-zero CastBuffID counts as casting; zero means idle.
                    bool isCasting = castBuffID != 0;

                    var snapshot = new CombatantSnapshot
                    {
                        IsCasting = isCasting,
                        CastBuffID = castBuffID,
                        Buffs = new HashSet<uint>()
                    };

                    // Zero buff IDs are ignored, and repeated IDs collapse into one entry in the
                    // HashSet.
                    var networkBuffs = c.NetworkBuffs;
                    if (networkBuffs != null)
                    {
                        foreach (var b in networkBuffs)
                        {
                            if (b == null) continue;
                            uint buffID = (uint)b.BuffID;
                            if (buffID != 0)
                                snapshot.Buffs.Add(buffID);
                        }
                    }

                    // Stored before the comparison so that every counted combatant, changed or
                    // not, serves as the baseline for the next tick. A repeated ID in one list
                    // keeps the last entry.
                    newState[id] = snapshot;

                    // Compare with previous state to trigger events
                    bool stateChanged = false;
                    var events = new List<string>();

                    // Only combatants present in the previous poll are compared; a new combatant
                    // produces no events on its first tick.
                    if (_previousState.TryGetValue(id, out var old))
                    {
                        // Cast changes
                        int oldCast = old.IsCasting ? (int)old.CastBuffID : 0;
                        uint newCastVal = (uint)(isCasting ? (int)castBuffID : 0);

                        // Example: old cast 0 and new CastBuffID 1234 gives a Change event with
                        // castingId 1234; when the cast ends, a Change event with castingId 0
                        // follows.
                        if (oldCast != (int)newCastVal || old.IsCasting != isCasting)
                        {
                            stateChanged = true;
                            // JSON is assembled by hand; only double quotes in the looked-up
                            // action name are escaped.
                            events.Add($"{{" + $"\"actorId\":{id}," + $"\"type\":\"Change\",\"status\":\"CastingID\"," + $"\"castingId\":{newCastVal}," +
                                       $"\"castingName\":\"{FF14Utils.GetActionName(newCastVal).Replace("\"", "\\\"")}\",\"statusId\":0}}");
                        }

                        // Added buffs
                        foreach (var bId in snapshot.Buffs)
                        {
                            // Added buff: present now but not in the previous snapshot. Example:
                            // old {10}, new {10, 20} gives one Add event for 20.
                            if (!old.Buffs.Contains(bId))
                            {
                                stateChanged = true;
                                events.Add($"{{" + $"\"actorId\":{id}," + $"\"type\":\"Add\",\"status\":\"Status\",\"castingId\":0," + $"\"statusId\":{bId}," +
                                           $"\"statusName\":\"{FF14Utils.GetStatusName(bId).Replace("\"", "\\\"")}\"}}");
                            }
                        }

                        // Removed buffs
                        foreach (var bId in old.Buffs)
                        {
                            // Removed buff: present last poll but gone now. Example: old {10, 20},
                            // new {10} gives one Remove event for 20.
                            if (!snapshot.Buffs.Contains(bId))
                            {
                                stateChanged = true;
                                events.Add($"{{" + $"\"actorId\":{id}," + $"\"type\":\"Remove\",\"status\":\"Status\",\"castingId\":0," + $"\"statusId\":{bId}," +
                                           $"\"statusName\":\"{FF14Utils.GetStatusName(bId).Replace("\"", "\\\"")}\"}}");
                            }
                        }
                    }

                    // Events are kept only when something changed. The actor entry is keyed by the
                    // decimal ID as a JSON string, for example "4096":{...}.
                    if (stateChanged)
                    {
                        jsonList.AddRange(events);

                        // Build combatant JSON
                        string cJson = BuildActorJsonFromCombatant(c);
                        // Format as {"actorId": {...}}
                        actorList.Add($"\"{id}\":{cJson}");
                    }
                }

                // Replaced even when nothing changed, so combatants missing from this poll drop
                // out of the comparison set.
                _previousState = newState;

                // Nothing is broadcast on quiet ticks. Otherwise the payload is
                // {"update":[events],"actor":{"id":actor,...}}.
                if (jsonList.Count > 0)
                {
                    string updateArr = "[" + string.Join(",", jsonList) + "]";
                    string actorObj = "{" + string.Join(",", actorList) + "}";

                    string overlayJson = $"{{\"update\":{updateArr},\"actor\":{actorObj}}}";
                    ScriptAlarmRunner.BroadcastEvent("update", overlayJson);
                }
            }
            catch (Exception) { }
            finally { System.Threading.Monitor.Exit(_pollLock); }
        }

        /// <summary>
        /// Turns a dynamic combatant into its full JSON text through FF14Utils, used for the
        /// "actor" map in update payloads.
        /// </summary>
        private string BuildActorJsonFromCombatant(dynamic c)
        {
            // Obtain the full combatant JSON
            dynamic jsonObj = FF14Utils.GetCombatantAsObject(c);
            return FF14Utils.SerializeToJson(jsonObj);
        }

        /// <summary>
        /// Subscribes OActRecorder_BeforeLogLineRead so it runs before handlers already attached.
        /// Reflection reads the event's backing delegate field to get the current invocation list.
        /// If the field cannot be found, has no handlers, or reflection throws, this falls back to
        /// a plain subscribe at the end.
        /// </summary>
        private void AddOnBeforeLogLineRead()
        {
            try
            {
                // Attach our handler ahead of the existing ones so it is called first
                var delegateField = ActGlobals.oFormActMain.GetType().GetField("BeforeLogLineRead",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.GetField);

                if (delegateField != null)
                {
                    // GetInvocationList returns the subscribers in call order, which is kept so
                    // they can be re-added in the same order.
                    var currentDelegate = delegateField.GetValue(ActGlobals.oFormActMain) as Delegate;
                    if (currentDelegate != null)
                    {
                        // Get existing invocation list
                        var invocationList = currentDelegate.GetInvocationList();

                        // Clear existing to re-add in proper order
                        foreach (var d in invocationList)
                        {
                            // Removing every existing handler and then adding ours first makes
                            // ours run first. Re-adding the others afterwards keeps their original
                            // relative order.
                            ActGlobals.oFormActMain.BeforeLogLineRead -= (LogLineEventDelegate)d;
                        }

                        // Add ours first
                        ActGlobals.oFormActMain.BeforeLogLineRead += OActRecorder_BeforeLogLineRead;

                        // Re-add the others
                        foreach (var d in invocationList)
                        {
                            ActGlobals.oFormActMain.BeforeLogLineRead += (LogLineEventDelegate)d;
                        }
                    }
                    else
                    {
                        ActGlobals.oFormActMain.BeforeLogLineRead += OActRecorder_BeforeLogLineRead;
                    }
                }
                else
                {
                    ActGlobals.oFormActMain.BeforeLogLineRead += OActRecorder_BeforeLogLineRead;
                }
            }
            catch (Exception)
            {
                // Standard fallback
                ActGlobals.oFormActMain.BeforeLogLineRead += OActRecorder_BeforeLogLineRead;
            }
        }

        /// <summary>
        /// Log-line handler. Imported lines are ignored, so only live lines raise events. Each line
        /// goes through raw-event broadcast, actevent broadcast, TTS and then client-side alarm
        /// triggers, in that order.
        /// </summary>
        internal void OActRecorder_BeforeLogLineRead(bool isImport, LogLineEventArgs logInfo)
        {
            if (isImport) return;

            string logLine = logInfo.logLine;

            // Process raw log lines from game (00|, 03|, 04|) to send JavaScript events
            ProcessJavaScriptEvents(logLine);

            // Process selected log line types to send 'actevent' events
            ProcessJavaScriptACTEvents(logLine);

            // Original TTS trigger processing
            ProcessTts(logLine);

            // Run Client-Side Alert Scripts triggers
            ScriptAlarmRunner.ProcessLogLine(logLine);
        }

        /// <summary>
        /// Turns chat/log lines (type 00) into a "log" event and combatant add/remove lines (03/04)
        /// into "pop"/"unpop" events with one actor object. Malformed lines and parse errors are
        /// dropped silently.
        /// </summary>
        private void ProcessJavaScriptEvents(string logLine)
        {
            try
            {
                if (logLine.StartsWith("00|"))
                {
                    // Log event: 00|timestamp|logTypeHex|senderName|messageBody|...
                    string[] parts = logLine.Split('|');
                    // At least five fields are needed because the message body is at index 4;
                    // extra fields are ignored.
                    if (parts.Length >= 5)
                    {
                        string timestamp = parts[1];
                        string logTypeHex = parts[2];
                        string senderName = parts[3];
                        string messageBody = parts[4];

                        // Exclude specific log types (Damage, Heal, BuffApply, DebuffApply, BuffRemove, DebuffRemove)
                        if (IsExcludedLog(logTypeHex)) return;

                        // Escape JSON strings
                        string escapedMessage = messageBody.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
                        // Backslashes are escaped first so the backslashes added for quotes are
                        // not doubled again. In the message, CR is dropped and LF becomes \n.
                        string escapedSender = senderName.Replace("\\", "\\\\").Replace("\"", "\\\"");

                        // Example: "0839" gives logType0 = 0x08 = 8 and logType1 = 0x39 = 57. A
                        // two- or three-character code sets only logType1, from its last two
                        // characters. A parse failure leaves the values not yet parsed at zero.
                        int logType0 = 0;
                        int logType1 = 0;
                        try
                        {
                            if (logTypeHex.Length >= 4)
                            {
                                logType0 = Convert.ToInt32(logTypeHex.Substring(0, 2), 16);
                                logType1 = Convert.ToInt32(logTypeHex.Substring(logTypeHex.Length - 2, 2), 16);
                            }
                            else if (logTypeHex.Length >= 2)
                            {
                                logType1 = Convert.ToInt32(logTypeHex.Substring(logTypeHex.Length - 2, 2), 16);
                            }
                        }
                        catch { }

                        string eventJson = $"[{{\"logType0\":{logType0},\"logType1\":{logType1},\"sender\":\"{escapedSender}\",\"message\":\"{escapedMessage}\",\"timestamp\":\"{timestamp}\"}}]";
                        // The array wraps a single log object.
                        ScriptAlarmRunner.BroadcastEvent("log", eventJson);
                    }
                }
                else if (logLine.StartsWith("03|") || logLine.StartsWith("04|"))
                {
                    // AddCombatant (03) / RemoveCombatant (04)
                    string eventName = logLine.StartsWith("03|") ? "pop" : "unpop";
                    string[] parts = logLine.Split('|');
                    // At least 21 fields are required because the highest index read is 20
                    // (heading).
                    if (parts.Length >= 21)
                    {
                        try
                        {
                            // The ID is hex text; for example "10001234" becomes 268440116.
                            long actorId = Convert.ToInt64(parts[2], 16);
                            string name = parts[3];
                            int job = 0;
                            // The job field is hex; if it fails to parse, job stays 0.
                            int.TryParse(parts[4], System.Globalization.NumberStyles.HexNumber, null, out job);
                            string jobName = FF14Utils.GetJobName(job);

                            // parts[9] = NPC Name ID, parts[10] = NPC Base ID
                            string hp = parts[11];
                            // These values are inserted into the JSON unquoted, so they must
                            // already be numeric text.
                            string maxHp = parts[12];
                            string mp = parts[13];
                            string maxMp = parts[14];
                            string x = parts[17];
                            string y = parts[18];
                            string z = parts[19];
                            string heading = parts[20];

                            // Stays "[]" unless a matching live combatant is found. That lookup
                            // uses the same name and MaxHP filters as PollCombatants, and its own
                            // errors are swallowed.
                            string statusListJson = "[]";
                            try
                            {
                                dynamic repo = FF14Utils.GetDataRepository();
                                if (repo != null)
                                {
                                    dynamic combatants = repo.GetCombatantList();
                                    if (combatants != null)
                                    {
                                        foreach (var c in combatants)
                                        {
                                            if (c == null) continue;
                                            if (string.IsNullOrEmpty((string)c.Name)) continue;
                                            if ((int)c.MaxHP <= 0) continue;

                                            // Compares the repository ID, converted to uint,
                                            // against the ID parsed from the log line.
                                            if ((uint)c.ID == actorId)
                                            {
                                                statusListJson = FF14Utils.GetStatusListJson(c);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }

                            // The casting fields are fixed at idle values, because an add/remove
                            // line carries no cast data.
                            string actorJson = "{" +
                                $"\"id\":{actorId}," +
                                $"\"name\":\"{name.Replace("\"", "\\\"")}\"," +
                                $"\"castingId\":0,\"castingName\":\"none\",\"castingPercentage\":0,\"castingProgress\":0,\"castingTime\":0,\"isCasting\":false," +
                                $"\"heading\":{heading},\"hpMax\":{maxHp},\"hpCurrent\":{hp},\"mpMax\":{maxMp},\"mpCurrent\":{mp}," +
                                $"\"job\":\"{jobName}\",\"x\":{x},\"y\":{y},\"z\":{z},\"statusList\":{statusListJson}}}";

                            string arrayJson = "[" + actorJson + "]";
                            // Raises "pop" for 03 lines and "unpop" for 04 lines with a
                            // one-element actor array.
                            ScriptAlarmRunner.BroadcastEvent(eventName, arrayJson);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true when the settings exclude this log category. The category comes from
        /// characters 2–3 of the hex code; for example "0829" gives 0x29, which counts as damage.
        /// Each category matches two codes that differ by 0x80, such as 0x29 and 0xA9.
        /// </summary>
        private bool IsExcludedLog(string logTypeHex)
        {
            // Codes shorter than four characters, and missing ScriptAlarm settings, are never
            // excluded.
            if (string.IsNullOrEmpty(logTypeHex) || logTypeHex.Length < 4) return false;

            var settings = SettingsManager.Settings?.ScriptAlarm;
            if (settings == null) return false;

            try
            {
                int logType1 = Convert.ToInt32(logTypeHex.Substring(2, 2), 16);

                if (settings.ExcludeDamageLog)
                {
                    if (logType1 == 0x29 || logType1 == 0xA9) return true;
                }
                if (settings.ExcludeHealLog)
                {
                    if (logType1 == 0x2D || logType1 == 0xAD) return true;
                }
                if (settings.ExcludeBuffApplyLog)
                {
                    if (logType1 == 0x2E || logType1 == 0xAE) return true;
                }
                if (settings.ExcludeDebuffApplyLog)
                {
                    if (logType1 == 0x2F || logType1 == 0xAF) return true;
                }
                if (settings.ExcludeBuffRemoveLog)
                {
                    if (logType1 == 0x30 || logType1 == 0xB0) return true;
                }
                if (settings.ExcludeDebuffRemoveLog)
                {
                    if (logType1 == 0x31 || logType1 == 0xB1) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Names the pipe-separated fields of each numeric log type by position: index 0 is
        /// logType, index 1 is timestamp. Types not listed here, and positions past the end of an
        /// array, fall back to "field{i}".
        /// </summary>
        private static readonly Dictionary<int, string[]> ActEventFields = new Dictionary<int, string[]>
        {
            { 0, new string[] { "logType", "timestamp", "code", "name", "line" } },
            { 1, new string[] { "logType", "timestamp", "id", "name" } },
            { 2, new string[] { "logType", "timestamp", "id", "name" } },
            { 3, new string[] { "logType", "timestamp", "id", "name", "job", "level", "ownerId", "worldId", "world", "npcNameId", "npcBaseId", "currentHp", "hp", "currentMp", "mp", "unknown1", "unknown2", "x", "y", "z", "heading" } },
            { 4, new string[] { "logType", "timestamp", "id", "name", "job", "level", "owner", "unknown1", "world", "npcNameId", "npcBaseId", "currentHp", "hp", "currentMp", "mp", "unknown2", "unknown3", "x", "y", "z", "heading" } },
            { 11, new string[] { "logType", "timestamp", "partyCount", "id0", "id1", "id2", "id3", "id4", "id5", "id6", "id7", "id8", "id9", "id10", "id11", "id12", "id13", "id14", "id15", "id16", "id17", "id18", "id19", "id20", "id21", "id22", "id23" } },
            { 12, new string[] { "logType", "timestamp", "id", "job", "strength", "dexterity", "vitality", "intelligence", "mind", "piety", "attackPower", "directHit", "criticalHit", "attackMagicPotency", "healMagicPotency", "determination", "skillSpeed", "spellSpeed", "tenacity", "localFlag" } },
            { 20, new string[] { "logType", "timestamp", "sourceId", "source", "id", "name", "targetId", "target", "castTime", "x", "y", "z", "heading" } },
            { 21, new string[] { "logType", "timestamp", "sourceId", "source", "id", "name", "targetId", "target", "flags", "damage", "x", "y", "z", "heading" } },
            { 22, new string[] { "logType", "timestamp", "sourceId", "source", "id", "name", "targetId", "target", "flags", "damage", "x", "y", "z", "heading" } },
            { 23, new string[] { "logType", "timestamp", "sourceId", "source", "id", "name", "reason" } },
            { 24, new string[] { "logType", "timestamp", "id", "name", "which", "effectId", "damage", "currentHp", "maxHp", "currentMp", "maxMp", "currentTp", "maxTp", "x", "y", "z", "heading" } },
            { 25, new string[] { "logType", "timestamp", "targetId", "target", "sourceId", "source" } },
            { 26, new string[] { "logType", "timestamp", "effectId", "effect", "duration", "sourceId", "source", "targetId", "target", "count", "maxHp" } },
            { 27, new string[] { "logType", "timestamp", "targetId", "target", "unknown1", "unknown2", "unknown3", "id" } },
            { 28, new string[] { "logType", "timestamp", "operation", "waymark", "id", "name", "x", "y", "z" } },
            { 29, new string[] { "logType", "timestamp", "operation", "waymark", "id", "name", "targetId", "target" } },
            { 30, new string[] { "logType", "timestamp", "effectId", "effect", "duration", "sourceId", "source", "targetId", "target", "count" } },
            { 31, new string[] { "logType", "timestamp", "id", "data0", "data1", "data2", "data3" } },
            { 33, new string[] { "logType", "timestamp", "instance", "command", "data0", "data1", "data2", "data3" } },
            { 34, new string[] { "logType", "timestamp", "id", "name", "targetId", "target", "toggle" } },
            { 35, new string[] { "logType", "timestamp", "sourceId", "source", "targetId", "target", "id" } },
            { 36, new string[] { "logType", "timestamp", "valueHex", "bars" } },
            { 37, new string[] { "logType", "timestamp", "id", "name", "sequence", "currentHp", "maxHp", "currentMp", "maxMp", "currentTp", "maxTp", "x", "y", "z", "heading" } },
            { 38, new string[] { "logType", "timestamp", "targetId", "target", "jobLevelData", "hp", "maxHp", "mp", "maxMp", "tp", "maxTp", "x", "y", "z", "heading", "data0", "data1", "data2" } },
            { 39, new string[] { "logType", "timestamp", "id", "name", "currentHp", "maxHp", "currentMp", "maxMp", "currentTp", "maxTp", "x", "y", "z", "heading" } },
            { 40, new string[] { "logType", "timestamp", "id", "regionName", "placeName", "placeNameSub", "weather" } },
            { 41, new string[] { "logType", "timestamp", "instance", "id", "param0", "param1", "param2" } },
            { 42, new string[] { "logType", "timestamp", "targetId", "target", "jobLevelData", "hp", "maxHp", "mp", "maxMp", "tp", "maxTp", "x", "y", "z", "heading", "data0", "data1", "data2" } }
        };

        /// <summary>
        /// Converts any enabled log type into an "actevent" object whose keys come from
        /// ActEventFields. It is skipped unless NotifyActEvents is on and the type is in
        /// EnabledActEventTypesCache.
        /// </summary>
        private void ProcessJavaScriptACTEvents(string logLine)
        {
            try
            {
                var settings = SettingsManager.Settings?.ScriptAlarm;
                if (settings == null || !settings.NotifyActEvents) return;

                int firstPipe = logLine.IndexOf('|');
                // Returns when there is no pipe, or the line starts with one (an empty type).
                if (firstPipe <= 0) return;

                int logType;
                // The type prefix is parsed as decimal, so "21|..." gives 21.
                if (!int.TryParse(logLine.Substring(0, firstPipe), out logType)) return;

                // Check if this log type is selected in settings
                if (!settings.EnabledActEventTypesCache.Contains(logType)) return;

                string[] splitLine = logLine.Split('|');
                if (splitLine.Length < 2) return;

                // Build the JSON object for the "actevent" event
                var jsonBuilder = new System.Text.StringBuilder();
                jsonBuilder.Append("{");

                // Get field names for this log type if known
                string[] fields = ActEventFields.ContainsKey(logType) ? ActEventFields[logType] : null;

                // The last split element is skipped. Example: "23|t|a|b|" splits into five parts
                // and emits indices 0–3, dropping the empty piece after the trailing pipe.
                for (int i = 0; i < splitLine.Length - 1; i++)
                {
                    string key = (fields != null && i < fields.Length) ? fields[i] : $"field{i}";
                    string val = splitLine[i];

                    if (i > 0) jsonBuilder.Append(",");

                    // Special handling for timestamp field (index 1, ISO format) -> Unix epoch milliseconds
                    if (i == 1 && DateTime.TryParse(val, out var dt))
                    {
                        // A timestamp that DateTime parses becomes Unix milliseconds.
                        // DateTimeOffset(dt) applies the local offset unless dt is UTC. An
                        // unparseable timestamp falls through and is emitted as a string.
                        long timestampMs = new DateTimeOffset(dt).ToUnixTimeMilliseconds();
                        jsonBuilder.Append($"\"{key}\":{timestampMs}");
                        continue;
                    }

                    // Special handling for logType (index 0) -> numeric value
                    if (i == 0)
                    {
                        // Writes the type already parsed, so "03" is emitted as the number 3.
                        jsonBuilder.Append($"\"{key}\":{logType}");
                        continue;
                    }

                    // Escape common JSON string in value fields
                    string escapedVal = val.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
                    // Every other field is emitted as a JSON string with the same escaping as log
                    // messages.
                    jsonBuilder.Append($"\"{key}\":\"{escapedVal}\"");
                }

                jsonBuilder.Append("}");

                // Broadcast the actevent
                ScriptAlarmRunner.BroadcastEvent("actevent", jsonBuilder.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// TtsProcessor returns null when no rule matches. On a match the text is sent to
        /// BouyomiChan without awaiting, and the status label is updated through BeginInvoke
        /// because this handler may run off the UI thread.
        /// </summary>
        private void ProcessTts(string logLine)
        {
            string ttsText = TtsProcessor.GetTtsText(logLine);
            if (ttsText != null)
            {
                BouyomiChanClient.TalkAsync(ttsText, false, false);
                lblStatus.BeginInvoke(new Action(() =>
                {
                    lblStatus.Text = "TTS Match: " + ttsText;
                }));
            }
        }
    }
}
