// Stand-in for Advanced Combat Tracker's plug-in types: only the members the plug-in and its loader call.
using System;
using System.IO;
using System.Windows.Forms;

namespace Advanced_Combat_Tracker
{
    public interface IActPluginV1
    {
        void InitPlugin(TabPage pluginScreenSpace, Label pluginStatusText);
        void DeInitPlugin();
    }

    public delegate void LogLineEventDelegate(bool isImport, LogLineEventArgs logInfo);

    public class LogLineEventArgs : EventArgs
    {
        public string logLine;

        public LogLineEventArgs(string LogLine, int DetectedType, DateTime DetectedTime, string DetectedZone, bool InCombat)
        {
            // Keeps only the line; ACT's class also stores type, time, zone and combat flag.
            logLine = LogLine;
        }
    }

    public class ActPluginData
    {
        public FileInfo pluginFile;
        public IActPluginV1 pluginObj;
    }

    public static class ActGlobals
    {
        public static FormActMain oFormActMain;
        public static string charName;
    }
}
