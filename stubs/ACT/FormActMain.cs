// Stand-in for Advanced Combat Tracker's main window: only the members the plug-in and its loader call,
// and the host's part (plug-in tabs, status labels, log lines fed through BeforeLogLineRead).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Advanced_Combat_Tracker
{
    public class FormActMain : Form
    {
        public event LogLineEventDelegate BeforeLogLineRead;

        public DirectoryInfo AppDataFolder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Advanced Combat Tracker"));
        public List<ActPluginData> ActPlugins = new List<ActPluginData>();

        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel pluginList = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };

        public FormActMain()
        {
            Text = "Advanced Combat Tracker (stand-in)";
            Width = 1000;
            Height = 700;
            var pluginsPage = new TabPage("Plugins");
            pluginsPage.Controls.Add(pluginList);
            tabs.TabPages.Add(pluginsPage);
            Controls.Add(tabs);
        }

        public ActPluginData PluginGetSelfData(IActPluginV1 pluginObj)
        {
            return ActPlugins.FirstOrDefault(p => p.pluginObj == pluginObj);
        }

        public void WriteExceptionLog(Exception ex, string MoreInfo)
        {
            // The stub only writes to the console, while ACT records the exception in its own
            // exception log.
            Console.WriteLine(MoreInfo);
            Console.WriteLine(ex.ToString());
        }

        public void RestartACT(bool showIgnoreButton, string restartMessage)
        {
            if (MessageBox.Show(restartMessage, Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Application.Restart();
            }
        }

        /// <summary>
        /// Loads a plug-in DLL into its own tab, as ACT does: a failure is shown in its status label.
        /// </summary>
        internal void LoadPlugin(string dllPath)
        {
            var file = new FileInfo(dllPath);
            var page = new TabPage(file.Name);
            var status = new Label { AutoSize = true };
            pluginList.Controls.Add(new Label { Text = file.Name, AutoSize = true });
            pluginList.Controls.Add(status);
            tabs.TabPages.Add(page);
            try
            {
                Type type = Assembly.LoadFrom(file.FullName).GetTypes().First(t => typeof(IActPluginV1).IsAssignableFrom(t) && !t.IsAbstract);
                var data = new ActPluginData { pluginFile = file, pluginObj = (IActPluginV1)Activator.CreateInstance(type) };
                ActPlugins.Add(data);
                data.pluginObj.InitPlugin(page, status);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                WriteExceptionLog(ex, "Plugin load failed: " + file.Name);
            }
        }

        /// <summary>
        /// Hands one live line (not an import) to the BeforeLogLineRead handlers.
        /// </summary>
        internal void ReadLogLine(string line)
        {
            try
            {
                // The stub passes a detected type of 0, an empty zone and not-in-combat for every
                // line, where ACT fills these from the line it parsed.
                BeforeLogLineRead?.Invoke(false, new LogLineEventArgs(line, 0, DateTime.Now, "", false));
            }
            catch (Exception ex)
            {
                WriteExceptionLog(ex, "BeforeLogLineRead handler failed.");
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            foreach (var data in ActPlugins)
            {
                try { data.pluginObj.DeInitPlugin(); } catch (Exception ex) { WriteExceptionLog(ex, "DeInitPlugin failed."); }
            }
            base.OnFormClosing(e);
        }
    }
}
