/*
 * Acts as the plugin entry point ACT loads, and hands the work to a second plugin assembly kept in
 * a "dll" subfolder next to itself. On start it logs both paths and points the assembly resolver
 * and the native DLL search path at that subfolder. Only then does it load the inner assembly,
 * create its FF14TextReaderPlugin and pass ACT's tab page and status label through. Any failure in
 * these steps is shown in the status label and written to ACT's log rather than thrown. Shutdown
 * is forwarded to the inner plugin only if an instance was created.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Advanced_Combat_Tracker;

namespace FF14TextReaderACT.Loader
{
    public class PluginLoader : IActPluginV1
    {
        private IActPluginV1 _plugin;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetDllDirectory(string lpPathName);

        public void InitPlugin(TabPage pluginScreenSpace, Label pluginStatusText)
        {
            try
            {
                // 1. Precise Path Resolution using ACT's internal data
                var pluginData = ActGlobals.oFormActMain.PluginGetSelfData(this);
                if (pluginData == null || pluginData.pluginFile == null)
                {
                    throw new Exception("Could not get plugin self data from ACT.");
                }

                // pluginData.pluginFile is FileInfo for FF14TextReaderACT.Loader.dll
                string loaderFullPath = pluginData.pluginFile.FullName;
                string loaderDir = pluginData.pluginFile.DirectoryName;
                
                if (string.IsNullOrEmpty(loaderDir)) throw new Exception("Invalid Loader directory from ACT data.");

                // For a loader at Plugins\Reader\FF14TextReaderACT.Loader.dll, this gives
                // Plugins\Reader\dll.
                string pluginDir = Path.Combine(loaderDir, "dll");

                // Diagnostic logging to ACT
                ActGlobals.oFormActMain?.WriteExceptionLog(new Exception($"Loader location = {loaderFullPath}"), "FF14TextReaderACT Debug");
                ActGlobals.oFormActMain?.WriteExceptionLog(new Exception($"Plugin directory = {pluginDir}"), "FF14TextReaderACT Debug");

                // 2. Initialize Modular Resolver
                AssemblyResolver.Initialize(pluginDir);

                // 3. Set DLL Directory for unmanaged/safe loading
                SetDllDirectory(pluginDir);

                // 4. Load the real plugin manually
                string targetPath = Path.Combine(pluginDir, "FF14TextReaderACT.dll");
                if (!File.Exists(targetPath))
                {
                    throw new FileNotFoundException($"Real Plugin DLL not found at: {targetPath}");
                }

                // The resolver and DLL directory must already be set here, so that the inner
                // assembly's dependencies and native libraries are looked up in the same
                // subfolder.
                Assembly realAssembly = Assembly.LoadFrom(targetPath);
                // The lookup uses the namespace-qualified name and returns null rather than
                // throwing when no such type exists.
                Type pluginType = realAssembly.GetType("FF14TextReaderACT.FF14TextReaderPlugin");
                
                if (pluginType == null)
                {
                    throw new Exception("Could not find FF14TextReaderACT.FF14TextReaderPlugin type in the assembly.");
                }

                // If the type does not implement IActPluginV1, the cast throws and the catch below
                // reports it.
                _plugin = (IActPluginV1)Activator.CreateInstance(pluginType);
                _plugin.InitPlugin(pluginScreenSpace, pluginStatusText);
            }
            catch (Exception ex)
            {
                // If the inner InitPlugin throws, _plugin has already been assigned, so
                // DeInitPlugin will still be forwarded to it later.
                string msg = "Loader Error: " + ex.Message;
                pluginStatusText.Text = msg;
                ActGlobals.oFormActMain?.WriteExceptionLog(ex, "FF14TextReaderACT Loader Error");
            }
        }

        public void DeInitPlugin()
        {
            // _plugin stays null when loading failed before an instance was created, so shutdown
            // then does nothing.
            if (_plugin != null)
            {
                _plugin.DeInitPlugin();
            }
        }
    }
}
