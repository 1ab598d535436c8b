/*
 * Lets the process find assemblies that the normal probing can't find. Initialize stores a folder,
 * its bin subfolder and an x64 or x86 subfolder matching the process bitness, then hooks the
 * AppDomain's resolve event. When the runtime fails to bind a name, the handler first returns an
 * already loaded assembly with the exact full name. Otherwise it loads the first file named after
 * the simple assembly name found in those folders, in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace FF14TextReaderACT
{
    /// <summary>
    /// Modular assembly resolution handler.
    /// Allows adding multiple probing directories and robust error handling.
    /// </summary>
    public static class AssemblyResolver
    {
        private static readonly List<string> Directories = new List<string>();
        private static bool isInitialized = false;

        public static void Initialize(string pluginDir)
        {
            // Repeat calls return here, so the folders are added and the handler is subscribed
            // only once.
            if (isInitialized) return;
            
            // With a missing or empty folder no search paths are added, but the handler is still
            // hooked and can only match assemblies already loaded.
            if (!string.IsNullOrEmpty(pluginDir) && Directory.Exists(pluginDir))
            {
                Directories.Add(pluginDir);
                Directories.Add(Path.Combine(pluginDir, "bin"));
                
                // Add architecture specific subdirs
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                Directories.Add(Path.Combine(pluginDir, arch));
            }

            AppDomain.CurrentDomain.AssemblyResolve += CustomAssemblyResolve;
            isInitialized = true;
        }

        private static Assembly CustomAssemblyResolve(object sender, ResolveEventArgs e)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only an exact full-name match counts here, so an already loaded assembly with
                // another version falls through to the file search.
                if (assembly.FullName == e.Name) return assembly;
            }

            AssemblyName requestedName = new AssemblyName(e.Name);
            foreach (string dir in Directories)
            {
                string path = Path.Combine(dir, requestedName.Name + ".dll");
                if (File.Exists(path))
                {
                    try
                    {
                        // A load failure is dropped and the next folder is tried.
                        return Assembly.LoadFrom(path);
                    }
                    catch {}
                }
            }

            // Returning null leaves the binding failure to the runtime.
            return null;
        }
    }
}
