/*
 * Checks host-side pieces: language fallback in Localization, the stop commands BouyomiChanClient
 * sends, removal of old update files, and the separate loader assembly's error path and assembly
 * resolver. Types of the assembly referenced under the alias loader are named with loader::,
 * keeping them apart from the main plug-in's namespace of the same name. Static state such as the
 * current language and the TTS port is changed in place.
 */
extern alias loader;

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Advanced_Combat_Tracker;
using FF14TextReaderACT;
using Xunit;

namespace FF14TextReaderACT.Tests
{
    public class HostTests
    {
        [Fact]
        public void LocalizationFallsBackToEnglishThenToTheKey()
        {
            var language = Localization.CurrentLanguage;
            try
            {
                // 99 is no defined Language, so the lookup has to fall back.
                Localization.CurrentLanguage = (Language)99;
                Assert.Equal("Settings", Localization.Get("Settings"));
                Localization.CurrentLanguage = Language.Japanese;
                Assert.Equal("設定", Localization.Get("Settings"));
                Assert.Equal("NoSuchKey", Localization.Get("NoSuchKey"));
            }
            finally
            {
                // The static language is put back even if an assertion fails.
                Localization.CurrentLanguage = language;
            }
        }

        [Fact]
        public async Task StopAllSendsClearTasksThenSkip()
        {
            // Port 0 lets the system pick a free port, read back below and given to the TTS
            // settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                SettingsManager.Settings.Tts.LocalTcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;

                // The test expects two connections in turn, the first carrying 0x0040 (clear
                // tasks) and the second 0x0030 (skip), each as one 16-bit value.
                await BouyomiChanClient.StopAllAsync();

                foreach (short command in new short[] { 0x0040, 0x0030 })
                {
                    using (var client = await listener.AcceptTcpClientAsync())
                    using (var reader = new BinaryReader(client.GetStream()))
                    {
                        // BinaryReader reads the 16-bit command little-endian.
                        Assert.Equal(command, reader.ReadInt16());
                    }
                }
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void CleanupRemovesUpdateLeftoversOlderThanADay()
        {
            // The folder sits under the plug-in assembly's folder, where the test expects
            // CleanupOldFiles to look.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(UpdateManager).Assembly.Location), "cleanup_test");
            Directory.CreateDirectory(dir);
            string oldFile = Path.Combine(dir, "a.dll.update_old");
            string newFile = Path.Combine(dir, "b.dll.update_old");
            File.WriteAllText(oldFile, "");
            File.WriteAllText(newFile, "");
            // Only this file is dated two days back; the other keeps the current time, so the
            // one-day limit falls between them.
            File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-2));

            UpdateManager.CleanupOldFiles();

            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(newFile));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LoaderWithoutSelfDataShowsItsErrorInTheStatusLabel()
        {
            // ACT's plug-in list holds no entry for the loader, so PluginGetSelfData finds nothing
            // and returns null.
            if (ActGlobals.oFormActMain == null) ActGlobals.oFormActMain = new FormActMain();
            var status = new Label();

            new loader::FF14TextReaderACT.Loader.PluginLoader().InitPlugin(new TabPage(), status);

            Assert.Equal("Loader Error: Could not get plugin self data from ACT.", status.Text);
        }

        [Fact]
        public void LoaderResolverFindsAssembliesBySimpleNameInItsFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "resolver_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A .NET Framework dynamic assembly saved to disk gives a real, empty
            // ResolverProbe.dll outside the test's own probing folders.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ResolverProbe"), System.Reflection.Emit.AssemblyBuilderAccess.Save, dir);
            builder.DefineDynamicModule("ResolverProbe.dll", "ResolverProbe.dll");
            builder.Save("ResolverProbe.dll");

            loader::FF14TextReaderACT.AssemblyResolver.Initialize(dir);
            var assembly = Assembly.Load("ResolverProbe, Version=1.2.3.4");

            // The location shows the DLL was loaded from the resolver's folder.
            Assert.Equal(Path.Combine(dir, "ResolverProbe.dll"), assembly.Location);
        }
    }
}
