/*
 * Hosts a script alarm's HTML page in a WPF window through WebView2, serving local files under a
 * virtual host name instead of a real server. The constructor applies the alarm's bounds,
 * background and topmost settings, then starts WebView2 without waiting. Once WebView2 is ready it
 * is configured, given a host object and sent to the root file. From then on, every request to the
 * virtual host passes through the resource handler, which maps it to a file and injects the
 * alarm's JS config into HTML. C# reaches the page by running script that calls optional page
 * functions. A window can open child windows that run on a clone of its alarm with a fresh Id.
 * Closing a window saves its bounds, closes its children and saves all alarms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Diagnostics;
using System.Windows.Media;
using Advanced_Combat_Tracker;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FF14TextReaderACT
{
    public partial class ScriptAlarmWindow: Window
    {
        /// <summary>
        /// Settings this window renders. Location, ChildLocations and JsConfig are written back
        /// into it before ScriptAlarmManager.SaveAlarms is called.
        /// </summary>
        private readonly ScriptAlarmCondition _alarm;
        /// <summary>
        /// Null for a top-level window. Set for children, so that CallWindowMethod with an empty id
        /// reaches the parent's page.
        /// </summary>
        private readonly ScriptAlarmWindow _parentWindow = null;
        public ScriptAlarmCondition Alarm => _alarm;
        public ScriptAlarmWindow ParentWindow => _parentWindow;
        
        // パスの定数化
        private static readonly string VirtualHostName = "ff14textreader.vhn";
        /// <summary>
        /// Relative path. Every use combines it with Environment.CurrentDirectory, so where it
        /// resolves depends on the process working directory.
        /// </summary>
        private static readonly string ScriptAlarmsDir = Path.Combine("plugin", "FF14TextReaderACT", "script_alarms");

        /// <summary>
        /// Three-state cache. Null means the page has not yet been probed for the handler function;
        /// true or false is the probe's result. Nothing resets it, so a false result drops that
        /// kind of event for the rest of this window's life.
        /// </summary>
        private bool? _isOnEventAvailable;
        private bool? _isOnACTEventAvailable;
        /// <summary>
        /// Empty for the main window. A child carries the id given to CreateChildWindow, and that
        /// id decides where its bounds are stored and whether it may save JS config.
        /// </summary>
        public string WindowId { get; set; } = "";
        /// <summary>
        /// Lets only the first navigation through, which is the one started by NavigateToAlarm.
        /// Core_NavigationStarting cancels every later one.
        /// </summary>
        private bool _isFirstNavigation = true;
        
        // 子ウィンドウ管理
        private readonly Dictionary<string, ScriptAlarmWindow> _childWindows = new Dictionary<string, ScriptAlarmWindow>();

        public ScriptAlarmWindow(ScriptAlarmCondition alarm, string windowId = "", ScriptAlarmWindow parent = null)
        {
            // These fields must be set before ApplyWindowSettings runs, because ApplyLocation
            // reads both _alarm and WindowId.
            _alarm = alarm;
            _parentWindow = parent;
            WindowId = windowId;
            // Any exception from disabling visual-tree change notifications is swallowed, so
            // construction carries on.
            try { VisualDiagnostics.DisableVisualTreeChanged(); } catch { }
            InitializeComponent();
            ApplyWindowSettings();
            // Not awaited. The call returns at its first await, so the constructor finishes before
            // the browser is ready.
            InitWebView2Async();
        }

        private void ApplyWindowSettings()
        {
            // With UseWindow off, the window is still created and its page still loads; the window
            // is only hidden, so page script keeps running and receiving events.
            if (!_alarm.UseWindow)
            {
                Visibility = Visibility.Hidden;
            }
            ApplyLocation();
            ApplyBackground();
            Topmost = _alarm.AlwaysOnTop;
        }
        
        private void ApplyBackground()
        {
            // Opacity is a percentage clamped to 0..100 and then scaled to a byte alpha. For
            // example, 100 gives 255, 50 gives 127 (127.5 truncated), and -10 gives 0.
            var alpha = (int)(Math.Max(0, Math.Min(100, _alarm.Opacity)) * 2.55);
            // Only R, G and B are taken from the stored ARGB value. Its own alpha is replaced by
            // the Opacity-derived value.
            var col = System.Drawing.Color.FromArgb(_alarm.BgColorArgb);
            var mediaColor = System.Windows.Media.Color.FromArgb((byte)alpha, col.R, col.G, col.B);
            Background = new SolidColorBrush(mediaColor);
        }

        private void ApplyLocation()
        {
            string locStr = _alarm.Location;
            // A child uses its own entry in ChildLocations when one exists. Otherwise, and always
            // for the main window, the alarm's Location applies.
            if (!string.IsNullOrEmpty(WindowId) && _alarm.ChildLocations != null)
            {
                if (_alarm.ChildLocations.TryGetValue(WindowId, out var childLoc))
                {
                    locStr = childLoc;
                }
            }

            if (!string.IsNullOrEmpty(locStr))
            {
                var parts = locStr.Split(',');
                // Expects "left,top,width,height", for example "100,200,640,480". A wrong part
                // count or any unparseable part leaves the window's existing size and position
                // unchanged. double.TryParse uses the current culture.
                if (parts.Length == 4 &&
                    double.TryParse(parts[0], out var l) &&
                    double.TryParse(parts[1], out var t) &&
                    double.TryParse(parts[2], out var w) &&
                    double.TryParse(parts[3], out var h))
                {
                    Left = l; Top = t; Width = w; Height = h;
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Bounds are truncated to integers, producing the same four-part format that
            // ApplyLocation parses next time.
            string loc = string.Format("{0},{1},{2},{3}", (int)Left, (int)Top, (int)Width, (int)Height);
            if (string.IsNullOrEmpty(WindowId))
            {
                _alarm.Location = loc;
            }
            else
            {
                // Created on first use, so a child's bounds can be recorded even when the alarm
                // has no dictionary yet.
                if (_alarm.ChildLocations == null) _alarm.ChildLocations = new Dictionary<string, string>();
                _alarm.ChildLocations[WindowId] = loc;
            }

            // ToList takes a snapshot first. Each child's Closed handler removes it from
            // _childWindows, which would otherwise change the dictionary during enumeration.
            foreach (var child in _childWindows.Values.ToList())
            {
                try { child.Close(); } catch { }
            }
            _childWindows.Clear();

            // Only the main window stops the running script. Closing a child leaves the script
            // running.
            if (string.IsNullOrEmpty(WindowId) && ScriptAlarmRunner.IsRunning(_alarm.Id))
            {
                ScriptAlarmRunner.ForceStop(_alarm);
            }

            // Called after Location or ChildLocations is updated, so the new bounds are persisted.
            ScriptAlarmManager.SaveAlarms();

            // Dispose errors are ignored so that base.OnClosed still runs.
            try { webView?.Dispose(); } catch { }

            base.OnClosed(e);
        }

        /// <summary>
        /// An empty id closes this window, which through OnClosed also closes its children.
        /// Otherwise only the named child closes; an unknown id does nothing, and errors are
        /// swallowed.
        /// </summary>
        public void CloseWidget(string windowId = "")
        {
            try
            {
                if (string.IsNullOrEmpty(windowId))
                {
                    this.Close();
                }
                else
                {
                    if (_childWindows.TryGetValue(windowId, out var child))
                    {
                        child.Close();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// async void: a failed WebView2 startup is logged and shown here, and the window stays
        /// blank.
        /// </summary>
        private async void InitWebView2Async()
        {
            try
            {                               
                // Each alarm Id gets its own user data folder, so cookies and storage are kept per
                // alarm. Children get fresh Ids and therefore fresh folders.
                string userDataFolder = Path.Combine(Environment.CurrentDirectory, "plugin", "FF14TextReaderACT", "webview2_data", _alarm.Id);
                // Passing null as the browser folder selects the installed WebView2 runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                // CoreWebView2 stays null until this completes. ConfigureCoreWebView2 and
                // NavigateToAlarm both return early while it is null.
                await webView.EnsureCoreWebView2Async(env);
                // Configuration runs before navigation so the request filter and handlers are in
                // place for the very first request.
                ConfigureCoreWebView2();
                NavigateToAlarm();
            }
            catch (Exception ex)
            {
                ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT: WebView2 initialization failed.");
                MessageBox.Show("WebView2 の初期化に失敗しました:\n" + ex.Message);
            }
        }

        private void ConfigureCoreWebView2()
        {
            var core = webView.CoreWebView2;
            if (core == null) return;

            // Set Security UI
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Required for AddHostObjectToScript below. Page script reaches the object through
            // chrome.webview.hostObjects.
            core.Settings.AreHostObjectsAllowed = true;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.IsScriptEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreDevToolsEnabled = _alarm.IsDebug;

            // Set AreDefaultScriptDialogsEnabled = false to block alert(), confirm(), and prompt()
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.AddHostObjectToScript("class", new ScriptAlarmHostObject(this));
            // Only requests to the http form of the virtual host raise WebResourceRequested.
            core.AddWebResourceRequestedFilter("http://" + VirtualHostName + "/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Core_WebResourceRequested;
            // Cleared on every start, so cookies left in this alarm's profile folder from earlier
            // runs don't carry over.
            core.CookieManager.DeleteAllCookies();
            // Every frame navigation is cancelled, so the page cannot load iframes.
            core.FrameNavigationStarting += (s, e) => { e.Cancel = true; };
            core.NavigationStarting += Core_NavigationStarting;
            // Every permission the page asks for is denied.
            core.PermissionRequested += (s, e) => { e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny; };
            // Marking the request handled without supplying a new window stops window.open and
            // target links from opening anything.
            core.NewWindowRequested += (s, e) => { e.Handled = true; };
            // A transparent page lets the WPF Background brush set by ApplyBackground show
            // through.
            webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

            // Debug mode relaxes the settings above: script dialogs are re-enabled and DevTools
            // opens at start.
            if (_alarm.IsDebug)
            {
                core.Settings.AreDevToolsEnabled = true;
                core.Settings.AreDefaultScriptDialogsEnabled = true;
                core.OpenDevToolsWindow();
            }
        }

        private void Core_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (_isFirstNavigation)
            {
                _isFirstNavigation = false;
                return;
            }
            e.Cancel = true;
        }

        private void Core_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            string uriStr = e.Request.Uri;

            // This is a substring test. The prefix checks below decide how the path is actually
            // cut out.
            if (!uriStr.Contains(VirtualHostName)) return;

            string relativePath = "";
            try
            {
                // relativePath is only used to get the extension; the file path is built from
                // uriStr below. An unparseable URI gets no response, so WebView2 carries on with
                // its default handling.
                relativePath = new Uri(uriStr).AbsolutePath;
            }
            catch
            {
                return;
            }

            string extension = Path.GetExtension(relativePath).ToLower();
            if (extension == ".ico")
            {
                // Favicon requests get an empty 204 without any file lookup.
                var emptyResponse = webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 204, "No Content", "");
                e.Response = emptyResponse;
                return;
            }

            // Extensionless paths such as directory URLs get no Response at all, and neither do
            // files that don't exist. Files that fail to open get 500.
            if (!string.IsNullOrEmpty(extension))
            {
                // 仮想ホストをスキームと含めて指定し、パス変換を行う
                // 相対パスの解析を安全に行うためにダミーのスキーム付きベースURLを用意
                string prefix = "http://" + VirtualHostName + "/";
                // Holds the full URI unless one of the prefixes below matches.
                string localRelativePath = uriStr;
                
                // Uriが解析しやすいよう、ホスト部分を取り除く。
                // ただユーザーがURL直接入力などを防ぐため、ドメイン外は無視する設計
                if (uriStr.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    localRelativePath = uriStr.Substring(prefix.Length).Split('?')[0].Split('#')[0].Replace("/", "\\");
                }
                else if (uriStr.StartsWith(prefix.Replace("http:", "https:"), StringComparison.OrdinalIgnoreCase))
                {
                    localRelativePath = uriStr.Substring(prefix.Length).Split('?')[0].Split('#')[0].Replace("/", "\\");
                }
                // Names with spaces or non-ASCII characters arrive percent-encoded.
                localRelativePath = Uri.UnescapeDataString(localRelativePath);

                // The default base is script_alarms under the working directory.
                string baseDir = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, ScriptAlarmsDir));
                // A root file outside script_alarms is served from its own folder instead.
                string rootDir = Path.GetDirectoryName(Path.GetFullPath(_alarm.RootFilePath));
                // For example, a root file in C:\x\y while script_alarms lives elsewhere makes
                // C:\x\y the base, so that root file's sibling files can be served.
                if (!rootDir.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) baseDir = rootDir;
                // If localRelativePath is rooted, Path.Combine discards baseDir; such a path then
                // fails the prefix check below.
                string fullPath = Path.GetFullPath(Path.Combine(baseDir, localRelativePath));

                // After GetFullPath has resolved "..", any path that no longer begins with the
                // base directory is answered with 403 instead of being served.
                if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    e.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                    return;
                }

                if (File.Exists(fullPath))
                {
                    try
                    {
                        // An unlisted extension falls back to application/octet-stream.
                        string contentType = GetContentType(extension);
                        Stream stream;

                        // htmlファイルの場合は設定値を注入
                        if (extension == ".html")
                        {
                            string html = File.ReadAllText(fullPath, Encoding.UTF8);
                            // JsConfig is inserted as raw JavaScript source, so it has to be a
                            // valid expression, normally JSON; an empty value becomes {}. For
                            // example, {"vol":50} becomes <script ...>var config =
                            // {"vol":50};</script>.
                            string jsonConf = string.IsNullOrEmpty(_alarm.JsConfig) ? "{}" : _alarm.JsConfig;
                            string jsInject = "var config = " + jsonConf + ";";
                            string scriptTag = "<script type=\"text/javascript\">" + jsInject + "</script>";

                            // The match is case-sensitive and exact, so "<HEAD>" or "<head
                            // lang=...>" is not found, and the script is then placed before
                            // everything else. Replace affects every occurrence.
                            if (html.Contains("<head>"))
                            {
                                html = html.Replace("<head>", "<head>" + scriptTag);
                            }
                            else
                            {
                                html = scriptTag + html;
                            }
                            stream = new MemoryStream(Encoding.UTF8.GetBytes(html));
                        }
                        else
                        {
                            // The file stream is handed to the response and is not disposed here.
                            stream = File.OpenRead(fullPath);
                        }

                        // The no-cache headers make the page reread edited files on every load.
                        var response = webView.CoreWebView2.Environment.CreateWebResourceResponse(
                            stream, 200, "OK", "Content-Type: " + contentType + "\n" +
                            "Cache-Control: no-cache, no-store, must-revalidate\n" +
                            "Pragma: no-cache\n" +
                            "Expires: 0");
                        e.Response = response;
                    }
                    catch (Exception)
                    {
                        // Reading, encoding or creating the response failed. The page gets an
                        // empty 500.
                        e.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 500, "Internal Server Error", "");
                    }
                }
            }
        }

        /// <summary>
        /// ToLower makes the match case-insensitive, although callers here already pass lower-case
        /// text.
        /// </summary>
        private string GetContentType(string ext)
        {
            switch (ext.ToLower())
            {
                case ".html": return "text/html";
                case ".js": return "application/javascript";
                case ".css": return "text/css";
                case ".png": return "image/png";
                case ".jpeg":
                case ".jpg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }

        private void NavigateToAlarm()
        {
            var core = webView.CoreWebView2;
            if (core == null) return;
            // A null root path becomes an empty string. GetFullPath rejects an empty string, and
            // the catch below leaves the window blank.
            string rootFile = _alarm.RootFilePath ?? "";
            try
            {
                // Both paths use forward slashes, so the prefix comparison works and the remainder
                // can be used directly in the URL.
                string absPath = Path.GetFullPath(rootFile).Replace('\\', '/');
                string baseAbs = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, ScriptAlarmsDir)).Replace('\\', '/');

                // For example, with base ".../script_alarms", root
                // ".../script_alarms/boss/index.html" gives "boss/index.html", while root
                // "C:/x/y/page.html" gives just "page.html".
                string relPath = Path.GetFileName(absPath);
                if (absPath.StartsWith(baseAbs, StringComparison.OrdinalIgnoreCase))
                {
                    // A root file inside script_alarms becomes a path relative to it. A root file
                    // outside it is named alone, and the request handler serves it from its own
                    // folder.
                    relPath = absPath.Substring(baseAbs.Length).TrimStart('/');
                }

                string url = "http://" + VirtualHostName + "/" + relPath;
                core.Navigate(url);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// async void and callable from any thread. A call from another thread re-queues itself on
        /// the dispatcher and returns at once. Every error is swallowed.
        /// </summary>
        public async void SendEventToJs(string eventType, string jsonData)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => SendEventToJs(eventType, jsonData)));
                    return;
                }
                if (webView?.CoreWebView2 == null) return;

                // Determine whether it is ACT event or normal event
                bool isAct = eventType == "actevent";
                string funcName = isAct ? "onACTEventCS" : "onEventCS";

                if (isAct)
                {
                    if (_isOnACTEventAvailable == false) return;
                    if (_isOnACTEventAvailable == null)
                    {
                        // ExecuteScriptAsync returns the result as JSON text, so a defined
                        // function yields the string "true". If the page has not defined the
                        // function by the first event, false is cached.
                        string res = await webView.CoreWebView2.ExecuteScriptAsync("typeof " + funcName + " === 'function'");
                        _isOnACTEventAvailable = (res == "true");
                        if (_isOnACTEventAvailable == false) return;
                    }
                }
                else
                {
                    if (_isOnEventAvailable == false) return;
                    if (_isOnEventAvailable == null)
                    {
                        string res = await webView.CoreWebView2.ExecuteScriptAsync("typeof " + funcName + " === 'function'");
                        _isOnEventAvailable = (res == "true");
                        if (_isOnEventAvailable == false) return;
                    }
                }

                // The JSON is embedded in a template literal. Backslashes, backticks and "${" are
                // escaped so that JSON.parse receives the original text; a backslash in the data
                // is doubled in the source and read back as one.
                string safeJson = jsonData.Replace("\\", "\\\\").Replace("`", "\\`").Replace("${", "\\${");
                string script = funcName + "('" + eventType + "', JSON.parse(`" + safeJson + "`));";
                await webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Only the main window persists config. Calls from child windows are ignored.
        /// </summary>
        public void SaveJsConfig(string jsonText)
        {
            if (string.IsNullOrEmpty(WindowId))
            {
                _alarm.JsConfig = jsonText; ScriptAlarmManager.SaveAlarms();
            }
        }
        public void RequestJSConfig()
        {
            // Escaped for a single-quoted JS string: backslashes first, then quotes, newlines
            // turned into \n, and CR removed. The page receives the config as a string, unlike the
            // injected config object.
            string conf = (string.IsNullOrEmpty(_alarm.JsConfig) ? "{}" : _alarm.JsConfig).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "");
            try { webView?.CoreWebView2?.ExecuteScriptAsync("if(typeof onLoadJSConfig === 'function') onLoadJSConfig('" + conf + "');"); } catch { }
        }

        /// <summary>
        /// The combatant list is read and serialized on the calling thread; only the script call is
        /// queued to the dispatcher. The JSON is inserted as a JS literal argument.
        /// </summary>
        public void RequestActorList()
        {
            string json;
            try
            {
                var list = FF14Utils.GetCombatantListAsObjects();
                json = FF14Utils.SerializeToJson(list);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (webView?.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.ExecuteScriptAsync("if(typeof onReceiveActorList === 'function') onReceiveActorList(" + json + ");");
                    }
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The defaults "Unknown" and 0 survive any failure, so a player event is always sent.
        /// </summary>
        public void RequestPlayer()
        {
            string charName = "Unknown";
            string jobName = "Unknown";
            uint playerId = 0;
            try
            {
                try
                {
                    charName = Advanced_Combat_Tracker.ActGlobals.charName ?? "Unknown";
                }
                catch { }

                // The plugin list is walked dynamically. The file name is tried first as
                // pluginFile and then as PluginFile, and a failure in either leaves pPath empty.
                foreach (dynamic pluginObj in Advanced_Combat_Tracker.ActGlobals.oFormActMain.ActPlugins)
                {
                    string pPath = "";
                    try
                    {
                        pPath = pluginObj.pluginFile.Name;
                    }
                    catch { }

                    if (string.IsNullOrEmpty(pPath))
                    {
                        try
                        {
                            pPath = pluginObj.PluginFile.Name;
                        }
                        catch { }
                    }

                    // The FFXIV plugin is recognized by its file name containing FFXIV_ACT_PLUGIN,
                    // matched case-insensitively through ToUpper.
                    if (pPath.ToUpper().Contains("FFXIV_ACT_PLUGIN"))
                    {
                        var pluginInstance = pluginObj.pluginObj;
                        if (pluginInstance != null)
                        {
                            var repo = pluginInstance.DataRepository;
                            try
                            {
                                playerId = repo.GetCurrentPlayerID();
                                var combatants = repo.GetCombatantList();
                                if (combatants != null)
                                {
                                    foreach (dynamic actor in combatants)
                                    {
                                        // The player is the first combatant whose ID equals the
                                        // current player ID and that has a non-empty name and
                                        // MaxHP above zero.
                                        if (actor != null && !string.IsNullOrEmpty((string)actor.Name) && (int)actor.MaxHP > 0 && (uint)actor.ID == playerId)
                                        {
                                            string n = Convert.ToString(actor.Name);
                                            if (!string.IsNullOrEmpty(n))
                                            {
                                                charName = n;
                                            }

                                            // A numeric job is converted with GetJobName; any
                                            // other value is used as text.
                                            if (int.TryParse(actor.Job?.ToString(), out int jobInt))
                                            {
                                                jobName = FF14Utils.GetJobName(jobInt);
                                            }
                                            else
                                            {
                                                jobName = actor.Job?.ToString() ?? jobName;
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Escaped for a JSON double-quoted string, covering only backslash and double quote.
            string safeName = charName?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
            string safeJob = jobName?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";

            // For example, id 42, name X"Y and job Z give {"id": 42, "name":"X\"Y","job":"Z"}.
            string json = $"{{\"id\": {playerId}, \"name\":\"{safeName}\",\"job\":\"{safeJob}\"}}";
            // "player" is not "actevent", so this reaches the page's onEventCS.
            SendEventToJs("player", json);
        }

        /// <summary>
        /// Returns "" if the id is already open and returns the id on success. The child removes
        /// itself from _childWindows when it closes.
        /// </summary>
        public string CreateChildWindow(string childWindowId, string rootFilePath)
        {
            if (_childWindows.ContainsKey(childWindowId)) return "";

            var childAlarm = _alarm.Clone();
            // The fresh Id gives the child its own WebView2 profile folder.
            childAlarm.Id = Guid.NewGuid().ToString("N");
            
            string actualRootPath = rootFilePath;
            // A leading slash makes the path relative to script_alarms, a relative path is taken
            // from the parent's root folder, and an absolute path is kept. For example,
            // "/boss/sub.html" maps under script_alarms\boss, and "sub.html" with parent root
            // C:\a\index.html becomes C:\a\sub.html.
            if (actualRootPath.StartsWith("/") || actualRootPath.StartsWith("\\"))
            {
                string subPath = actualRootPath.TrimStart('/', '\\');
                actualRootPath = Path.Combine(Environment.CurrentDirectory, ScriptAlarmsDir, subPath);
            }
            else if (!Path.IsPathRooted(actualRootPath))
            {
                string parentFolder = Path.GetDirectoryName(_alarm.RootFilePath);
                if (!string.IsNullOrEmpty(parentFolder))
                {
                    actualRootPath = Path.Combine(parentFolder, actualRootPath);
                }
            }

            childAlarm.RootFilePath = actualRootPath;
            var childWindow = new ScriptAlarmWindow(childAlarm, childWindowId, this);
            childWindow.Closed += (s, e) => { _childWindows.Remove(childWindowId); };
            childWindow.Show();
            _childWindows[childWindowId] = childWindow;
            
            return childWindowId;
        }

        /// <summary>
        /// An empty id shows or hides this window; an unknown child id does nothing.
        /// </summary>
        public void SetChildWindowVisible(string childWindowId, bool isVisible)
        {
            if (string.IsNullOrEmpty(childWindowId))
            {
                this.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
                return;
            }
            if (_childWindows.TryGetValue(childWindowId, out var child))
            {
                child.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// With an empty id, the script goes to the parent's page, or to this page for a top-level
        /// window. A non-empty id targets only the named child. Both strings are escaped for
        /// single-quoted JS literals.
        /// </summary>
        public void CallWindowMethod(string childWindowId, string methodName, string paramText)
        {
            string safeParam = paramText?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "") ?? "";
            string safeMethod = methodName?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "") ?? "";
            string script = "if(typeof onCallWindowMethod === 'function') onCallWindowMethod('" + safeMethod + "', '" + safeParam + "');";
            try
            {
                if (string.IsNullOrEmpty(childWindowId))
                {
                    if (_parentWindow != null)
                    {
                        _parentWindow.webView?.CoreWebView2?.ExecuteScriptAsync(script);
                    }
                    else
                    {
                        webView?.CoreWebView2?.ExecuteScriptAsync(script);
                    }
                }
                else
                {
                    if (_childWindows.TryGetValue(childWindowId, out var child))
                    {
                        child.webView?.CoreWebView2?.ExecuteScriptAsync(script);
                    }
                }
            }
            catch { }
        }
    }
}
