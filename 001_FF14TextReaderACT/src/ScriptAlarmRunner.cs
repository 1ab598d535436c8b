using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FF14TextReaderACT
{
    /// <summary>
    /// Starts and stops the script alarm windows and hands events to them. Callers come from the
    /// UI thread, ACT's log thread and the polling timer's threads, so the registry is guarded and
    /// windows are only created and closed on UIDispatcher.
    /// </summary>
    public static class ScriptAlarmRunner
    {
        public static Dispatcher UIDispatcher { get; set; }

        /// <summary>
        /// Main windows of the running alarms by alarm Id. A null value marks a start that is still
        /// waiting for the UI thread, so a second start opens no second window.
        /// </summary>
        private static readonly Dictionary<string, ScriptAlarmWindow> RunningWindows = new Dictionary<string, ScriptAlarmWindow>();
        private static readonly object RunningLock = new object();

        /// <summary>
        /// Windows past their Closing event. Used only on the UI thread.
        /// </summary>
        private static readonly HashSet<ScriptAlarmWindow> ClosingWindows = new HashSet<ScriptAlarmWindow>();

        /// <summary>
        /// Windows whose page has finished its first navigation. A window checks once whether its
        /// page has the event functions, so events go only to pages whose script has run. Guarded
        /// by RunningLock.
        /// </summary>
        private static readonly HashSet<ScriptAlarmWindow> LoadedWindows = new HashSet<ScriptAlarmWindow>();

        public static bool IsRunning(string id)
        {
            lock (RunningLock)
            {
                return RunningWindows.ContainsKey(id);
            }
        }

        public static void ForceStart(ScriptAlarmCondition alarm)
        {
            lock (RunningLock)
            {
                if (RunningWindows.ContainsKey(alarm.Id)) return;
                RunningWindows[alarm.Id] = null;
            }

            RunOnUI(() =>
            {
                if (!IsRunning(alarm.Id)) return;
                var window = new ScriptAlarmWindow(alarm);
                window.Closing += (s, e) => { if (!e.Cancel) ClosingWindows.Add(window); };
                window.Closed += (s, e) =>
                {
                    ClosingWindows.Remove(window);
                    lock (RunningLock) { LoadedWindows.Remove(window); }
                };
                window.webView.NavigationCompleted += (s, e) => { lock (RunningLock) { LoadedWindows.Add(window); } };
                bool stopped;
                lock (RunningLock)
                {
                    // A stop that came while the window was being built leaves no reservation.
                    stopped = !RunningWindows.TryGetValue(alarm.Id, out var reserved) || reserved != null;
                    if (!stopped) RunningWindows[alarm.Id] = window;
                }
                if (stopped)
                {
                    // Closed rather than dropped, so its page and WebView2 are released.
                    try { window.Close(); } catch { }
                    return;
                }

                // With UseWindow off the window stays hidden, as its constructor sets, but it still
                // needs its handle for the page to load and run.
                if (alarm.UseWindow)
                {
                    window.Show();
                }
                else
                {
                    new WindowInteropHelper(window).EnsureHandle();
                }
            });
        }

        public static void ForceStop(ScriptAlarmCondition alarm)
        {
            ScriptAlarmWindow window;
            lock (RunningLock)
            {
                if (!RunningWindows.TryGetValue(alarm.Id, out window)) return;
                RunningWindows.Remove(alarm.Id);
            }
            CloseWindow(window);
        }

        public static void StopAll()
        {
            List<ScriptAlarmWindow> windows;
            lock (RunningLock)
            {
                windows = RunningWindows.Values.ToList();
                RunningWindows.Clear();
            }
            foreach (var window in windows)
            {
                CloseWindow(window);
            }
        }

        /// <summary>
        /// A "00|" line starts each enabled alarm whose start condition it meets and stops each
        /// running alarm whose end condition it meets.
        /// </summary>
        public static void ProcessLogLine(string logLine)
        {
            try
            {
                if (logLine == null || !logLine.StartsWith("00|")) return;
                string[] parts = logLine.Split('|');
                if (parts.Length < 5) return;
                string message = parts[4];

                foreach (var alarm in SettingsManager.Settings.ScriptAlarm.Conditions.ToList())
                {
                    bool running = IsRunning(alarm.Id);
                    if (!running && alarm.IsEnabled && IsConditionMet(alarm.StartCondition, message))
                    {
                        ForceStart(alarm);
                    }
                    else if (running && IsConditionMet(alarm.EndCondition, message))
                    {
                        ForceStop(alarm);
                    }
                }
            }
            catch (Exception) { }
        }

        public static void BroadcastEvent(string eventType, string json)
        {
            List<ScriptAlarmWindow> windows;
            lock (RunningLock)
            {
                windows = RunningWindows.Values.Where(w => w != null && LoadedWindows.Contains(w)).ToList();
            }
            foreach (var window in windows)
            {
                window.SendEventToJs(eventType, json);
            }
        }

        /// <summary>
        /// Each non-empty line of the condition text is looked for in the message; any one found
        /// meets it, and an empty condition is never met.
        /// </summary>
        private static bool IsConditionMet(string condition, string message)
        {
            if (string.IsNullOrEmpty(condition)) return false;
            return condition.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                            .Any(line => message.IndexOf(line, StringComparison.Ordinal) >= 0);
        }

        private static void CloseWindow(ScriptAlarmWindow window)
        {
            // A null window is a start still waiting for the UI thread; removing its reservation
            // is enough.
            if (window == null) return;
            RunOnUI(() =>
            {
                // A window that is already closing, as when its own OnClosed stops its alarm, is not
                // closed again.
                if (ClosingWindows.Contains(window)) return;
                try { window.Close(); } catch { }
            });
        }

        private static void RunOnUI(Action action)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null) return;
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
