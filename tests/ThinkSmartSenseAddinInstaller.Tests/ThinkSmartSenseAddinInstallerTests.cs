/*
 * Checks the add-in installer through the same MEF export lookup the host uses, running Install
 * and Uninstall against the test process's registry and then reading back values under the user
 * and machine hives. The constructor and Dispose both call Clear, so every case starts and ends
 * with both hives empty. Each case seeds values with Set, calls the installer once, and asserts
 * with Get and Exists. Parallel runs are switched off because all cases share that one store.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;

using Evritra.Vantage.Addin;
using Evritra.Vantage.Installer;
using Microsoft.Win32;
using Xunit;

// Every case works on the one registry store of the test process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.Vantage.Installer.Tests
{
    public class ThinkSmartSenseAddinInstallerTests : IDisposable
    {
        private const string AddinKey = @"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin";
        private const string PluginKey = @"SOFTWARE\Evritra\ImController\PluginData\ThinkSmartSensePlugin";
        /// <summary>
        /// Nested under AddinKey, so the uninstall case's Exists check on AddinKey also shows this
        /// subtree is gone.
        /// </summary>
        private const string PowerCheckerKey = AddinKey + @"\ITS\PowerChecker";
        private const string BrightnessControlKey = AddinKey + @"\ITS\BrightnessControl";
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string OptimizerKey = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\SS";
        /// <summary>
        /// The trailing backslash lets cases append "OnBattery" or "PluggedIn" directly.
        /// </summary>
        private const string SensorKey = @"SOFTWARE\Elliptic Labs\Virtual Lock Sensor\UserSettings\";

        private readonly IAddinInstallation installer;

        public ThinkSmartSenseAddinInstallerTests()
        {
            // Mono keeps HKCU under $HOME and HKLM under $MONO_REGISTRY_PATH; both must be
            // throwaway folders, since every case wipes them.
            foreach (var variable in new[] { "HOME", "MONO_REGISTRY_PATH" })
            {
                // An unset variable becomes "", so it fails the assertion below rather than
                // throwing on StartsWith.
                var folder = Environment.GetEnvironmentVariable(variable) ?? "";
                // Trimming '/' lets a temp path such as "/tmp/" still match folders like
                // "/tmp/home". The check is only a prefix match.
                Assert.True(folder.StartsWith(Path.GetTempPath().TrimEnd('/')), variable + " must point at a temporary folder");
            }

            // Runs before composition so values left by an aborted earlier run cannot change what
            // Install sees.
            Clear();
            // An AssemblyCatalog over the installer's own assembly limits discovery to its
            // exports. GetExportedValue throws unless exactly one IAddinInstallation is exported.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(ThinkSmartSenseAddinInstaller).Assembly));
            installer = container.GetExportedValue<IAddinInstallation>();
        }

        public void Dispose()
        {
            Clear();
        }

        [Theory]
        [InlineData("N4BET50W")]
        [InlineData("N4MET21W")]
        public void InstallOnMatchingBiosSetsToastFlagsAndBothFeatures(string biosVersion)
        {
            Set(Registry.LocalMachine, BiosKey, "BIOSVersion", biosVersion);

            installer.Install("1.0.0");

            Assert.Equal(1, Get(Registry.CurrentUser, PluginKey, "UltraPerformanceMessage"));
            Assert.Equal(1, Get(Registry.CurrentUser, PluginKey, "DisableByAddin"));
            // No toast flag here, because UltraPerformanceMessage was not set before Install.
            // Compare the case below, where a preset message with no DisableByAddin does set
            // DisableUPToast.
            Assert.Null(Get(Registry.CurrentUser, AddinKey, "DisableUPToast"));
            Assert.Equal(1, Get(Registry.CurrentUser, PowerCheckerKey, "CurrentSetting"));
            Assert.Equal(1, Get(Registry.CurrentUser, BrightnessControlKey, "CurrentSetting"));
        }

        [Fact]
        public void UninstallEnablesSensorAndDeletesAddinKey()
        {
            // Every value starts at 0, so each asserted 1 must have been written by Uninstall.
            Set(Registry.CurrentUser, PowerCheckerKey, "CurrentSetting", 0);
            Set(Registry.CurrentUser, BrightnessControlKey, "CurrentSetting", 0);
            Set(Registry.CurrentUser, PluginKey, "DisableByAddin", 1);
            Set(Registry.LocalMachine, SensorKey + "OnBattery", "Enable", 0);
            Set(Registry.LocalMachine, SensorKey + "PluggedIn", "Enable", 0);

            installer.Uninstall();

            Assert.False(Exists(Registry.CurrentUser, AddinKey));
            // Uninstall leaves DisableByAddin at 1 rather than clearing it.
            Assert.Equal(1, Get(Registry.CurrentUser, PluginKey, "DisableByAddin"));
            Assert.Equal(1, Get(Registry.LocalMachine, SensorKey + "OnBattery", "Enable"));
            Assert.Equal(1, Get(Registry.LocalMachine, SensorKey + "PluggedIn", "Enable"));
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData(1, false)]
        public void InstallDisablesToastOnlyWhenMessageIsSetAndNotByAddin(object disableByAddin, bool toastDisabled)
        {
            Set(Registry.CurrentUser, PluginKey, "UltraPerformanceMessage", 1);
            if (disableByAddin != null)
            {
                Set(Registry.CurrentUser, PluginKey, "DisableByAddin", disableByAddin);
            }

            installer.Install(null);

            // The cast gives both branches of the conditional the type object. Example: with
            // DisableByAddin absent, DisableUPToast is expected to be 1.
            Assert.Equal(toastDisabled ? 1 : (object)null, Get(Registry.CurrentUser, AddinKey, "DisableUPToast"));
            // In the disabled case DisableByAddin must stay absent, so Install does not write it
            // on that path.
            Assert.Equal(toastDisabled ? null : (object)1, Get(Registry.CurrentUser, PluginKey, "DisableByAddin"));
        }

        [Theory]
        [InlineData(2, false)]
        [InlineData("not a number", true)]
        public void InstallKeepsPowerCheckerOnlyBelowOptimizerVersionTwo(object version, bool kept)
        {
            Set(Registry.LocalMachine, BiosKey, "BIOSVersion", "N4BET50W");
            // An int is stored as a DWORD and a string as a string value. Version 2 drops the
            // PowerChecker key, while the non-numeric string keeps it.
            Set(Registry.LocalMachine, OptimizerKey, "Version", version);
            // The unrelated "Other" value keeps the key non-empty, so a false Exists proves the
            // whole key was deleted, not just CurrentSetting.
            Set(Registry.CurrentUser, PowerCheckerKey, "Other", 0);

            installer.Install("1.0.0");

            Assert.Equal(kept, Exists(Registry.CurrentUser, PowerCheckerKey));
            Assert.Equal(kept ? 1 : (object)null, Get(Registry.CurrentUser, PowerCheckerKey, "CurrentSetting"));
            Assert.Equal(1, Get(Registry.CurrentUser, BrightnessControlKey, "CurrentSetting"));
        }

        [Fact]
        public void InstallKeepsExistingCurrentSettings()
        {
            Set(Registry.LocalMachine, BiosKey, "BIOSVersion", "N4BET50W");
            Set(Registry.CurrentUser, PowerCheckerKey, "CurrentSetting", 0);
            Set(Registry.CurrentUser, BrightnessControlKey, "CurrentSetting", 0);

            installer.Install("1.0.0");

            // Existing 0 settings survive Install, so only missing CurrentSetting values are
            // filled with 1.
            Assert.Equal(0, Get(Registry.CurrentUser, PowerCheckerKey, "CurrentSetting"));
            Assert.Equal(0, Get(Registry.CurrentUser, BrightnessControlKey, "CurrentSetting"));
        }

        [Theory]
        [InlineData(true, "XN4BET50W")]
        [InlineData(true, null)]
        [InlineData(false, null)]
        public void InstallOnOtherOrMissingBiosOnlySetsToastFlags(bool biosKeyExists, string biosVersion)
        {
            // The three rows cover a key with a non-matching version, a key with no BIOSVersion
            // value, and no key at all. "XN4BET50W" contains a matching version but still counts
            // as other.
            if (biosKeyExists)
            {
                Registry.LocalMachine.CreateSubKey(BiosKey).Close();
            }
            if (biosVersion != null)
            {
                Set(Registry.LocalMachine, BiosKey, "BIOSVersion", biosVersion);
            }

            installer.Install("1.0.0");

            Assert.Equal(1, Get(Registry.CurrentUser, PluginKey, "UltraPerformanceMessage"));
            // The toast flag is still written, but no ITS subtree is created.
            Assert.False(Exists(Registry.CurrentUser, AddinKey + @"\ITS"));
        }

        [Fact]
        public void UninstallDoesNotCreateMissingSensorKey()
        {
            // Only PluggedIn exists, so Uninstall must update it without creating OnBattery.
            Set(Registry.LocalMachine, SensorKey + "PluggedIn", "Enable", 0);

            installer.Uninstall();

            Assert.False(Exists(Registry.LocalMachine, SensorKey + "OnBattery"));
            Assert.Equal(1, Get(Registry.LocalMachine, SensorKey + "PluggedIn", "Enable"));
        }

        /// <summary>
        /// Deletes every subkey of both roots. This is why the constructor insists on throwaway
        /// folders.
        /// </summary>
        private static void Clear()
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (var name in root.GetSubKeyNames())
                {
                    root.DeleteSubKeyTree(name);
                }
            }
        }

        private static void Set(RegistryKey root, string path, string name, object value)
        {
            using (var key = root.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        private static object Get(RegistryKey root, string path, string name)
        {
            using (var key = root.OpenSubKey(path))
            {
                // A missing key and a missing value both give null, so asserts can compare absence
                // with null.
                return key == null ? null : key.GetValue(name);
            }
        }

        private static bool Exists(RegistryKey root, string path)
        {
            using (var key = root.OpenSubKey(path))
            {
                return key != null;
            }
        }
    }
}
