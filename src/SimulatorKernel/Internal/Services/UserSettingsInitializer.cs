/*
 * Loads kernel settings into the shared UserSettings singleton, first from a settings store and
 * then from environment variables. In the store pass, each value is read with a default and
 * written straight back. If any key was absent, the store is saved once at the end, so the
 * defaults persist. The environment pass runs second and can only switch a disable flag on. Bool
 * settings are kept in the store as integers.
 */
using System;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Common.Configuration;

namespace torneTec.Veos.Components.SimulatorKernel.Internal.Services
{
    class UserSettingsInitializer
    {
        private readonly IReadSettings readSettings;
        private readonly IWriteSettings writeSettings;
        /// <summary>
        /// Becomes true when any key was missing before its read, and stays true for the rest of
        /// the pass. Nothing in this class resets it.
        /// </summary>
        private bool saveFile = false;

        public UserSettingsInitializer(IEnvironmentAccessor2 ucdAccessor)
        {
            readSettings = ucdAccessor.ReadSettings;
            writeSettings = ucdAccessor.WriteSettings;
        }

        /// <summary>
        /// The order matters: environment flags are OR'd onto the store values, so running the
        /// store pass after them would overwrite them.
        /// </summary>
        public void ReadAndUpdate()
        {
            ReadAndUpdateUcd();
            ReadFromEnvironment();
        }

        private void ReadAndUpdateUcd()
        {
            string section = @"VeosKernel\SmartServices";
            // A missing serial number gets a random non-negative int. Because the key was missing,
            // the store is saved, so later runs read the same number back.
            UserSettings.Instance.SerialNumber = ReadAndUpdateUcdInt32(section, @"SerialNumber", new Random().Next());
            UserSettings.Instance.DisableBam = ReadAndUpdateUcdBool(section, @"DisableBam", false);
            UserSettings.Instance.DisableDsDaq = ReadAndUpdateUcdBool(section, @"DisableDsDaq", false);
            UserSettings.Instance.DisableMotMan = ReadAndUpdateUcdBool(section, @"DisableMotMan", false);
            UserSettings.Instance.DisableRtt = ReadAndUpdateUcdBool(section, @"DisableRtt", false);
            UserSettings.Instance.DisableMsgMan = ReadAndUpdateUcdBool(section, @"DisableMsgMan", false);
            UserSettings.Instance.DisableHim = ReadAndUpdateUcdBool(section, @"DisableHim", false);
            UserSettings.Instance.DisablePMap = ReadAndUpdateUcdBool(section, @"DisablePMap", false);
            UserSettings.Instance.DisableAppMan = ReadAndUpdateUcdBool(section, @"DisableAppMan", false);
            UserSettings.Instance.DisableXcp = ReadAndUpdateUcdBool(section, @"DisableXcp", false);
            UserSettings.Instance.DisableByp = ReadAndUpdateUcdBool(section, @"DisableByp", false);
            UserSettings.Instance.DisableCrashHandler = ReadAndUpdateUcdBool(section, @"DisableCrashHandler", false);

            section = @"VeosKernel\Timeouts";
            // Timeouts are stored as seconds in doubles. For example, a stored 2.5 gives a 2.5 s
            // TimeSpan, and a missing key gives 1 s.
            UserSettings.Instance.OverrunDetectionTimeout = TimeSpan.FromSeconds(ReadAndUpdateUcdDouble(section, @"OverrunDetectionTimeout", 1));
            UserSettings.Instance.AsFastAsPossibleTimeout = TimeSpan.FromSeconds(ReadAndUpdateUcdDouble(section, @"AsFastAsPossibleTimeout", 10));
            UserSettings.Instance.SoftRealTimeTimeout = TimeSpan.FromSeconds(ReadAndUpdateUcdDouble(section, @"SoftRealTimeTimeout", 10));

            // The save happens only if the writer also implements ISaveSettings.
            if (saveFile)
            {
                (writeSettings as ISaveSettings)?.Save();
            }
        }

        /// <summary>
        /// The value is lowercased, then counts as set if it parses as true or as a nonzero
        /// integer. "TRUE" and "-1" are set; "false", "0", blank or "yes" are not.
        /// </summary>
        private static bool IsEnvironmentVariableSet(string name)
        {
            var envValue = Environment.GetEnvironmentVariable(name)?.ToLowerInvariant();

            if (String.IsNullOrWhiteSpace(envValue))
            {
                return false;
            }

            bool testBool;
            int testInt;

            return (bool.TryParse(envValue, out testBool) && testBool) ||
                   (Int32.TryParse(envValue, out testInt) && testInt != 0);
        }

        /// <summary>
        /// Presence is checked before the write-back, because after it the key would always exist
        /// and the missing case could not be seen.
        /// </summary>
        private int ReadAndUpdateUcdInt32(string section, string name, int defaultValue)
        {
            CheckIfSaveIsNeeded(section, name);
            var returnValue = readSettings.ReadInt32(section, name, defaultValue);
            writeSettings.WriteInt32(section, name, returnValue);
            return returnValue;
        }

        private double ReadAndUpdateUcdDouble(string section, string name, double defaultValue)
        {
            CheckIfSaveIsNeeded(section, name);
            var returnValue = readSettings.ReadFloat64(section, name, defaultValue);
            writeSettings.WriteFloat64(section, name, returnValue);
            return returnValue;
        }

        private bool ReadAndUpdateUcdBool(string section, string name, bool defaultValue)
        {
            // Any nonzero stored integer reads as true. A stored 2 returns true and is written
            // back as 2.
            return ReadAndUpdateUcdInt32(section, name, defaultValue ? 1 : 0) != 0;
        }

        private void CheckIfSaveIsNeeded(string section, string name)
        {
            if(!readSettings.IsSet(section, name))
            {
                saveFile = true;
            }
        }

        private static void ReadFromEnvironment()
        {
            // Because of |=, a flag already true from the store stays true even if the variable is
            // "0" or unset.
            UserSettings.Instance.DisableBam |= IsEnvironmentVariableSet(@"VEOS_DISABLE_BAM");
            UserSettings.Instance.DisableDsDaq |= IsEnvironmentVariableSet(@"VEOS_DISABLE_DSDAQ");
            UserSettings.Instance.DisableMotMan |= IsEnvironmentVariableSet(@"VEOS_DISABLE_MOTMAN");
            UserSettings.Instance.DisableRtt |= IsEnvironmentVariableSet(@"VEOS_DISABLE_RTT");
            UserSettings.Instance.DisableMsgMan |= IsEnvironmentVariableSet(@"VEOS_DISABLE_MSGMAN");
            UserSettings.Instance.DisableHim |= IsEnvironmentVariableSet(@"VEOS_DISABLE_HIM");
            UserSettings.Instance.DisablePMap |= IsEnvironmentVariableSet(@"VEOS_DISABLE_PMAP");
            UserSettings.Instance.DisableAppMan |= IsEnvironmentVariableSet(@"VEOS_DISABLE_APPMAN");
            UserSettings.Instance.DisableXcp |= IsEnvironmentVariableSet(@"VEOS_DISABLE_XCP");
            UserSettings.Instance.DisableByp |= IsEnvironmentVariableSet(@"VEOS_DISABLE_BYP");
            UserSettings.Instance.DisableCrashHandler |= IsEnvironmentVariableSet(@"VEOS_DISABLE_CRASHHANDLER");
        }
    }
}
