/*
 * Holds the settings panel. It fills its controls from SettingsManager.Settings, writes user
 * changes back, and drives the TTS test, script alarm and debug replay actions. Global options
 * such as language, update checks, TTS path, port and log exclusions are saved as soon as they
 * change. TTS conditions and script alarms are edited in a detail pane and written only when Save
 * is pressed. isUpdatingUI stays set while the code itself fills controls, so change handlers
 * neither save nor mark the pane dirty. isDirty records unsaved pane edits and triggers a
 * confirmation before the selection moves. Both lists are bound to the live settings collections
 * and refreshed after each change.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;

namespace FF14TextReaderACT
{
    public partial class MainView : System.Windows.Controls.UserControl
    {
        // Flags / state
        private bool isUpdatingUI = false;
        /// <summary>
        /// One flag shared by the TTS condition pane and the script alarm pane, so both Save
        /// buttons show the same asterisk. MarkDirty sets it. Loading a selection, saving and
        /// deleting clear it.
        /// </summary>
        private bool isDirty = false;
        /// <summary>
        /// The condition the TTS detail pane currently shows. When the user cancels the
        /// unsaved-changes prompt, the list selection is put back to this item.
        /// </summary>
        private TtsCondition? currentCondition = null;
        /// <summary>
        /// The alarm the script alarm detail pane shows. BtnScriptAlarmSave_Click writes into this
        /// object, not into the list's SelectedItem.
        /// </summary>
        private ScriptAlarmCondition? currentScriptAlarm = null;

        /// <summary>
        /// The order sets the order of children in gridChatTypes. Each empty entry becomes a blank
        /// placeholder, so the 30 entries give 26 checkboxes. A checkbox's Content is one of these
        /// strings, and that exact string is what gets stored in TtsCondition.ChatTypes and
        /// compared on load.
        /// </summary>
        private readonly string[] ChatTypesList = {
            "Say", "Yell", "Shout", "Tell", "Party", "Alliance", "FreeCompany",
            "Beginner", "PvPTeam", "Echo", "LinkShell1", "LinkShell2", "LinkShell3",
            "LinkShell4", "", "LinkShell5", "LinkShell6", "LinkShell7", "LinkShell8", "",
            "CWLS1", "CWLS2", "CWLS3", "CWLS4", "", "CWLS5", "CWLS6", "CWLS7", "CWLS8", ""
        };

        /// <summary>
        /// Entries are stored verbatim in MessageCondition.MatchType and selected again by string
        /// equality on load. A stored value that is not in this array therefore loads with no
        /// selection. The first entry is the fallback used on save when a row has text but no match
        /// type chosen.
        /// </summary>
        private readonly string[] MatchTypes = { "部分一致", "完全一致", "前方一致", "正規表現" };
        
        /// <summary>
        /// Groups the three controls of one message-condition row, so that load and save can
        /// address row i by index.
        /// </summary>
        private class MessageConditionRowWpf
        {
            public ComboBox CmbMatch { get; set; }
            public TextBox TxtMatch { get; set; }
            public ComboBox CmbOp { get; set; }
        }

        /// <summary>
        /// Always holds the five rows built in InitializeUI. On load, row i shows
        /// MessageConditions[i]. On save, blank rows are skipped, so later rows move up to lower
        /// indices.
        /// </summary>
        private List<MessageConditionRowWpf> conditionRows = new List<MessageConditionRowWpf>();

        private FF14TextReaderPlugin _plugin;
        private DebugManager _debugManager;

        /// <summary>
        /// isUpdatingUI is set for the whole of InitializeComponent and InitializeUI. Checked,
        /// TextChanged and SelectionChanged events raised while controls take their initial values
        /// therefore return early instead of saving defaults over the stored settings. The finally
        /// block clears the flag even if construction throws.
        /// </summary>
        public MainView(FF14TextReaderPlugin plugin)
        {
            _plugin = plugin;
            _debugManager = new DebugManager(plugin);
            isUpdatingUI = true;
            try
            {
                InitializeComponent();
                InitializeUI();
            }
            finally
            {
                isUpdatingUI = false;
            }
        }

        private void InitializeUI()
        {
            // Setup CheckBox grid
            foreach (var type in ChatTypesList)
            {
                // A blank entry still adds a child, so the checkboxes after it start one position
                // later in the grid.
                if (string.IsNullOrEmpty(type))
                {
                    gridChatTypes.Children.Add(new FrameworkElement());
                    continue;
                }
                var cb = new CheckBox { Content = type, Margin = new Thickness(5), VerticalAlignment = VerticalAlignment.Center };
                // Ticking a chat type only marks the pane dirty. The list of checked types is
                // written to the condition in BtnSave_Click.
                cb.Checked += (s, e) => { MarkDirty(); };
                cb.Unchecked += (s, e) => { MarkDirty(); };
                gridChatTypes.Children.Add(cb);
            }

            // Setup condition rows
            for (int i = 0; i < 5; i++)
            {
                // Each row has a fixed 120-wide match-type box, a text box that takes the
                // remaining width, and a 60-wide AND/OR box.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 5) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

                var cmbMatch = new ComboBox { ItemsSource = MatchTypes, Margin = new Thickness(0, 0, 5, 0) };
                var txtMatch = new TextBox { Margin = new Thickness(0, 0, 5, 0) };
                // The operator strings are stored verbatim in MessageCondition.Operator, and
                // BtnSave_Click falls back to "AND".
                var cmbOp = new ComboBox { ItemsSource = new[] { "AND", "OR" }, Width = 60 };

                cmbMatch.SelectionChanged += (s, e) => { MarkDirty(); };
                txtMatch.TextChanged += (s, e) => { MarkDirty(); };
                cmbOp.SelectionChanged += (s, e) => { MarkDirty(); };

                Grid.SetColumn(cmbMatch, 0);
                Grid.SetColumn(txtMatch, 1);
                Grid.SetColumn(cmbOp, 2);

                row.Children.Add(cmbMatch);
                row.Children.Add(txtMatch);
                row.Children.Add(cmbOp);

                // The fifth row has no following row to join, so its operator box is hidden. It
                // still exists, is still filled on load, and still gets an operator ("AND" by
                // default) on save.
                if (i == 4)
                {
                    cmbOp.Visibility = Visibility.Hidden;
                }

                stackMessageConditions.Children.Add(row);
                conditionRows.Add(new MessageConditionRowWpf { CmbMatch = cmbMatch, TxtMatch = txtMatch, CmbOp = cmbOp });
            }

            // Wheel events for numbers
            txtLocalTcpPort.MouseWheel += NumericTextBox_MouseWheel;
            // All three numeric boxes step by one unit on a wheel notch or on an Up/Down key
            // press, through UpdateNumericValue.
            txtLocalTcpPort.PreviewKeyDown += NumericTextBox_PreviewKeyDown;
            txtSuppression.MouseWheel += NumericTextBox_MouseWheel;
            txtSuppression.PreviewKeyDown += NumericTextBox_PreviewKeyDown;
            txtScriptAlarmOpacity.MouseWheel += NumericTextBox_MouseWheel;
            txtScriptAlarmOpacity.PreviewKeyDown += NumericTextBox_PreviewKeyDown;

            // Also called again from UpdateUIStrings, so the fallback history text follows the
            // selected language.
            LoadAboutInfo();
        }

        /// <summary>
        /// Shows the assembly version as four dot-separated parts, and the contents of history.txt.
        /// The file is first looked for in the assembly's own directory, then in that directory's
        /// parent. For example, an assembly in plugin\X\bin is checked in bin first and then in X.
        /// Any exception, whether from reading the version or the file, replaces the history text
        /// with the error message.
        /// </summary>
        private void LoadAboutInfo()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var v = asm.GetName().Version;
                txtVersion.Text = string.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);

                // If the assembly has no location path, dir is empty, the search is skipped, and
                // the localized NoHistory text is shown.
                var dir = System.IO.Path.GetDirectoryName(asm.Location);
                string? h = null;
                if (!string.IsNullOrEmpty(dir))
                {
                    var hInSubDir = System.IO.Path.Combine(dir, "history.txt");
                    if (System.IO.File.Exists(hInSubDir))
                    {
                        h = hInSubDir;
                    }
                    else
                    {
                        var parentDir = System.IO.Path.GetDirectoryName(dir);
                        if (!string.IsNullOrEmpty(parentDir))
                        {
                            var hInParentDir = System.IO.Path.Combine(parentDir, "history.txt");
                            if (System.IO.File.Exists(hInParentDir))
                            {
                                h = hInParentDir;
                            }
                        }
                    }
                }

                if (h != null)
                {
                    txtHistory.Text = System.IO.File.ReadAllText(h);
                }
                else
                {
                    txtHistory.Text = Localization.Get("NoHistory");
                }
            }
            catch (Exception ex)
            {
                txtHistory.Text = "Error loading info: " + ex.Message;
            }
        }

        /// <summary>
        /// The button stays disabled while the check is awaited, so clicks cannot start overlapping
        /// checks. The finally block re-enables it whether the check completes or throws.
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            btnCheckUpdate.IsEnabled = false;
            try
            {
                await UpdateManager.CheckUpdateAsync(true);
            }
            finally
            {
                btnCheckUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Global options are saved immediately, not through the dirty/Save flow. An indeterminate
        /// checkbox (null) is stored as true.
        /// </summary>
        private void ChkCheckUpdateOnStartup_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            SettingsManager.Settings.General.CheckUpdateOnStartup = chkCheckUpdateOnStartup.IsChecked ?? true;
            SettingsManager.Save();
        }

        private void ChkVirusCheckOnDownload_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            SettingsManager.Settings.General.VirusCheckOnDownload = chkVirusCheckOnDownload.IsChecked ?? true;
            SettingsManager.Save();
        }

        /// <summary>
        /// Marks the input handled, which cancels it, when the typed text contains any character
        /// other than 0-9. For example, "5" passes but "-" or "a" is dropped, so the minus sign
        /// cannot be typed.
        /// </summary>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Only the sign of Delta is used, so one wheel notch always moves the value by exactly 1,
        /// whatever the mouse reports.
        /// </summary>
        private void NumericTextBox_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            TextBox tb = sender as TextBox;
            UpdateNumericValue(tb, e.Delta > 0 ? 1 : -1);
        }

        /// <summary>
        /// Marking Up/Down as handled steps the value instead of letting the key move the caret.
        /// </summary>
        private void NumericTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (e.Key == Key.Up)
            {
                UpdateNumericValue(tb, 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                UpdateNumericValue(tb, -1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Does nothing when the text does not parse as an int, for example when it is empty or
        /// beyond the int range. Otherwise it adds delta and clamps at 0, with no upper limit. For
        /// example, "8080" with +1 becomes "8081", and "0" with -1 stays "0". Assigning Text raises
        /// TextChanged on the box, so that box's change handler runs as if the user had typed.
        /// </summary>
        private void UpdateNumericValue(TextBox tb, int delta)
        {
            if (int.TryParse(tb.Text, out int val))
            {
                val += delta;
                if (val < 0) val = 0;
                tb.Text = val.ToString();
            }
        }

        /// <summary>
        /// The button steppers share the same parse-and-clamp rules as the wheel and the keys.
        /// </summary>
        private void BtnPortUp_Click(object sender, RoutedEventArgs e) => UpdateNumericValue(txtLocalTcpPort, 1);
        private void BtnPortDown_Click(object sender, RoutedEventArgs e) => UpdateNumericValue(txtLocalTcpPort, -1);

        private void BtnSuppressionUp_Click(object sender, RoutedEventArgs e) => UpdateNumericValue(txtSuppression, 1);
        private void BtnSuppressionDown_Click(object sender, RoutedEventArgs e) => UpdateNumericValue(txtSuppression, -1);

        /// <summary>
        /// Copies every stored setting into the controls with isUpdatingUI set, so none of the
        /// change handlers save the values back or mark the pane dirty. The finally block always
        /// ends with isDirty cleared and the Save labels and nav buttons refreshed, even if loading
        /// throws.
        /// </summary>
        public void LoadSettings()
        {
            isUpdatingUI = true;
            try
            {
                // Only the exact string "Japanese" selects index 0. Any other stored value,
                // including an empty one, shows English.
                cmbLanguage.SelectedIndex = SettingsManager.Settings.General.Language == "Japanese" ? 0 : 1;
                chkCheckUpdateOnStartup.IsChecked = SettingsManager.Settings.General.CheckUpdateOnStartup;
                chkVirusCheckOnDownload.IsChecked = SettingsManager.Settings.General.VirusCheckOnDownload;

                chkStartBouyomi.IsChecked = SettingsManager.Settings.Tts.StartBouyomiChanOnStartup;
                txtBouyomiPath.Text = SettingsManager.Settings.Tts.BouyomiChanPath;
                txtLocalTcpPort.Text = SettingsManager.Settings.Tts.LocalTcpPort.ToString();
                txtSuppression.Text = SettingsManager.Settings.Tts.ConsecutiveSuppressionCount.ToString();

                // The first call binds each list to its settings collection. Later calls only
                // refresh the existing binding.
                RefreshConditionsList();
                RefreshScriptAlarmsList();

                // Log Exclusions
                chkExcludeDamageLog.IsChecked = SettingsManager.Settings.ScriptAlarm.ExcludeDamageLog;
                chkExcludeHealLog.IsChecked = SettingsManager.Settings.ScriptAlarm.ExcludeHealLog;
                chkExcludeBuffApplyLog.IsChecked = SettingsManager.Settings.ScriptAlarm.ExcludeBuffApplyLog;
                chkExcludeDebuffApplyLog.IsChecked = SettingsManager.Settings.ScriptAlarm.ExcludeDebuffApplyLog;
                chkExcludeBuffRemoveLog.IsChecked = SettingsManager.Settings.ScriptAlarm.ExcludeBuffRemoveLog;
                chkExcludeDebuffRemoveLog.IsChecked = SettingsManager.Settings.ScriptAlarm.ExcludeDebuffRemoveLog;

                chkNotifyActEvents.IsChecked = SettingsManager.Settings.ScriptAlarm.NotifyActEvents;
                // Each checkbox's Content text ("00", "1A" and so on) starts its key in
                // ActEventFilters ("1A: NetworkBuff"). An id with no stored entry loads as checked.
                foreach (var child in stackActEventFilters.Children)
                {
                    if (child is CheckBox cb)
                    {
                        string evtId = ActEventFilterKey(cb);
                        if (SettingsManager.Settings.ScriptAlarm.ActEventFilters.TryGetValue(evtId, out bool isChecked))
                        {
                            cb.IsChecked = isChecked;
                        }
                        else
                        {
                            cb.IsChecked = true;
                        }
                    }
                }

                // The UI language is taken from the combo box just set above, so it matches the
                // stored setting. UpdateUIStrings then relabels everything in that language.
                Localization.CurrentLanguage = cmbLanguage.SelectedIndex == 0 ? FF14TextReaderACT.Language.Japanese : FF14TextReaderACT.Language.English;
                UpdateUIStrings();
            }
            finally
            {
                isUpdatingUI = false;
                isDirty = false;
                UpdateSaveButtonLabel();
                UpdateNavButtons();
            }
        }

        /// <summary>
        /// Sets every fixed label, header and button caption from Localization for the current
        /// language. It runs both on load and on a language change. It rereads the history file, so
        /// the fallback text is localized too.
        /// </summary>
        private void UpdateUIStrings()
        {
            // Main Tabs
            tabSettingsItem.Header = Localization.Get("Settings");
            tabTtsItem.Header = Localization.Get("TTS");
            tabScriptAlarmItem.Header = Localization.Get("ScriptAlarms");
            tabLogItem.Header = Localization.Get("Log");
            tabAboutItem.Header = Localization.Get("About");
            tabDebugItem.Header = Localization.Get("Debug");

            // About
            lblVersionPrefix.Text = Localization.Get("Version") + ": ";
            btnCheckUpdate.Content = Localization.Get("CheckUpdate");
            chkCheckUpdateOnStartup.Content = Localization.Get("CheckUpdateOnStartup");
            chkVirusCheckOnDownload.Content = Localization.Get("VirusCheckOnDownload");
            lblUpdateHistory.Text = Localization.Get("UpdateHistory");
            LoadAboutInfo();

            // General
            grpGeneral.Header = Localization.Get("General");
            lblLanguage.Text = Localization.Get("Language") + ":";

            // TTS
            grpTtsSettings.Header = Localization.Get("TtsSettings");
            chkStartBouyomi.Content = Localization.Get("StartBouyomiChan");
            lblBouyomiPath.Text = Localization.Get("BouyomiChanPath") + ":";
            lblLocalTcpPort.Text = Localization.Get("HttpPort") + ":";
            lblSuppression.Text = Localization.Get("ConsecutiveSuppression") + ":";
            btnTestTts.Content = Localization.Get("Test");
            btnStopTts.Content = Localization.Get("StopTTS");

            // ScriptAlarms Global Exclusions
            grpScriptAlarmGlobalSettings.Header = Localization.Get("ScriptAlarmSettings");
            grpExcludeLog.Header = Localization.Get("ExcludeLogSettings");
            chkExcludeDamageLog.Content = Localization.Get("ExcludeDamageLog");
            chkExcludeHealLog.Content = Localization.Get("ExcludeHealLog");
            chkExcludeBuffApplyLog.Content = Localization.Get("ExcludeBuffApplyLog");
            chkExcludeDebuffApplyLog.Content = Localization.Get("ExcludeDebuffApplyLog");
            chkExcludeBuffRemoveLog.Content = Localization.Get("ExcludeBuffRemoveLog");
            chkExcludeDebuffRemoveLog.Content = Localization.Get("ExcludeDebuffRemoveLog");
            grpActEvent.Header = Localization.Get("ActEventNotification");
            chkNotifyActEvents.Content = Localization.Get("NotifyActEvents");

            // Tts Text
            lblConditionList.Text = Localization.Get("ConditionList");
            btnUp.Content = Localization.Get("Up");
            btnDown.Content = Localization.Get("Down");
            btnAddCondition.Content = Localization.Get("Add");
            btnRemoveCondition.Content = Localization.Get("Remove");
            grpDetails.Header = Localization.Get("Settings");
            lblConditionName.Text = Localization.Get("ConditionName") + ":";
            grpChatTypes.Header = Localization.Get("ChatTypes");
            grpMessageConditions.Header = Localization.Get("MessageConditions");

            // ScriptAlarms List
            lblScriptAlarmTitle.Text = Localization.Get("ScriptAlarms");
            btnScriptAlarmUp.Content = Localization.Get("Up");
            btnScriptAlarmDown.Content = Localization.Get("Down");
            btnScriptAlarmAdd.Content = Localization.Get("Add");
            btnScriptAlarmRemove.Content = Localization.Get("Remove");
            btnScriptAlarmForceStart.Content = Localization.Get("ForceStart");
            btnScriptAlarmForceStop.Content = Localization.Get("ForceStop");
            grpScriptAlarmDetails.Header = Localization.Get("Settings");
            lblScriptAlarmName.Text = Localization.Get("ConditionName") + ":";
            lblScriptAlarmRootFile.Text = Localization.Get("RootFile") + ":";
            lblScriptAlarmComment.Text = Localization.Get("Comment") + ":";
            btnScriptAlarmOpenFolder.Content = Localization.Get("OpenFolder");
            btnScriptAlarmCopySample.Content = Localization.Get("CopySample");
            grpScriptAlarmWindow.Header = Localization.Get("Window");
            chkScriptAlarmUseWindow.Content = Localization.Get("UseWindow");
            chkScriptAlarmAlwaysOnTop.Content = Localization.Get("AlwaysOnTop");
            chkScriptAlarmDebug.Content = Localization.Get("EnableDebug");
            grpScriptAlarmBackground.Header = Localization.Get("Background");
            lblScriptAlarmBgColor.Text = Localization.Get("BgColor") + ":";
            lblScriptAlarmOpacity.Text = Localization.Get("Opacity") + ":";
            lblScriptAlarmStartCondition.Text = Localization.Get("StartConditionMsg");
            lblScriptAlarmEndCondition.Text = Localization.Get("EndConditionMsg");
            btnScriptAlarmSave.Content = Localization.Get("Save");
            lblScriptAlarmSaveNotice.Text = Localization.Get("ScriptAlarmSaveNotice");
            // The Save captions are built by UpdateSaveButtonLabel rather than set here, so the
            // dirty asterisk is kept when the language changes.
            UpdateSaveButtonLabel();

            lblLogTitle.Text = Localization.Get("Log");
            tabDebugItem.Header = Localization.Get("Debug");
            UpdateSaveButtonLabel();
        }

        /// <summary>
        /// Opens a color dialog that starts at the preview's current color, with all four channels
        /// copied. On OK, the chosen color is copied back channel by channel into a new brush.
        /// </summary>
        private void RectScriptAlarmColorPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var cd = new System.Windows.Forms.ColorDialog();
            if (rectScriptAlarmColorPreview.Background is SolidColorBrush brush)
            {
                cd.Color = System.Drawing.Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
            }
            
            if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var color = System.Windows.Media.Color.FromArgb(cd.Color.A, cd.Color.R, cd.Color.G, cd.Color.B);
                rectScriptAlarmColorPreview.Background = new SolidColorBrush(color);
                // The color is not stored on the alarm here. BtnScriptAlarmSave_Click reads it
                // from the rectangle's brush, so until then the rectangle holds the only copy of
                // the pending color.
                MarkDirty();
            }
        }

        // Dirty tracking
        private void MarkDirty()
        {
            // Ignored while the code itself fills controls, so only edits made by the user set the
            // flag.
            if (isUpdatingUI) return;
            isDirty = true;
            UpdateSaveButtonLabel();
        }

        /// <summary>
        /// Wraps MarkDirty in a handler with the TextChanged signature.
        /// </summary>
        private void MarkDirty_Changed(object sender, TextChangedEventArgs e)
        {
            MarkDirty();
        }

        /// <summary>
        /// Both Save buttons get the localized "Save" caption, plus " *" while isDirty is set, for
        /// example "Save *". Each button is null-checked before use.
        /// </summary>
        private void UpdateSaveButtonLabel()
        {
            string label = Localization.Get("Save");
            if (btnSave != null)
                btnSave.Content = isDirty ? label + " *" : label;
            if (btnScriptAlarmSave != null)
                btnScriptAlarmSave.Content = isDirty ? label + " *" : label;
        }

        // TtsCondition Actions
        private void RefreshConditionsList()
        {
            // The list shows the live objects of Settings.Tts.Conditions. After an item is added,
            // removed, moved or renamed, Items.Refresh makes the view read the collection again.
            if (lstConditions.ItemsSource == null)
                lstConditions.ItemsSource = SettingsManager.Settings.Tts.Conditions;
            else
                lstConditions.Items.Refresh();
            UpdateNavButtons();
        }

        /// <summary>
        /// Enables the nav buttons from the selected index and the item count. For example, with
        /// three conditions, index 2 enables Up and Remove but not Down, and index -1 (no
        /// selection) disables all three.
        /// </summary>
        private void UpdateNavButtons()
        {
            int sel = lstConditions.SelectedIndex;
            int count = SettingsManager.Settings.Tts.Conditions.Count;
            btnUp.IsEnabled = sel > 0;
            btnDown.IsEnabled = sel >= 0 && sel < count - 1;
            btnRemoveCondition.IsEnabled = sel >= 0;
        }

        /// <summary>
        /// The TTS global options are written and saved on every change. For the path, that means
        /// on every keystroke.
        /// </summary>
        private void ChkStartBouyomi_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            SettingsManager.Settings.Tts.StartBouyomiChanOnStartup = chkStartBouyomi.IsChecked ?? false;
            SettingsManager.Save();
        }

        private void TxtBouyomiPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isUpdatingUI) return;
            SettingsManager.Settings.Tts.BouyomiChanPath = txtBouyomiPath.Text;
            SettingsManager.Save();
        }

        private void BtnBrowseBouyomi_Click(object sender, RoutedEventArgs e)
        {
            // The filter only accepts a file with that exact name.
            var ofd = new OpenFileDialog { Filter = "BouyomiChan.exe|BouyomiChan.exe", FileName = "BouyomiChan.exe" };
            if (ofd.ShowDialog() == true)
            {
                // The setting is assigned and saved directly here, in addition to whatever the
                // text assignment triggers.
                txtBouyomiPath.Text = ofd.FileName;
                SettingsManager.Settings.Tts.BouyomiChanPath = ofd.FileName;
                SettingsManager.Save();
            }
        }

        /// <summary>
        /// Text that does not parse, such as an empty box while the user is editing, leaves the
        /// stored port unchanged. No range check is made here.
        /// </summary>
        private void TxtLocalTcpPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isUpdatingUI) return;
            if (int.TryParse(txtLocalTcpPort.Text, out int val))
            {
                SettingsManager.Settings.Tts.LocalTcpPort = val;
                SettingsManager.Save();
            }
        }

        /// <summary>
        /// As with the port, only text that parses as an int replaces the stored count.
        /// </summary>
        private void TxtSuppression_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isUpdatingUI) return;
            if (int.TryParse(txtSuppression.Text, out int val))
            {
                SettingsManager.Settings.Tts.ConsecutiveSuppressionCount = val;
                SettingsManager.Save();
            }
        }

        /// <summary>
        /// The button stays disabled until the test speech call finishes, and the finally block
        /// re-enables it even if the call fails.
        /// </summary>
        private async void BtnTestTts_Click(object sender, RoutedEventArgs e)
        {
            btnTestTts.IsEnabled = false;
            try
            {
                await BouyomiChanClient.TalkAsync("読み上げテストです。音声が聞こえますか？", interrupt: true, isTest: true);
            }
            finally
            {
                btnTestTts.IsEnabled = true;
            }
        }

        private void BtnStopTts_Click(object sender, RoutedEventArgs e)
        {
            BouyomiChanClient.StopAll();
        }

        /// <summary>
        /// Shared by all six exclusion checkboxes, so every change rewrites all six settings, not
        /// just the one that changed. The handler returns when any of the boxes or the ScriptAlarm
        /// settings object is null. An indeterminate box counts as excluded (true).
        /// </summary>
        private void ChkExcludeLog_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            if (chkExcludeDamageLog == null || chkExcludeHealLog == null || chkExcludeBuffApplyLog == null || chkExcludeDebuffApplyLog == null || chkExcludeBuffRemoveLog == null || chkExcludeDebuffRemoveLog == null) return;
            if (SettingsManager.Settings?.ScriptAlarm == null) return;

            SettingsManager.Settings.ScriptAlarm.ExcludeDamageLog = chkExcludeDamageLog.IsChecked ?? true;
            SettingsManager.Settings.ScriptAlarm.ExcludeHealLog = chkExcludeHealLog.IsChecked ?? true;
            SettingsManager.Settings.ScriptAlarm.ExcludeBuffApplyLog = chkExcludeBuffApplyLog.IsChecked ?? true;
            SettingsManager.Settings.ScriptAlarm.ExcludeDebuffApplyLog = chkExcludeDebuffApplyLog.IsChecked ?? true;
            SettingsManager.Settings.ScriptAlarm.ExcludeBuffRemoveLog = chkExcludeBuffRemoveLog.IsChecked ?? true;
            SettingsManager.Settings.ScriptAlarm.ExcludeDebuffRemoveLog = chkExcludeDebuffRemoveLog.IsChecked ?? true;

            SettingsManager.Save();
        }

        /// <summary>
        /// Returns without saving when the checkbox or the ScriptAlarm settings are null. An
        /// indeterminate state is stored as true.
        /// </summary>
        private void ChkNotifyActEvents_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            if (chkNotifyActEvents == null) return;
            if (SettingsManager.Settings?.ScriptAlarm == null) return;

            SettingsManager.Settings.ScriptAlarm.NotifyActEvents = chkNotifyActEvents.IsChecked ?? true;
            SettingsManager.Save();
        }

        /// <summary>
        /// Any one filter change rewrites the entry for every checkbox in stackActEventFilters. The
        /// cache is then rebuilt from the filters before they are saved.
        /// </summary>
        private void ActEventFilter_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            if (stackActEventFilters == null) return;
            if (SettingsManager.Settings?.ScriptAlarm == null) return;

            foreach (var child in stackActEventFilters.Children)
            {
                if (child is CheckBox cb)
                {
                    // Going through ActEventFilterKey updates an existing descriptive key in place
                    // rather than adding a second, bare-id key beside it.
                    string evtId = ActEventFilterKey(cb);
                    SettingsManager.Settings.ScriptAlarm.ActEventFilters[evtId] = cb.IsChecked ?? true;
                }
            }
            SettingsManager.Settings.ScriptAlarm.RebuildActEventCache();
            SettingsManager.Save();
        }

        /// <summary>
        /// The ActEventFilters key that starts with the checkbox's id, or the bare id when the
        /// settings hold none.
        /// </summary>
        private static string ActEventFilterKey(CheckBox cb)
        {
            string evtId = cb.Content.ToString()!;
            // The ":" after the id keeps short ids from matching longer ones. For example, with
            // the key "1A: NetworkBuff" stored, Content "1A" resolves to that key, while Content
            // "1" would not match it. Content "00" with no key starting "00:" returns "00". If
            // several keys share the prefix, the first one in dictionary enumeration order wins.
            return SettingsManager.Settings.ScriptAlarm.ActEventFilters.Keys.FirstOrDefault(k => k.StartsWith(evtId + ":")) ?? evtId;
        }

        /// <summary>
        /// Index 0 means Japanese and anything else English, the same mapping LoadSettings uses in
        /// reverse. The controls are relabeled before the setting is saved.
        /// </summary>
        private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isUpdatingUI) return;
            SettingsManager.Settings.General.Language = cmbLanguage.SelectedIndex == 0 ? "Japanese" : "English";
            Localization.CurrentLanguage = cmbLanguage.SelectedIndex == 0 ? FF14TextReaderACT.Language.Japanese : FF14TextReaderACT.Language.English;
            UpdateUIStrings();
            SettingsManager.Save();
        }

        // TtsCondition Selection
        private void LstConditions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This deselection branch comes before the isUpdatingUI guard, so it also runs for
            // selection changes the code makes itself. Pending edits are dropped without a prompt.
            // Clearing the controls can raise MarkDirty, which is why isDirty is reset after the
            // controls are cleared, so it ends false.
            if (lstConditions.SelectedItem is not TtsCondition selected)
            {
                grpDetails.IsEnabled = false;
                txtConditionName.Text = "";
                foreach (var mr in conditionRows)
                {
                    mr.CmbMatch.SelectedIndex = -1;
                    mr.TxtMatch.Text = "";
                    mr.CmbOp.SelectedIndex = -1;
                }
                foreach (var child in gridChatTypes.Children)
                {
                    if (child is CheckBox cb)
                        cb.IsChecked = false;
                }
                currentCondition = null;
                isDirty = false;
                UpdateSaveButtonLabel();
                UpdateNavButtons();
                return;
            }

            // Selection changes made by this code, such as putting back the previous item after
            // Cancel, stop here without reloading the pane.
            if (isUpdatingUI) return;
            // If the pane has unsaved edits, the user must confirm before switching. On Cancel,
            // the previous item is reselected with isUpdatingUI set, so the SelectionChanged that
            // this raises returns at the guard instead of prompting again.
            if (isDirty)
            {
                var res = MessageBox.Show(Localization.Get("UnsavedConfirm"), Localization.Get("Confirm"), MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.Cancel)
                {
                    isUpdatingUI = true;
                    lstConditions.SelectedItem = currentCondition;
                    isUpdatingUI = false;
                    return;
                }
            }

            // The pane is filled with isUpdatingUI set, so the control changes do not mark it
            // dirty. The finally block clears the flag and the dirty state, and refreshes the
            // buttons.
            isUpdatingUI = true;
            try
            {
                currentCondition = selected;
                grpDetails.IsEnabled = true;

                txtConditionName.Text = selected.Name;
                // Only the first five message conditions of the condition are shown. Rows with no
                // matching entry are blanked.
                for (int i = 0; i < 5; i++)
                {
                    if (i < selected.MessageConditions.Count)
                    {
                        var mc = selected.MessageConditions[i];
                        // Selection is by string equality with the MatchTypes entries and the
                        // "AND"/"OR" items. A value not in those lists leaves the combo box empty.
                        conditionRows[i].CmbMatch.SelectedItem = mc.MatchType;
                        conditionRows[i].TxtMatch.Text = mc.Text;
                        conditionRows[i].CmbOp.SelectedItem = mc.Operator;
                    }
                    else
                    {
                        conditionRows[i].CmbMatch.SelectedIndex = -1;
                        conditionRows[i].TxtMatch.Text = "";
                        conditionRows[i].CmbOp.SelectedIndex = -1;
                    }
                }

                foreach (var child in gridChatTypes.Children)
                {
                    if (child is CheckBox cb)
                    {
                        string type = cb.Content.ToString()!;
                        // A null ChatTypes list shows every chat type unchecked.
                        cb.IsChecked = (selected.ChatTypes != null && selected.ChatTypes.Contains(type));
                    }
                }
            }
            finally
            {
                isUpdatingUI = false;
                isDirty = false;
                UpdateSaveButtonLabel();
                UpdateNavButtons();
            }
        }

        /// <summary>
        /// Picks the first free name by counting up from 1. For example, if "New Condition 1" and
        /// "New Condition 2" exist, the new one is "New Condition 3". The Japanese base has no
        /// trailing space. The condition starts disabled, with empty chat-type and message lists.
        /// </summary>
        private void BtnAddCondition_Click(object sender, RoutedEventArgs e)
        {
            string baseName = Localization.CurrentLanguage == FF14TextReaderACT.Language.Japanese ? "新規条件" : "New Condition ";
            int idx = 1;
            string newName;
            while (true)
            {
                newName = baseName + idx;
                if (!SettingsManager.Settings.Tts.Conditions.Any(c => c.Name == newName)) break;
                idx++;
            }

            var newCond = new TtsCondition
            {
                Name = newName,
                IsEnabled = false,
                ChatTypes = new List<string>(),
                MessageConditions = new List<MessageCondition>()
            };

            // The condition goes straight into the live settings list but is not saved here. It is
            // saved the next time any action calls SettingsManager.Save.
            SettingsManager.Settings.Tts.Conditions.Add(newCond);
            RefreshConditionsList();
            lstConditions.SelectedItem = newCond;
            // Called after the selection has loaded the new condition, which clears isDirty. This
            // leaves the pane marked unsaved, so moving away triggers the prompt.
            MarkDirty();
        }

        private void BtnRemoveCondition_Click(object sender, RoutedEventArgs e)
        {
            if (lstConditions.SelectedItem is TtsCondition selected)
            {
                var res = MessageBox.Show(Localization.Get("DeleteConfirm"), Localization.Get("Confirm"), MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.OK)
                {
                    // isDirty is cleared before the item is removed, so selection changes caused
                    // by the removal do not prompt about edits to a condition that no longer
                    // exists. The deletion is saved at once.
                    isDirty = false;
                    SettingsManager.Settings.Tts.Conditions.Remove(selected);
                    currentCondition = null;
                    RefreshConditionsList();
                    SettingsManager.Save();
                }
            }
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e) => MoveCondition(-1);
        private void BtnDown_Click(object sender, RoutedEventArgs e) => MoveCondition(1);

        /// <summary>
        /// direction is -1 or +1. A move past either end is ignored; for example, with four items,
        /// moving index 3 down gives 4, which is out of range, so nothing happens. RemoveAt
        /// followed by Insert at the new index swaps the item with its neighbour. The new order is
        /// saved at once. Detail-pane edits live only in the controls, so they are not part of this
        /// save.
        /// </summary>
        private void MoveCondition(int direction)
        {
            int sel = lstConditions.SelectedIndex;
            if (sel < 0) return;
            int newIdx = sel + direction;
            if (newIdx < 0 || newIdx >= SettingsManager.Settings.Tts.Conditions.Count) return;

            var item = SettingsManager.Settings.Tts.Conditions[sel];
            SettingsManager.Settings.Tts.Conditions.RemoveAt(sel);
            SettingsManager.Settings.Tts.Conditions.Insert(newIdx, item);
            RefreshConditionsList();
            lstConditions.SelectedIndex = newIdx;
            SettingsManager.Save();
        }

        /// <summary>
        /// Validates the trimmed name first: it must not be empty, and it must not match the name
        /// of any other condition (an exact, case-sensitive comparison). The chat types are then
        /// rebuilt from the checked boxes, in grid order, and the message conditions from the rows.
        /// Only after that is the object saved and the list refreshed to show the new name.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (lstConditions.SelectedItem is TtsCondition selected)
            {
                string newName = txtConditionName.Text.Trim();
                if (string.IsNullOrEmpty(newName))
                {
                    MessageBox.Show(Localization.Get("NameRequired"), Localization.Get("Confirm"));
                    return;
                }
                if (SettingsManager.Settings.Tts.Conditions.Any(c => c != selected && c.Name == newName))
                {
                    MessageBox.Show(Localization.Get("DuplicateName"), Localization.Get("Confirm"));
                    return;
                }

                selected.Name = newName;
                selected.ChatTypes.Clear();
                foreach (var child in gridChatTypes.Children)
                {
                    if (child is CheckBox cb)
                    {
                        if (cb.IsChecked == true)
                            selected.ChatTypes.Add(cb.Content.ToString()!);
                    }
                }

                selected.MessageConditions.Clear();
                foreach (var mr in conditionRows)
                {
                    // A row is kept if it has a match type chosen or any text. A row with only an
                    // operator set is dropped. For example, a row with text "abc" and no match
                    // type is stored with the first MatchTypes entry and the "AND" operator.
                    // Because blank rows are skipped, rows 1 and 3 filled in are stored at
                    // positions 0 and 1.
                    if (mr.CmbMatch.SelectedItem != null || !string.IsNullOrEmpty(mr.TxtMatch.Text))
                    {
                        selected.MessageConditions.Add(new MessageCondition
                        {
                            MatchType = mr.CmbMatch.SelectedItem?.ToString() ?? "部分一致",
                            Text = mr.TxtMatch.Text,
                            Operator = mr.CmbOp.SelectedItem?.ToString() ?? "AND"
                        });
                    }
                }

                isDirty = false;
                RefreshConditionsList();
                UpdateSaveButtonLabel();
                SettingsManager.Save();
            }
        }

        /// <summary>
        /// Saves the settings as they stand, without touching the dirty state. It does nothing
        /// while the code is filling controls.
        /// </summary>
        private void ConditionCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            SettingsManager.Save();
        }

        // ScriptAlarmCondition Actions
        private void RefreshScriptAlarmsList()
        {
            // Same live-binding pattern as the TTS list: the first call binds
            // Settings.ScriptAlarm.Conditions, and later calls refresh the view.
            if (lstScriptAlarms.ItemsSource == null)
                lstScriptAlarms.ItemsSource = SettingsManager.Settings.ScriptAlarm.Conditions;
            else
                lstScriptAlarms.Items.Refresh();
            UpdateScriptAlarmNavButtons();
        }

        /// <summary>
        /// The alarm named "sample01" can be moved up or down, but cannot be removed, force-started
        /// or force-stopped. The force buttons are null-checked before they are enabled or
        /// disabled.
        /// </summary>
        private void UpdateScriptAlarmNavButtons()
        {
            int sel = lstScriptAlarms.SelectedIndex;
            int count = SettingsManager.Settings.ScriptAlarm.Conditions.Count;
            var selected = lstScriptAlarms.SelectedItem as ScriptAlarmCondition;
            bool isSample = selected != null && selected.Name == "sample01";

            btnScriptAlarmUp.IsEnabled = sel > 0;
            btnScriptAlarmDown.IsEnabled = sel >= 0 && sel < count - 1;
            btnScriptAlarmRemove.IsEnabled = sel >= 0 && !isSample;
            if (btnScriptAlarmForceStart != null)
                btnScriptAlarmForceStart.IsEnabled = sel >= 0 && !isSample;
            if (btnScriptAlarmForceStop != null)
                btnScriptAlarmForceStop.IsEnabled = sel >= 0 && !isSample;
        }

        private void LstScriptAlarms_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselection resets the pane to the defaults a new alarm would show: semi-transparent
            // black (alpha 128), opacity 50, and the ID hidden. As in the TTS pane, isDirty is
            // reset after the controls are cleared.
            if (lstScriptAlarms.SelectedItem is not ScriptAlarmCondition selected)
            {
                grpScriptAlarmDetails.IsEnabled = false;
                txtScriptAlarmName.Text = "";
                txtScriptAlarmRootFile.Text = "";
                txtScriptAlarmComment.Text = "";
                chkScriptAlarmUseWindow.IsChecked = false;
                chkScriptAlarmAlwaysOnTop.IsChecked = false;
                rectScriptAlarmColorPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0));
                txtScriptAlarmOpacity.Text = "50";
                txtScriptAlarmStartCondition.Text = "";
                txtScriptAlarmEndCondition.Text = "";
                txtScriptAlarmId.Text = "";
                txtScriptAlarmId.Visibility = Visibility.Collapsed;
                currentScriptAlarm = null;
                isDirty = false;
                UpdateSaveButtonLabel();
                UpdateScriptAlarmNavButtons();
                return;
            }

            if (isUpdatingUI) return;
            if (isDirty)
            {
                // Same unsaved-changes confirmation as the TTS list. Cancel reselects
                // currentScriptAlarm under the isUpdatingUI guard.
                var res = MessageBox.Show(Localization.Get("UnsavedConfirm"), Localization.Get("Confirm"), MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.Cancel)
                {
                    isUpdatingUI = true;
                    lstScriptAlarms.SelectedItem = currentScriptAlarm;
                    isUpdatingUI = false;
                    return;
                }
            }

            isUpdatingUI = true;
            try
            {
                currentScriptAlarm = selected;
                // The "sample01" alarm's pane is disabled, so its fields can be viewed but not
                // edited.
                grpScriptAlarmDetails.IsEnabled = selected.Name != "sample01";

                txtScriptAlarmName.Text = selected.Name;
                txtScriptAlarmRootFile.Text = selected.RootFilePath;
                txtScriptAlarmComment.Text = selected.Comment;

                chkScriptAlarmUseWindow.IsChecked = selected.UseWindow;
                chkScriptAlarmAlwaysOnTop.IsChecked = selected.AlwaysOnTop;
                chkScriptAlarmDebug.IsChecked = selected.IsDebug;
                // BgColorArgb holds a packed ARGB int. For example, the value
                // BtnScriptAlarmAdd_Click stores, FromArgb(128,0,0,0).ToArgb(), unpacks to A=128,
                // R=G=B=0.
                var col = System.Drawing.Color.FromArgb(selected.BgColorArgb);
                rectScriptAlarmColorPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(col.A, col.R, col.G, col.B));
                txtScriptAlarmOpacity.Text = selected.Opacity.ToString();
                txtScriptAlarmStartCondition.Text = selected.StartCondition;
                txtScriptAlarmEndCondition.Text = selected.EndCondition;

                txtScriptAlarmId.Text = "ID:" + selected.Id;
                txtScriptAlarmId.Visibility = Visibility.Visible;
            }
            finally
            {
                isUpdatingUI = false;
                isDirty = false;
                UpdateSaveButtonLabel();
                UpdateScriptAlarmNavButtons();
            }
        }

        /// <summary>
        /// Edits to script alarm fields only mark the pane dirty. They are written on Save.
        /// </summary>
        private void ScriptAlarm_TextChanged(object sender, TextChangedEventArgs e)
        {
            MarkDirty();
        }

        private void ScriptAlarm_CheckChanged(object sender, RoutedEventArgs e)
        {
            MarkDirty();
        }

        /// <summary>
        /// Unlike the handler above, this saves straight away and skips the dirty flow.
        /// </summary>
        private void ScriptAlarmCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (isUpdatingUI) return;
            SettingsManager.Save();
        }

        /// <summary>
        /// Moves the item one place up, then swaps the Index values of the two items involved, so
        /// that Index order follows list order. For example, [A(100), B(200)] with B selected
        /// becomes [B(100), A(200)]. The order is saved before the list is refreshed and the moved
        /// item reselected.
        /// </summary>
        private void BtnScriptAlarmUp_Click(object sender, RoutedEventArgs e)
        {
            int sel = lstScriptAlarms.SelectedIndex;
            if (sel <= 0) return;

            var list = SettingsManager.Settings.ScriptAlarm.Conditions;
            var item = list[sel];
            list.RemoveAt(sel);
            list.Insert(sel - 1, item);

            int tempIndex = list[sel].Index;
            list[sel].Index = list[sel - 1].Index;
            list[sel - 1].Index = tempIndex;

            SettingsManager.Save();
            RefreshScriptAlarmsList();
            lstScriptAlarms.SelectedIndex = sel - 1;
        }

        /// <summary>
        /// Mirror of the up move. For example, [A(100), B(200)] with A selected becomes [B(100),
        /// A(200)]. The last item cannot move down.
        /// </summary>
        private void BtnScriptAlarmDown_Click(object sender, RoutedEventArgs e)
        {
            int sel = lstScriptAlarms.SelectedIndex;
            var list = SettingsManager.Settings.ScriptAlarm.Conditions;
            if (sel < 0 || sel >= list.Count - 1) return;

            var item = list[sel];
            list.RemoveAt(sel);
            list.Insert(sel + 1, item);

            int tempIndex = list[sel].Index;
            list[sel].Index = list[sel + 1].Index;
            list[sel + 1].Index = tempIndex;

            SettingsManager.Save();
            RefreshScriptAlarmsList();
            lstScriptAlarms.SelectedIndex = sel + 1;
        }

        /// <summary>
        /// The name is picked the same way as for TTS conditions. Index is the current maximum plus
        /// 100: existing indexes 100 and 300 give 400, and an empty list gives 100. Unlike a new
        /// TTS condition, the new alarm is saved at once.
        /// </summary>
        private void BtnScriptAlarmAdd_Click(object sender, RoutedEventArgs e)
        {
            string baseName = Localization.CurrentLanguage == FF14TextReaderACT.Language.Japanese ? "アラーム" : "Alarm ";
            int idx = 1;
            string newName;
            while (true)
            {
                newName = baseName + idx;
                if (!SettingsManager.Settings.ScriptAlarm.Conditions.Any(c => c.Name == newName)) break;
                idx++;
            }

            int maxIdx = SettingsManager.Settings.ScriptAlarm.Conditions.Any() ? SettingsManager.Settings.ScriptAlarm.Conditions.Max(c => c.Index) : 0;

            var newCond = new ScriptAlarmCondition
            {
                Name = newName,
                Index = maxIdx + 100,
                BgColorArgb = System.Drawing.Color.FromArgb(128, 0, 0, 0).ToArgb()
            };

            SettingsManager.Settings.ScriptAlarm.Conditions.Add(newCond);
            SettingsManager.Save();
            RefreshScriptAlarmsList();
            lstScriptAlarms.SelectedItem = newCond;
        }

        /// <summary>
        /// The alarm is stopped through ScriptAlarmRunner before it is removed from the settings,
        /// then the removal is saved. The button is disabled for "sample01" by
        /// UpdateScriptAlarmNavButtons.
        /// </summary>
        private void BtnScriptAlarmRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lstScriptAlarms.SelectedItem is ScriptAlarmCondition selected)
            {
                var res = MessageBox.Show(Localization.Get("DeleteConfirm"), Localization.Get("Confirm"), MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.OK)
                {
                    ScriptAlarmRunner.ForceStop(selected);
                    SettingsManager.Settings.ScriptAlarm.Conditions.Remove(selected);
                    SettingsManager.Save();
                    RefreshScriptAlarmsList();
                }
            }
        }

        private void BtnScriptAlarmForceStart_Click(object sender, RoutedEventArgs e)
        {
            // A start is ignored while an alarm with this Id is already running.
            if (!(lstScriptAlarms.SelectedItem is ScriptAlarmCondition selected)) return;
            if (ScriptAlarmRunner.IsRunning(selected.Id)) return;
            ScriptAlarmRunner.ForceStart(selected);
        }

        private void BtnScriptAlarmForceStop_Click(object sender, RoutedEventArgs e)
        {
            // A stop is only sent while an alarm with this Id is running.
            if (!(lstScriptAlarms.SelectedItem is ScriptAlarmCondition selected)) return;
            if (!ScriptAlarmRunner.IsRunning(selected.Id)) return;
            ScriptAlarmRunner.ForceStop(selected);
        }

        /// <summary>
        /// Writes every pane field into currentScriptAlarm. The name is checked as typed, without
        /// trimming, against the other alarms. If the opacity text does not parse, the previous
        /// opacity is kept. The list is refreshed with isUpdatingUI set, so selection events raised
        /// by the refresh return at the guard, and the dirty state is cleared afterwards.
        /// </summary>
        private void BtnScriptAlarmSave_Click(object sender, RoutedEventArgs e)
        {
            if (currentScriptAlarm == null) return;

            string newName = txtScriptAlarmName.Text;
            if (SettingsManager.Settings.ScriptAlarm.Conditions.Any(c => c != currentScriptAlarm && c.Name == newName))
            {
                MessageBox.Show("同名のアラームが既に存在します。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            currentScriptAlarm.Name = newName;
            currentScriptAlarm.RootFilePath = txtScriptAlarmRootFile.Text;
            currentScriptAlarm.Comment = txtScriptAlarmComment.Text;

            currentScriptAlarm.UseWindow = chkScriptAlarmUseWindow.IsChecked ?? false;
            currentScriptAlarm.AlwaysOnTop = chkScriptAlarmAlwaysOnTop.IsChecked ?? false;
            currentScriptAlarm.IsDebug = chkScriptAlarmDebug.IsChecked ?? false;

            if (rectScriptAlarmColorPreview.Background is SolidColorBrush brush)
            {
                // The preview brush is the source of the stored color. Its channels are packed
                // into one ARGB int.
                currentScriptAlarm.BgColorArgb = System.Drawing.Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B).ToArgb();
            }

            if (int.TryParse(txtScriptAlarmOpacity.Text, out int op))
                currentScriptAlarm.Opacity = op;

            currentScriptAlarm.StartCondition = txtScriptAlarmStartCondition.Text;
            currentScriptAlarm.EndCondition = txtScriptAlarmEndCondition.Text;

            SettingsManager.Save();
            isUpdatingUI = true;
            RefreshScriptAlarmsList();
            isUpdatingUI = false;
            isDirty = false;
            UpdateSaveButtonLabel();
        }

        private void BtnScriptAlarmBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Only fills in the text box. The path is stored on the alarm when Save is pressed.
            var ofd = new OpenFileDialog { Filter = "HTML Files|*.html;*.htm|All Files|*.*" };
            if (ofd.ShowDialog() == true)
            {
                txtScriptAlarmRootFile.Text = ofd.FileName;
            }
        }

        /// <summary>
        /// Opens Explorer on the directory part of the root file path, quoted so that paths with
        /// spaces stay one argument. An empty path, or a directory that does not exist, shows an
        /// information message instead.
        /// </summary>
        private void BtnScriptAlarmOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            string path = txtScriptAlarmRootFile.Text;
            if (!string.IsNullOrEmpty(path))
            {
                string? folder = System.IO.Path.GetDirectoryName(path);
                if (System.IO.Directory.Exists(folder))
                {
                    Process.Start("explorer.exe", "\"" + folder + "\"");
                    return;
                }
            }
            MessageBox.Show("有効なファイルパスが指定されていません。", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Copies each top-level file of script_alarms/sample01 into script_alarms/&lt;alarm
        /// Id&gt;. Every "sample01" in file names and file contents is replaced by the Id, and the
        /// files are written as UTF-8 without a byte-order mark, overwriting files with the same
        /// name. For example, with Id "abc", sample01-a.html becomes abc-a.html, which is then put
        /// in the root-file box. Both directories are resolved from Environment.CurrentDirectory,
        /// so they depend on the process's working directory. The new path is only stored when Save
        /// is pressed.
        /// </summary>
        private void BtnScriptAlarmCopySample_Click(object sender, RoutedEventArgs e)
        {
            if (currentScriptAlarm == null) return;

            // Asks before replacing a root file already filled in. Cancel leaves the box
            // unchanged.
            if (!string.IsNullOrEmpty(txtScriptAlarmRootFile.Text))
            {
                var res = MessageBox.Show("既にルートファイルが設定されていますが、よろしいですか？", "確認", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Cancel) return;
            }

            string alarmsBase = System.IO.Path.Combine(Environment.CurrentDirectory, "plugin", "FF14TextReaderACT", "script_alarms");
            string sampleDir = System.IO.Path.Combine(alarmsBase, "sample01");

            if (!System.IO.Directory.Exists(sampleDir))
            {
                MessageBox.Show("サンプルデータがありません", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The target directory name is the alarm's Id, so each alarm gets its own copy of the
            // sample.
            string newGuid = currentScriptAlarm.Id;
            string dirPath = System.IO.Path.Combine(alarmsBase, newGuid);

            try
            {
                if (!System.IO.Directory.Exists(dirPath)) System.IO.Directory.CreateDirectory(dirPath);

                foreach (var file in System.IO.Directory.GetFiles(sampleDir))
                {
                    string fileName = System.IO.Path.GetFileName(file).Replace("sample01", newGuid);
                    string destFile = System.IO.Path.Combine(dirPath, fileName);
                    // Files are read as UTF-8. Replace changes every occurrence of the text.
                    string content = System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8);
                    content = content.Replace("sample01", newGuid);
                    System.IO.File.WriteAllText(destFile, content, new System.Text.UTF8Encoding(false));
                }

                string rootFile = System.IO.Path.Combine(dirPath, newGuid + "-a.html");
                // Backslashes are turned into forward slashes before the path is shown and later
                // stored.
                rootFile = rootFile.Replace("\\", "/");
                txtScriptAlarmRootFile.Text = rootFile;
                MessageBox.Show("サンプルファイルを本アラーム用にコピーしました", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failure partway through can leave some files already copied. The root-file box
                // is only changed when every file succeeded.
                MessageBox.Show("コピー中にエラーが発生しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnScriptAlarmOpacityUp_Click(object sender, RoutedEventArgs e) => UpdateNumericValue(txtScriptAlarmOpacity, 1);
        private void BtnScriptAlarmOpacityDown_Click(object sender, RoutedEventArgs e) => UpdateNumericValue(txtScriptAlarmOpacity, -1);

        /// <summary>
        /// Does nothing for an empty or whitespace-only log. The speed is the text of the selected
        /// combo item, "x1" if none is selected. The controls stay disabled until DebugManager runs
        /// the completion callback. If the call throws instead, the error is shown and the controls
        /// are re-enabled here.
        /// </summary>
        private async void BtnDebugRun_Click(object sender, RoutedEventArgs e)
        {
            string log = txtDebugLogInput.Text;
            if (string.IsNullOrWhiteSpace(log)) return;

            string speedStr = (cmbDebugSpeed.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "x1";

            SetDebugUiEnabled(false);
            try
            {
                await _debugManager.RunLogReplayAsync(log, speedStr, () =>
                {
                    SetDebugUiEnabled(true);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Debug Execution Error: " + ex.Message);
                SetDebugUiEnabled(true);
            }
        }

        private void BtnDebugStop_Click(object sender, RoutedEventArgs e)
        {
            // Asks DebugManager to stop the replay. The controls are re-enabled by the callback
            // passed in BtnDebugRun_Click.
            _debugManager.StopLogReplay();
        }

        /// <summary>
        /// The change is queued on the control's Dispatcher, so callers such as the replay's
        /// completion callback can use it from any thread. It is applied asynchronously. Run, input
        /// and speed share one state, and Stop takes the opposite one.
        /// </summary>
        private void SetDebugUiEnabled(bool enabled)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnDebugRun.IsEnabled = enabled;
                txtDebugLogInput.IsEnabled = enabled;
                cmbDebugSpeed.IsEnabled = enabled;
                btnDebugStop.IsEnabled = !enabled;
            }));
        }
    }
}
