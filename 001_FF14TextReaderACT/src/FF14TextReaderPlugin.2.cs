/*
 * Replays saved log text through the plugin's own log-line handler, pausing between lines
 * according to their timestamps scaled by a speed setting, and supplies interface strings in
 * Japanese or English. DebugManager holds one cancellation source while a replay runs: IsRunning
 * reports it, StopLogReplay cancels it, and the replay's finally block disposes and clears it,
 * then calls the completion callback whether the replay finished, was cancelled or failed.
 * Localization is static, so setting CurrentLanguage changes what every later Get call returns.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using Advanced_Combat_Tracker;
using System.Timers;

namespace FF14TextReaderACT
{
    /// <summary>
    /// Drives a timed replay of log text into the plugin, one line at a time, and lets the caller
    /// stop it part-way.
    /// </summary>
    public class DebugManager
    {
        /// <summary>
        /// Created at the start of each replay and set back to null in its finally block, so it is
        /// non-null only while a replay is in progress.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Receives every replayed line through its before-read handler, as if it had just been
        /// read.
        /// </summary>
        private readonly FF14TextReaderPlugin _plugin;

        public DebugManager(FF14TextReaderPlugin plugin)
        {
            _plugin = plugin;
        }

        public bool IsRunning => _cts != null;

        /// <summary>
        /// The speed text uses the form "xN": "x2" halves each wait, "x0.5" doubles it, "xInf"
        /// removes all waits, and text not starting with "x" keeps normal speed. onFinished runs in
        /// every outcome. Cancellation ends quietly, while any other exception still reaches the
        /// caller after onFinished has run.
        /// </summary>
        public async Task RunLogReplayAsync(string logContent, string speedMultiplier, Action onFinished)
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            try
            {
                double multiplier = 1.0;
                bool isInf = false;
                // Infinite speed is handled as a flag rather than as a number, so the wait step
                // below is skipped entirely.
                if (speedMultiplier == "xInf")
                {
                    isInf = true;
                }
                else if (speedMultiplier.StartsWith("x"))
                {
                    // TryParse sets multiplier to 0 when it fails, so it is reset here. For
                    // example, "xabc" plays at normal speed instead of dividing by zero.
                    if (!double.TryParse(speedMultiplier.Substring(1), out multiplier))
                    {
                        multiplier = 1.0;
                    }
                }

                // Blank lines are dropped, so they neither dispatch anything nor affect the
                // timing.
                string[] lines = logContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Timestamp of the latest line that moved the replay clock forward. Each wait is
                // measured from it.
                DateTime? lastTimestamp = null;

                foreach (var line in lines)
                {
                    // Checked before every line so a stop request takes effect before the next
                    // dispatch, even when no delay is pending.
                    if (token.IsCancellationRequested) break;

                    var parts = line.Split('|');
                    // The timestamp is read from the second '|'-separated field, so a line with no
                    // '|' has none and is skipped.
                    if (parts.Length < 2) continue;

                    // A line whose timestamp does not parse is stamped with the current time. It
                    // still gets dispatched and can still advance the clock.
                    if (!DateTime.TryParse(parts[1], out DateTime currentTimestamp))
                    {
                        currentTimestamp = DateTime.Now;
                    }

                    // Waits only when the timestamp moves forward. Equal or earlier timestamps are
                    // dispatched at once and do not move the clock back. Example: previous
                    // 12:00:00.000, current 12:00:01.500 and "x2" give diffMs 1500 and a delay of
                    // 750 ms.
                    if (lastTimestamp.HasValue && !isInf)
                    {
                        if (currentTimestamp > lastTimestamp.Value)
                        {
                            double diffMs = (currentTimestamp - lastTimestamp.Value).TotalMilliseconds;
                            int delay = (int)(diffMs / multiplier);
                            // Gaps of 10 ms or less after scaling are not awaited, so bursts of
                            // near-simultaneous lines go out back to back.
                            if (delay > 10)
                            {
                                // Passing the token lets StopLogReplay interrupt a long pause. The
                                // resulting OperationCanceledException is caught below.
                                await Task.Delay(delay, token);
                            }
                            lastTimestamp = currentTimestamp;
                        }
                    }
                    else if (!lastTimestamp.HasValue)
                    {
                        // Runs only for the first dispatched line. In "xInf" mode the value is set
                        // once and never used again.
                        lastTimestamp = currentTimestamp;
                    }

                    // The whole original line, timestamp field included, is wrapped together with
                    // the parsed (or substituted) timestamp.
                    var lineArgs = new LogLineEventArgs(line, 0, currentTimestamp, "", false);
                    // The handler is called directly rather than awaited, so each line is fully
                    // handled before the next line's wait begins.
                    _plugin.OActRecorder_BeforeLogLineRead(false, lineArgs);
                }
            }
            catch (OperationCanceledException) { }
            // Any other error ends the replay and is passed on to the caller, which shows it.
            catch (Exception) { throw; }
            finally
            {
                // Disposal and reset happen before the callback, so IsRunning already reads false
                // when onFinished runs.
                _cts?.Dispose();
                _cts = null;
                onFinished?.Invoke();
            }
        }

        /// <summary>
        /// Does nothing when no replay is running. Otherwise the replay stops at its next line
        /// check or interrupts its current delay.
        /// </summary>
        public void StopLogReplay()
        {
            _cts?.Cancel();
        }
    }

    /// <summary>
    /// Looks up interface text by key for the language currently selected.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Shared by all callers. Changing it affects every later Get call, but not text that has
        /// already been fetched.
        /// </summary>
        public static Language CurrentLanguage { get; set; } = Language.Japanese;

        /// <summary>
        /// Maps each key to its text per language. Every entry shown defines both Japanese and
        /// English, which the English fallback in Get depends on.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<Language, string>> Translations = new Dictionary<string, Dictionary<Language, string>>
        {
            { "Settings", new Dictionary<Language, string> { { Language.Japanese, "設定" }, { Language.English, "Settings" } } },
            { "TTS", new Dictionary<Language, string> { { Language.Japanese, "テキスト読み上げ" }, { Language.English, "TTS Rules" } } },
            { "TtsSettings", new Dictionary<Language, string> { { Language.Japanese, "テキスト読み上げ設定" }, { Language.English, "TTS Settings" } } },
            { "Log", new Dictionary<Language, string> { { Language.Japanese, "ログ" }, { Language.English, "Log" } } },
            { "About", new Dictionary<Language, string> { { Language.Japanese, "情報" }, { Language.English, "About" } } },
            { "Debug", new Dictionary<Language, string> { { Language.Japanese, "デバッグ" }, { Language.English, "Debug" } } },
            { "Version", new Dictionary<Language, string> { { Language.Japanese, "バージョン" }, { Language.English, "Version" } } },
            { "CheckUpdate", new Dictionary<Language, string> { { Language.Japanese, "いますぐチェックする" }, { Language.English, "Check now" } } },
            { "UpdateHistory", new Dictionary<Language, string> { { Language.Japanese, "更新履歴" }, { Language.English, "Update History" } } },
            { "NoHistory", new Dictionary<Language, string> { { Language.Japanese, "履歴情報はありません" }, { Language.English, "No history info" } } },
            { "CheckUpdateOnStartup", new Dictionary<Language, string> { { Language.Japanese, "起動時にバージョンチェックを行う" }, { Language.English, "Check for updates on startup" } } },
            { "VirusCheckOnDownload", new Dictionary<Language, string> { { Language.Japanese, "新バージョンをダウンロードしたらWindowsの機能でウィルスチェックを行う" }, { Language.English, "Run virus check after downloading a new version" } } },
            { "General", new Dictionary<Language, string> { { Language.Japanese, "全般" }, { Language.English, "General" } } },
            { "Language", new Dictionary<Language, string> { { Language.Japanese, "言語" }, { Language.English, "Language" } } },
            { "StartBouyomiChan", new Dictionary<Language, string> { { Language.Japanese, "起動時に棒読みちゃんを起動する" }, { Language.English, "Start BouyomiChan on startup" } } },
            { "BouyomiChanPath", new Dictionary<Language, string> { { Language.Japanese, "棒読みちゃんexeファイルの場所" }, { Language.English, "BouyomiChan .exe Path" } } },
            { "Browse", new Dictionary<Language, string> { { Language.Japanese, "参照" }, { Language.English, "Browse" } } },
            { "HttpPort", new Dictionary<Language, string> { { Language.Japanese, "ローカルTCPサーバ連携ポート" }, { Language.English, "Local TCP Port" } } },
            { "Test", new Dictionary<Language, string> { { Language.Japanese, "テスト" }, { Language.English, "Test" } } },
            { "StopTTS", new Dictionary<Language, string> { { Language.Japanese, "読み上げ強制停止" }, { Language.English, "Force Stop" } } },
            { "ConsecutiveSuppression", new Dictionary<Language, string> { { Language.Japanese, "指定回数以内の連続発言を抑止" }, { Language.English, "Suppress consecutive messages" } } },
            { "ConditionList", new Dictionary<Language, string> { { Language.Japanese, "条件一覧" }, { Language.English, "Conditions" } } },
            { "Up", new Dictionary<Language, string> { { Language.Japanese, "上へ" }, { Language.English, "Up" } } },
            { "Down", new Dictionary<Language, string> { { Language.Japanese, "下へ" }, { Language.English, "Down" } } },
            { "Add", new Dictionary<Language, string> { { Language.Japanese, "追加" }, { Language.English, "Add" } } },
            { "Remove", new Dictionary<Language, string> { { Language.Japanese, "削除" }, { Language.English, "Remove" } } },
            { "ForceStart", new Dictionary<Language, string> { { Language.Japanese, "強制開始" }, { Language.English, "Force Start" } } },
            { "ForceStop", new Dictionary<Language, string> { { Language.Japanese, "強制終了" }, { Language.English, "Force Stop" } } },
            { "ConditionName", new Dictionary<Language, string> { { Language.Japanese, "名前" }, { Language.English, "Name" } } },
            { "Save", new Dictionary<Language, string> { { Language.Japanese, "保存" }, { Language.English, "Save" } } },
            { "ChatTypes", new Dictionary<Language, string> { { Language.Japanese, "チャット種別" }, { Language.English, "Chat Types" } } },
            { "MessageConditions", new Dictionary<Language, string> { { Language.Japanese, "メッセージ条件" }, { Language.English, "Message Conditions" } } },
            { "ScriptAlarms", new Dictionary<Language, string> { { Language.Japanese, "スクリプトアラーム" }, { Language.English, "Script Alarms" } } },
            { "ScriptAlarmSettings", new Dictionary<Language, string> { { Language.Japanese, "スクリプトアラーム設定" }, { Language.English, "Script Alarm Settings" } } },
            { "ExcludeLogSettings", new Dictionary<Language, string> { { Language.Japanese, "対象外ログ設定" }, { Language.English, "Exclude Log Settings" } } },
            { "ExcludeDamageLog", new Dictionary<Language, string> { { Language.Japanese, "ダメージログを対象外にする（例：木人に18ダメージ）" }, { Language.English, "Exclude damage log (e.g. Training dummy takes 18 damage)" } } },
            { "ExcludeHealLog", new Dictionary<Language, string> { { Language.Japanese, "回復ログを対象外にする（例：Alys Verdaneは4561HP回復。）" }, { Language.English, "Exclude heal log (e.g. Alys Verdane recovers 4561 HP.)" } } },
            { "ExcludeBuffApplyLog", new Dictionary<Language, string> { { Language.Japanese, "バフの付与を対象外にする（例：Alys Verdaneに「火属性耐性上昇」の効果。）" }, { Language.English, "Exclude buff apply log (e.g. Alys Verdane gains \"Fire Resistance Up\".)" } } },
            { "ExcludeDebuffApplyLog", new Dictionary<Language, string> { { Language.Japanese, "デバフの付与を対象外にする（例：Alys Verdaneに「被ダメージ上昇」の効果。）" }, { Language.English, "Exclude debuff apply log (e.g. Alys Verdane gains \"Vulnerability Up\".)" } } },
            { "ExcludeBuffRemoveLog", new Dictionary<Language, string> { { Language.Japanese, "バフの解除を対象外にする（例：Alys Verdaneの「火属性耐性上昇」が切れた。）" }, { Language.English, "Exclude buff remove log (e.g. Alys Verdane's \"Fire Resistance Up\" expires.)" } } },
            { "ExcludeDebuffRemoveLog", new Dictionary<Language, string> { { Language.Japanese, "デバフの解除を対象外にする（例：Alys Verdaneの「被ダメージ上昇」が切れた。）" }, { Language.English, "Exclude debuff remove log (e.g. Alys Verdane's \"Vulnerability Up\" expires.)" } } },
            { "ActEventNotification", new Dictionary<Language, string> { { Language.Japanese, "ACTイベント通知" }, { Language.English, "ACT Event Notification" } } },
            { "NotifyActEvents", new Dictionary<Language, string> { { Language.Japanese, "ACTイベントを通知する" }, { Language.English, "Notify ACT events" } } },
            { "Comment", new Dictionary<Language, string> { { Language.Japanese, "コメント" }, { Language.English, "Comment" } } },
            { "RootFile", new Dictionary<Language, string> { { Language.Japanese, "ルートファイル" }, { Language.English, "Root File" } } },
            { "OpenFolder", new Dictionary<Language, string> { { Language.Japanese, "フォルダを開く" }, { Language.English, "Open Folder" } } },
            { "CopySample", new Dictionary<Language, string> { { Language.Japanese, "サンプルからコピー" }, { Language.English, "Copy Sample" } } },
            { "Window", new Dictionary<Language, string> { { Language.Japanese, "ウィンドウ" }, { Language.English, "Window" } } },
            { "UseWindow", new Dictionary<Language, string> { { Language.Japanese, "利用する" }, { Language.English, "Use Window" } } },
            { "AlwaysOnTop", new Dictionary<Language, string> { { Language.Japanese, "常に最前面に表示する" }, { Language.English, "Always on Top" } } },
            { "EnableDebug", new Dictionary<Language, string> { { Language.Japanese, "デバッグを有効にする" }, { Language.English, "Enable Debugging" } } },
            { "Background", new Dictionary<Language, string> { { Language.Japanese, "背景" }, { Language.English, "Background" } } },
            { "BgColor", new Dictionary<Language, string> { { Language.Japanese, "背景色" }, { Language.English, "BG Color" } } },
            { "Opacity", new Dictionary<Language, string> { { Language.Japanese, "透過度 (0-100)" }, { Language.English, "Opacity (0-100)" } } },
            { "StartConditionMsg", new Dictionary<Language, string> { { Language.Japanese, "開始条件（メッセージ）" }, { Language.English, "Start Condition (Msg)" } } },
            { "EndConditionMsg", new Dictionary<Language, string> { { Language.Japanese, "終了条件（メッセージ）" }, { Language.English, "End Condition (Msg)" } } },
            { "ScriptAlarmSaveNotice", new Dictionary<Language, string> { { Language.Japanese, "※保存しても実行中のスクリプトにはすぐに適用されません。\n※適用したい場合は、一度停止してから再度起動してください。" }, { Language.English, "* Changes will not be applied to running scripts immediately.\n* Please stop and restart the alarm to apply the changes." } } },
            { "Confirm", new Dictionary<Language, string> { { Language.Japanese, "確認" }, { Language.English, "Confirm" } } },
            { "DeleteConfirm", new Dictionary<Language, string> { { Language.Japanese, "この条件を削除しますか？" }, { Language.English, "Delete this condition?" } } },
            { "UnsavedConfirm", new Dictionary<Language, string> { { Language.Japanese, "変更が保存されていませんが、他の条件を選択しますか？" }, { Language.English, "Unsaved changes! Switch anyway?" } } },
            { "NameRequired", new Dictionary<Language, string> { { Language.Japanese, "条件名を入力してください" }, { Language.English, "Name is required" } } },
            { "DuplicateName", new Dictionary<Language, string> { { Language.Japanese, "同じ名前の条件が既に存在します" }, { Language.English, "Name must be unique" } } }
        };

        /// <summary>
        /// Returns the text for CurrentLanguage. If the key exists but has no text for that
        /// language, the English text is returned. An unknown key is returned unchanged, so
        /// Get("Foo") yields "Foo" and a missing translation appears as its key rather than raising
        /// an error.
        /// </summary>
        public static string Get(string key)
        {
            if (Translations.ContainsKey(key))
            {
                if (!Translations[key].ContainsKey(CurrentLanguage))
                    return Translations[key][Language.English];
                return Translations[key][CurrentLanguage];
            }
            return key;
        }
    }
}
