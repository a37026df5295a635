/*
 * Installs and uninstalls the add-in by adjusting Windows registry values in the current-user and
 * local-machine hives, and is exported through MEF as an IAddinInstallation. Install first updates
 * a pair of plugin flags. Then, only when the BIOS version string matches the expected prefixes,
 * it seeds or removes a power-checker setting depending on a service-reported version, and seeds a
 * brightness setting. Uninstall re-enables two sensor settings in the 64-bit machine view and then
 * deletes the add-in's whole per-user data tree. Each helper opens its own keys, swallows every
 * exception and closes what it opened in finally, so no failing step stops the later ones.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;

using Evritra.Vantage.Addin;
using Microsoft.Win32;

namespace Evritra.Vantage.Installer
{
    /// <summary>
    /// The Export attribute lets a MEF container supply this class wherever an IAddinInstallation
    /// import is requested.
    /// </summary>
    [Export(typeof(IAddinInstallation))]
    public class ThinkSmartSenseAddinInstaller : IAddinInstallation
    {
        /// <summary>
        /// Runs its steps in a fixed order, and every helper catches its own failures, so a
        /// registry error in one step still lets the later steps run.
        /// </summary>
        public void Install(string previousVersion)
        {
            SetUltraPerformanceModeRegistry();

            // On machines whose BIOS does not match, the power-checker key is neither seeded nor
            // deleted.
            if (IsEfficiencyOptimizerV1Supported())
            {
                // A missing key or Version value reads as 0, so such machines take the seeding
                // branch. For example, Version 1 seeds the setting, while Version 2 or higher
                // deletes the PowerChecker subkey.
                if (GetEfficiencyOptimizerVersion() < 2)
                {
                    SetEfficiencyOptimizerRegistry();
                }
                else
                {
                    DeleteEfficiencyOptimizerRegistry();
                }
            }

            // Uses the same BIOS prefix test as the power-checker branch, so both features apply
            // on exactly the same machines.
            if (IsBrightnessControlSupported())
            {
                SetBrightnessControlRegistry();
            }
        }

        /// <summary>
        /// The sensor settings live in the machine hive, and the add-in data lives in the user
        /// hive, so the two steps do not depend on each other.
        /// </summary>
        public void Uninstall()
        {
            EnableUltraSoundHPD();

            CleanupAddinRegistry();
        }

        /// <summary>
        /// Acts on two DWORD flags in the plugin-data key. If UltraPerformanceMessage is already 1
        /// and DisableByAddin is anything but 1, it writes DisableUPToast=1 into the add-in key;
        /// otherwise it sets both plugin flags to 1. On a first run, the defaults 0 and 10 fail the
        /// test, so both flags become 1. A later run then finds DisableByAddin=1 and rewrites the
        /// same flags.
        /// </summary>
        private void SetUltraPerformanceModeRegistry()
        {
            RegistryKey ultraPerformanceModeKey = null;
            const string CurrentUserAddinsRegKey = @"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin";

            RegistryKey pluginDataKey = null;
            const string PluginDataRegKey = @"SOFTWARE\Evritra\ImController\PluginData\ThinkSmartSensePlugin";

            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, with write
                // access, so the flags can be written even on a first run.
                pluginDataKey = Registry.CurrentUser.CreateSubKey(PluginDataRegKey, true);
                ultraPerformanceModeKey = Registry.CurrentUser.CreateSubKey(CurrentUserAddinsRegKey, true);

                if (pluginDataKey != null && ultraPerformanceModeKey != null)
                {
                    // The int casts expect DWORD values. A value of another type throws, and the
                    // catch turns that into a silent no-op.
                    if ((int)pluginDataKey.GetValue("UltraPerformanceMessage", 0) == 1 && (int)pluginDataKey.GetValue("DisableByAddin", 10) != 1)
                    {
                        ultraPerformanceModeKey.SetValue("DisableUPToast", 1);
                    }
                    else
                    {
                        pluginDataKey.SetValue("UltraPerformanceMessage", 1);
                        pluginDataKey.SetValue("DisableByAddin", 1);
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (pluginDataKey != null)
                {
                    pluginDataKey.Close();
                }

                if (ultraPerformanceModeKey != null)
                {
                    ultraPerformanceModeKey.Close();
                }
            }
        }

        /// <summary>
        /// Reads BIOSVersion from the hardware description in read-only mode and reports whether it
        /// starts with N4B or N4M. A missing key, a missing value or any exception yields false.
        /// </summary>
        private bool IsEfficiencyOptimizerV1Supported()
        {
            bool bRet = false;
            RegistryKey BIOSVersionKey = null;

            try
            {
                BIOSVersionKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false);
                if (BIOSVersionKey == null)
                {
                    return bRet;
                }

                var regex = new Regex("^N4B.*|^N4M.*", RegexOptions.Compiled);
                // If BIOSVersion is missing, GetValue returns null and ToString throws, which the
                // catch maps to false.
                var BIOSVersion = BIOSVersionKey.GetValue("BIOSVersion").ToString();
                // Returning from inside try still runs finally, so the key is closed on this path
                // too.
                return regex.IsMatch(BIOSVersion);
            }
            catch
            {
                bRet = false;
            }
            finally
            {
                if (BIOSVersionKey != null)
                {
                    BIOSVersionKey.Close();
                }
            }

            return bRet;
        }

        /// <summary>
        /// Returns the Version value as a UInt32. A missing key or value gives 0. A value that
        /// cannot be converted, such as a negative number or a non-numeric string, also ends as 0
        /// through the catch.
        /// </summary>
        private UInt32 GetEfficiencyOptimizerVersion()
        {
            UInt32 bRet = 0;
            RegistryKey EfficiencyOptimizerVersionKey = null;

            try
            {
                EfficiencyOptimizerVersionKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\SS", false);
                if (EfficiencyOptimizerVersionKey == null)
                {
                    return bRet;
                }
                bRet = Convert.ToUInt32(EfficiencyOptimizerVersionKey.GetValue("Version", 0));
            }
            catch
            {
                bRet = 0;
            }
            finally
            {
                if (EfficiencyOptimizerVersionKey != null)
                {
                    EfficiencyOptimizerVersionKey.Close();
                }
            }
            return bRet;
        }

        /// <summary>
        /// Creates the PowerChecker key if needed and writes CurrentSetting=1 only when that value
        /// is absent, so any existing value is kept on reinstall or upgrade.
        /// </summary>
        private void SetEfficiencyOptimizerRegistry()
        {
            const string PowerCheckerPath = @"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin\ITS\PowerChecker";
            RegistryKey PowerCheckerKey = null;

            try
            {
                PowerCheckerKey = Registry.CurrentUser.CreateSubKey(PowerCheckerPath, true);
                if (PowerCheckerKey == null)
                {
                    return;
                }

                if (PowerCheckerKey.GetValueNames().Contains("CurrentSetting") == false)
                {
                    PowerCheckerKey.SetValue("CurrentSetting", 1);
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (PowerCheckerKey != null)
                {
                    PowerCheckerKey.Close();
                }
            }
        }

        /// <summary>
        /// Applies the same BIOS test, with the same results, as IsEfficiencyOptimizerV1Supported.
        /// </summary>
        private bool IsBrightnessControlSupported()
        {
            bool bRet = false;
            RegistryKey BIOSVersionKey = null;

            try
            {
                BIOSVersionKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false);
                if (BIOSVersionKey == null)
                {
                    return bRet;
                }

                var regex = new Regex("^N4B.*|^N4M.*", RegexOptions.Compiled);
                var BIOSVersion = BIOSVersionKey.GetValue("BIOSVersion").ToString();
                return regex.IsMatch(BIOSVersion);
            }
            catch
            {
                bRet = false;
            }
            finally
            {
                if (BIOSVersionKey != null)
                {
                    BIOSVersionKey.Close();
                }
            }

            return bRet;
        }

        /// <summary>
        /// Works like SetEfficiencyOptimizerRegistry for the BrightnessControl key: it seeds
        /// CurrentSetting=1 only if that value is absent.
        /// </summary>
        private void SetBrightnessControlRegistry()
        {
            const string BrightnessControlPath = @"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin\ITS\BrightnessControl";
            RegistryKey BrightnessControlKey = null;

            try
            {
                BrightnessControlKey = Registry.CurrentUser.CreateSubKey(BrightnessControlPath, true);
                if (BrightnessControlKey == null)
                {
                    return;
                }

                if (BrightnessControlKey.GetValueNames().Contains("CurrentSetting") == false)
                {
                    BrightnessControlKey.SetValue("CurrentSetting", 1);
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (BrightnessControlKey != null)
                {
                    BrightnessControlKey.Close();
                }
            }
        }

        /// <summary>
        /// Opens the machine hive in its 64-bit view explicitly, so a 32-bit process reaches the
        /// same keys a 64-bit process would. Each setting key is only opened, never created, so
        /// Enable is set to 1 only where the key already exists.
        /// </summary>
        private void EnableUltraSoundHPD()
        {
            RegistryKey SPHDKey = null;
            RegistryKey OnBatteryKey = null;
            RegistryKey PluggedInKey = null;

            try
            {
                SPHDKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (SPHDKey == null)
                {
                    return;
                }

                OnBatteryKey = SPHDKey.OpenSubKey(@"SOFTWARE\Elliptic Labs\Virtual Lock Sensor\UserSettings\OnBattery", true);
                if (OnBatteryKey != null)
                {
                    OnBatteryKey.SetValue("Enable", 1, RegistryValueKind.DWord);
                }

                PluggedInKey = SPHDKey.OpenSubKey(@"SOFTWARE\Elliptic Labs\Virtual Lock Sensor\UserSettings\PluggedIn", true);
                if (PluggedInKey != null)
                {
                    PluggedInKey.SetValue("Enable", 1, RegistryValueKind.DWord);
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (OnBatteryKey != null)
                {
                    OnBatteryKey.Close();
                }

                if (PluggedInKey != null)
                {
                    PluggedInKey.Close();
                }

                // The base key is closed after the subkeys that were opened from it.
                if (SPHDKey != null)
                {
                    SPHDKey.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the add-in's per-user key and all its subkeys, including the ITS settings seeded
        /// at install. The false argument makes an already-missing subtree a no-op rather than an
        /// exception.
        /// </summary>
        private void CleanupAddinRegistry()
        {
            RegistryKey VantageServiceRootKey = null;
            const string AddinRegistryPath = @"SOFTWARE\Evritra\VantageService\AddinData";

            try
            {
                // The parent is opened writable because deleting a child tree needs write access
                // to it.
                VantageServiceRootKey = Registry.CurrentUser.OpenSubKey(AddinRegistryPath, true);
                if (VantageServiceRootKey == null)
                {
                    return;
                }

                VantageServiceRootKey.DeleteSubKeyTree("ThinkSmartSenseAddin", false);
            }
            catch
            {
                return;
            }
            finally
            {
                if (VantageServiceRootKey != null)
                {
                    VantageServiceRootKey.Close();
                }
            }
        }

        /// <summary>
        /// Removes only the PowerChecker subkey and leaves its BrightnessControl sibling in place.
        /// The false argument tolerates a PowerChecker key that is already absent.
        /// </summary>
        private void DeleteEfficiencyOptimizerRegistry()
        {
            RegistryKey ITSKey = null;
            const string ITSRegistryPath = @"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin\ITS";

            try
            {
                // OpenSubKey does not create the ITS key, so if install never seeded it there is
                // nothing to delete and the method returns.
                ITSKey = Registry.CurrentUser.OpenSubKey(ITSRegistryPath, true);
                if (ITSKey == null)
                {
                    return;
                }

                ITSKey.DeleteSubKey("PowerChecker", false);
            }
            catch
            {
                return;
            }
            finally
            {
                if (ITSKey != null)
                {
                    ITSKey.Close();
                }
            }
        }
    }
}
