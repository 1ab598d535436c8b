/*
 * Keeps the plugin's code current and its dependencies loadable inside the ACT host process.
 * AssemblyResolver, once initialized, answers failed assembly loads from the plugin folder and its
 * bin and architecture subfolders. UpdateManager compares a remote version string with the running
 * assembly's version and offers an update through a tray slider. Accepting downloads a zip,
 * optionally scans it with the Defender command-line scanner, and backs up the plugin folder. It
 * then copies the files selected by the package's autoUpdateFile.txt patterns and asks ACT to
 * restart. Replaced files are renamed to ".update_old", and CleanupOldFiles later deletes those
 * that are a day old or more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows;
using Advanced_Combat_Tracker;

namespace FF14TextReaderACT
{
    public static class AssemblyResolver
    {
        /// <summary>
        /// Probe folders in the order they are searched; filled only by Initialize and only when
        /// the given folder exists.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> Directories = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Guards against adding the folders twice and subscribing the resolve handler more than
        /// once.
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// プラグイン起動時に一度だけ呼び出し、解決対象のフォルダと
        /// 解決を担当するイベントハンドラを登録します。
        /// </summary>
        public static void Initialize(string pluginDir)
        {
            // Repeat calls are ignored, even if they pass a different folder.
            if (isInitialized) return;

            // プラグインディレクトリおよびそのサブディレクトリ(bin, x64, x86等)を登録
            if (!string.IsNullOrEmpty(pluginDir) && Directory.Exists(pluginDir))
            {
                Directories.Add(pluginDir);
                Directories.Add(Path.Combine(pluginDir, "bin"));
                
                // 64bit / 32bit の判定
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                Directories.Add(Path.Combine(pluginDir, arch));
            }

            // The handler is registered even when the folder was missing, in which case it can
            // only return already-loaded assemblies.
            AppDomain.CurrentDomain.AssemblyResolve += CustomAssemblyResolve;
            isInitialized = true;
        }

        /// <summary>
        /// Runs when the runtime fails to find an assembly by itself; returning null lets that
        /// failure proceed as usual.
        /// </summary>
        private static Assembly CustomAssemblyResolve(object sender, ResolveEventArgs e)
        {
            // 1. すでに現在のアプリケーションドメインにロード済みならそれを返す
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Compares the full display name, so a different version or public key token of an
                // already-loaded assembly does not count as a match here.
                if (asm.FullName == e.Name)
                {
                    return asm;
                }
            }

            var requestedName = new AssemblyName(e.Name);
            
            // 2. 登録した各ディレクトリから .dll ファイルを探す
            foreach (string dir in Directories)
            {
                string dllPath = Path.Combine(dir, requestedName.Name + ".dll");
                
                if (File.Exists(dllPath))
                {
                    try
                    {
                        return Assembly.LoadFrom(dllPath);
                    }
                    catch
                    {
                        // ロード失敗時は次の候補へ
                    }
                }
            }

            return null;
        }
    }

    public static class UpdateManager
    {
        private const string REMOTE_VERSION_URL = "https://plugin-host.example/act/ff14textreader_act/version.txt";
        private const string REMOTE_ZIP_URL_BASE = "https://plugin-host.example/act/ff14textreader_act/FF14TextReaderACT_{0}.zip";
        private const int CLEANUP_THRESHOLD_SECONDS = 86400;

        /// <summary>
        /// True while a check is running; a second call made meanwhile returns at once instead of
        /// showing a second prompt.
        /// </summary>
        public static bool IsChecking { get; private set; } = false;

        /// <summary>
        /// isManual marks a user-started check. Only manual checks report errors or "up to date",
        /// and only automatic checks honor or record a skipped version.
        /// </summary>
        public static async Task CheckUpdateAsync(bool isManual)
        {
            if (IsChecking) return;
            IsChecking = true;
            try
            {
                Version currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string remoteVersionStr = await GetRemoteVersionAsync();

                // 不正な文字列が取得された、または取得に失敗した場合はエラー通知して終了
                if (string.IsNullOrEmpty(remoteVersionStr) || !IsValidVersionString(remoteVersionStr))
                {
                    if (isManual)
                    {
                        ShowTraySlider("FF14 Text Reader ACT: エラー", "無効な形式の最新バージョンを取得したか、取得に失敗しました。");
                    }
                    return;
                }

                Version remoteVersion = new Version(remoteVersionStr);

                // A version the user dismissed earlier suppresses automatic prompts for that exact
                // string only; a newer remote string prompts again.
                if (!isManual && SettingsManager.Settings.General.LastSkippedVersion == remoteVersionStr)
                {
                    return;
                }

                if (remoteVersion > currentVersion)
                {
                    ShowTraySlider(
                        "FF14 Text Reader ACT: アップデート",
                        $"新しいバージョンが公開されています({remoteVersionStr})。\n更新しますか？",
                        "更新",
                        "キャンセル",
                        async () => await DoUpdateAsync(remoteVersionStr),
                        () => {
                            // Cancelling a manual check's prompt records nothing, so later
                            // automatic checks still offer that version.
                            if (!isManual)
                            {
                                SettingsManager.Settings.General.LastSkippedVersion = remoteVersionStr;
                                SettingsManager.Save();
                            }
                        }
                    );
                }
                else if (isManual)
                {
                    ShowTraySlider("FF14 Text Reader ACT: 情報", "お使いのプラグインは最新版です。");
                }
            }
            catch (Exception ex)
            {
                ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT: Update check failed.");
                if (isManual)
                {
                    ShowTraySlider("FF14 Text Reader ACT: エラー", "アップデートチェック中にエラーが発生しました: " + ex.Message);
                }
            }
            finally
            {
                IsChecking = false;
            }
        }

        private static async Task<string> GetRemoteVersionAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The ticks query value makes every request URL distinct, so caches along the
                    // way are less likely to return an older copy of the version file.
                    string url = REMOTE_VERSION_URL + "?t=" + DateTime.Now.Ticks.ToString();
                    string content = await client.GetStringAsync(url);
                    // Trimming removes the trailing newline or spaces a text file usually carries,
                    // which would otherwise fail IsValidVersionString.
                    return content?.Trim();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: download, optional scan, extract, locate the manifest, back
        /// up, then copy. Any exception before the copy loop leaves the installed files untouched
        /// and shows a failure slider.
        /// </summary>
        private static async Task DoUpdateAsync(string remoteVersion)
        {
            try
            {
                string pluginDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // When the assembly sits in a folder named "dll" (any case), the plugin root is
                // taken to be its parent.
                if (Path.GetFileName(pluginDir).ToLower() == "dll")
                {
                    pluginDir = Path.GetDirectoryName(pluginDir);
                }

                string archiveDir = Path.Combine(pluginDir, "archive");
                string workDir = Path.Combine(pluginDir, "work");
                string backupDir = Path.Combine(pluginDir, "backup");
                
                string zipPath = Path.Combine(archiveDir, $"FF14TextReaderACT_{remoteVersion}.zip");

                if (!Directory.Exists(archiveDir)) Directory.CreateDirectory(archiveDir);
                // The work folder is recreated empty each run; ExtractToDirectory throws on files
                // that already exist.
                if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
                Directory.CreateDirectory(workDir);

                using (var client = new HttpClient())
                {
                    string url = string.Format(REMOTE_ZIP_URL_BASE, remoteVersion);
                    var bytes = await client.GetByteArrayAsync(url);
                    File.WriteAllBytes(zipPath, bytes);
                }

                if (SettingsManager.Settings.General.VirusCheckOnDownload && !await ScanFileAsync(zipPath))
                {
                    throw new Exception("ダウンロードしたファイルのウィルスチェックで問題が検出されました。");
                }
                
                ZipFile.ExtractToDirectory(zipPath, workDir);

                // The first autoUpdateFile.txt found anywhere in the extracted tree fixes the
                // package root. Paths are computed relative to its folder, so the zip may wrap its
                // contents in a top-level folder.
                string txtFile = Directory.GetFiles(workDir, "autoUpdateFile.txt", SearchOption.AllDirectories).FirstOrDefault();
                if (string.IsNullOrEmpty(txtFile))
                {
                    throw new Exception("配布パッケージ内に autoUpdateFile.txt が見つかりませんでした。");
                }

                string sourceRoot = Path.GetDirectoryName(txtFile);
                string currentVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Each backup gets its own folder named by local time and the version being
                // replaced, so repeated updates do not overwrite earlier backups.
                string currentBackupDir = Path.Combine(backupDir, $"{DateTime.Now:yyyyMMdd-HHmmss}_{currentVer}");
                
                if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);
                Directory.CreateDirectory(currentBackupDir);

                // The backup is made before any file is replaced, so the partial-failure message
                // can point to a complete copy of the previous state.
                CopyDirectory(pluginDir, currentBackupDir, new[] { "backup", "work", "archive" });

                // Manifest lines are trimmed; blank lines and lines starting with '#' are dropped,
                // and the rest keep their order because ShouldInclude lets later lines override
                // earlier ones.
                var patterns = File.ReadAllLines(txtFile)
                                   .Select(l => l.Trim())
                                   .Where(l => !string.IsNullOrEmpty(l) && !l.StartsWith("#"))
                                   .ToList();

                var allFiles = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories);
                var failedFiles = new List<string>();

                // Every extracted file under the package root is tested, including the manifest
                // itself, which is copied only if some pattern matches it.
                foreach (var file in allFiles)
                {
                    string relPath = GetRelativePath(sourceRoot, file);
                    
                    if (!ShouldInclude(relPath, patterns))
                    {
                        continue;
                    }

                    string targetPath = Path.Combine(pluginDir, relPath);
                    // A failed file is recorded and the loop continues, so one locked file does
                    // not stop the others from being applied.
                    if (!ApplyFile(targetPath, file))
                    {
                        failedFiles.Add(relPath);
                    }
                }

                // With failures, no restart is offered; the user is shown the backup path and a
                // button that closes ACT.
                if (failedFiles.Count > 0)
                {
                    string failedList = string.Join(", ", failedFiles);
                    ShowTraySlider(
                        "FF14 Text Reader ACT: アップデート完了（一部失敗）",
                        $"一部のファイル適用に失敗しました。ACTを終了して手動で復旧するか、以下のバックアップから戻してください。\n\nバックアップ先：\n{currentBackupDir}\n\n失敗：{failedList}",
                        "ACTを終了",
                        "閉じる",
                        () => { ActGlobals.oFormActMain?.Close(); }
                    );
                }
                else
                {
                    RestartACT("FF14 Text Reader プラグインの更新が完了しました。再起動後に適用されます。今すぐ再起動しますか？");
                }
            }
            catch (Exception ex)
            {
                ShowTraySlider("FF14 Text Reader ACT: アップデート失敗", "更新に失敗しました。\nエラー: " + ex.Message);
                ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT Update Error");
            }
        }

        /// <summary>
        /// The current file is renamed aside before copying in. On Windows a file that is loaded or
        /// open can often be renamed while it cannot be overwritten. Any exception yields false; if
        /// the rename succeeded but the copy did not, the previous content stays under the
        /// ".update_old" name.
        /// </summary>
        private static bool ApplyFile(string targetPath, string sourcePath)
        {
            try
            {
                string oldPath = targetPath + ".update_old";
                
                // A leftover from an earlier update is deleted first, since File.Move fails when
                // the destination exists.
                if (File.Exists(oldPath))
                {
                    File.Delete(oldPath);
                }

                if (File.Exists(targetPath))
                {
                    File.Move(targetPath, oldPath);
                }

                File.Copy(sourcePath, targetPath, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes ".update_old" files anywhere under the plugin root whose last write time is at
        /// least CLEANUP_THRESHOLD_SECONDS (86400, one day) old. Every error, per file or overall,
        /// is ignored.
        /// </summary>
        public static void CleanupOldFiles()
        {
            try
            {
                string pluginDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (Path.GetFileName(pluginDir).ToLower() == "dll")
                {
                    pluginDir = Path.GetDirectoryName(pluginDir);
                }

                var oldFiles = Directory.GetFiles(pluginDir, "*.update_old", SearchOption.AllDirectories);
                DateTime now = DateTime.Now;

                foreach (var file in oldFiles)
                {
                    var fInfo = new FileInfo(file);
                    if ((now - fInfo.LastWriteTime).TotalSeconds >= CLEANUP_THRESHOLD_SECONDS)
                    {
                        try { File.Delete(file); } catch {}
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Returns false only when the scanner ran and reported exit code 2. A missing scanner, a
        /// failed start or any exception returns true, so the update goes ahead unscanned.
        /// </summary>
        private static async Task<bool> ScanFileAsync(string filePath)
        {
            try
            {
                string defenderPath = new[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Windows Defender\MpCmdRun.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Windows Defender\MpCmdRun.exe")
                }.FirstOrDefault(File.Exists);

                // A scanner under the platform folder, if one exists, overrides the Program Files
                // one. Subfolder names are sorted in descending string order and the first
                // containing MpCmdRun.exe is taken.
                string platformDir = @"C:\ProgramData\Microsoft\Windows Defender\Platform";
                if (Directory.Exists(platformDir))
                {
                    string platformPath = Directory.GetDirectories(platformDir)
                        .OrderByDescending(d => d)
                        .Select(d => Path.Combine(d, "MpCmdRun.exe"))
                        .FirstOrDefault(File.Exists);
                    if (platformPath != null) defenderPath = platformPath;
                }

                if (string.IsNullOrEmpty(defenderPath))
                {
                    ActGlobals.oFormActMain?.WriteExceptionLog(new Exception("MpCmdRun.exe not found"), "FF14TextReaderACT: Virus scan skipped because MpCmdRun.exe was not found.");
                    return true; 
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = defenderPath,
                    Arguments = $"-Scan -ScanType 3 -File \"{filePath}\" -DisableRemediation",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process process = Process.Start(startInfo))
                {
                    if (process == null) return true;
                    
                    // The wait runs on a thread-pool thread with a 30000 ms limit, so the calling
                    // thread is not held while the scan runs.
                    await Task.Run(() => process.WaitForExit(30000));
                    return process.ExitCode != 2;
                }
            }
            catch (Exception ex)
            {
                ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT: Virus scan execution failed.");
                return true; 
            }
        }

        /// <summary>
        /// Marshals to ACT's UI thread with the synchronous Invoke, so the caller waits until the
        /// slider is built. A yes text alone gives one button wired to onYes. Yes and no texts give
        /// two buttons, with yes on the left (SW) and no on the right (SE). No texts give a single
        /// OK with no action.
        /// </summary>
        private static void ShowTraySlider(string title, string text, string btnYesText = null, string btnNoText = null, Action onYes = null, Action onNo = null)
        {
            // Without the main form there is no UI thread to invoke on, so the message is dropped
            // silently.
            if (ActGlobals.oFormActMain == null) return;

            ActGlobals.oFormActMain.Invoke(new Action(() => 
            {
                try
                {
                    var slider = new TraySlider();
                    slider.TrayTitle.Text = title;
                    slider.TrayText.Text = text;
                    slider.ShowDurationMs = 30000; // 30秒表示

                    if (!string.IsNullOrEmpty(btnYesText))
                    {
                        if (!string.IsNullOrEmpty(btnNoText))
                        {
                            slider.ButtonLayout = TraySlider.ButtonLayoutEnum.TwoButton;
                            slider.ButtonSW.Text = btnYesText;
                            slider.ButtonSE.Text = btnNoText;
                            
                            if (onYes != null) slider.ButtonSW.Click += (s, e) => onYes();
                            if (onNo != null) slider.ButtonSE.Click += (s, e) => onNo();
                        }
                        else
                        {
                            slider.ButtonLayout = TraySlider.ButtonLayoutEnum.OneButton;
                            slider.ButtonSE.Text = btnYesText;
                            if (onYes != null) slider.ButtonSE.Click += (s, e) => onYes();
                        }
                    }
                    else
                    {
                        slider.ButtonLayout = TraySlider.ButtonLayoutEnum.OneButton;
                        slider.ButtonSE.Text = "OK";
                    }

                    slider.ShowTraySlider();
                }
                catch (Exception ex)
                {
                    ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT: Failed to show TraySlider.");
                    // If the slider cannot be built, the same title and text are shown in a
                    // blocking message box instead; any button callbacks are lost.
                    System.Windows.MessageBox.Show(text, title);
                }
            }));
        }

        private static bool IsValidVersionString(string versionStr)
        {
            if (string.IsNullOrEmpty(versionStr)) return false;
            
            foreach (char c in versionStr)
            {
                if (!char.IsDigit(c) && c != '.') return false;
            }
            
            if (versionStr.Contains("..") || versionStr.StartsWith(".") || versionStr.EndsWith(".")) return false;

            return Version.TryParse(versionStr, out _);
        }

        /// <summary>
        /// Asks ACT to restart with the given prompt. If that throws, it launches a new copy of the
        /// current executable and exits this one, without asking.
        /// </summary>
        private static void RestartACT(string message)
        {
            try
            {
                ActGlobals.oFormActMain?.RestartACT(true, message);
            }
            catch
            {
                Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                System.Windows.Forms.Application.Exit();
            }
        }

        /// <summary>
        /// Copies recursively. Any file or folder whose full path contains "webview2_data" (any
        /// case) is skipped. Folders whose name matches an entry in excludeDirs are skipped at
        /// every depth, not only at the top. Callers must pass the entries in lower case.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir, string[] excludeDirs)
        {
            Directory.CreateDirectory(targetDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                if (file.ToLower().Contains("webview2_data")) continue;
                string fileName = Path.GetFileName(file);
                File.Copy(file, Path.Combine(targetDir, fileName), true);
            }

            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                if (dir.ToLower().Contains("webview2_data")) continue;
                string dirName = Path.GetFileName(dir);
                if (excludeDirs.Contains(dirName.ToLower())) continue;

                CopyDirectory(dir, Path.Combine(targetDir, dirName), excludeDirs);
            }
        }

        /// <summary>
        /// Strips the base folder with a trailing separator added. For example, base
        /// "C:\p\work\pkg" and file "C:\p\work\pkg\bin\a.dll" give "bin\a.dll".
        /// </summary>
        private static string GetRelativePath(string baseDir, string fullPath)
        {
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return fullPath.Replace(baseDir, "");
        }

        private static bool ShouldInclude(string relPath, System.Collections.Generic.List<string> patterns)
        {
            bool included = false;
            foreach (var rawPattern in patterns)
            {
                string pattern = rawPattern;
                bool isExclude = false;

                if (pattern.StartsWith("!"))
                {
                    isExclude = true;
                    pattern = pattern.Substring(1);
                }

                if (IsMatch(relPath, pattern))
                {
                    included = !isExclude;
                }
            }
            return included;
        }

        private static bool IsMatch(string relPath, string pattern)
        {
            // Both sides use forward slashes so patterns written with either separator match
            // Windows paths.
            relPath = relPath.Replace('\\', '/').TrimStart('/');
            pattern = pattern.Replace('\\', '/');

            bool isDirPattern = pattern.EndsWith("/");
            string cleanPattern = pattern.TrimEnd('/');

            if (!cleanPattern.Contains("/"))
            {
                cleanPattern = "**/" + cleanPattern;
            }

            string regexPattern = System.Text.RegularExpressions.Regex.Escape(cleanPattern);
            regexPattern = regexPattern.Replace("\\*\\*/", "(.*/)?").Replace("\\*\\*", ".*").Replace("\\*", "[^/]*").Replace("\\?", ".");

            // A leading slash anchors the pattern at the package root. Regex.Escape leaves "/"
            // unescaped, so Substring(1) drops just that slash: "/bin/a.dll" becomes
            // "^bin/a\.dll$".
            if (cleanPattern.StartsWith("/"))
            {
                regexPattern = "^" + regexPattern.Substring(1);
            }
            else
            {
                regexPattern = "(^|/)" + regexPattern;
            }

            if (isDirPattern)
            {
                regexPattern += "/.*";
            }
            else
            {
                regexPattern += "$";
            }

            // Matching ignores case, in line with Windows file names.
            return System.Text.RegularExpressions.Regex.IsMatch(relPath, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }
}
