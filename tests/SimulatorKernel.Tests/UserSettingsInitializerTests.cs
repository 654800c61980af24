/*
 * Tests UserSettingsInitializer against Store, an in-memory settings backend keyed "section/name"
 * that counts Save calls. ReadAndUpdate reads the stored values into UserSettings.Instance, writes
 * missing keys back with their defaults, and saves only when it wrote something. VEOS_DISABLE_*
 * environment variables can only switch services off: the store's value is kept unless the
 * variable asks to disable.
 */
using System;
using System.Collections.Generic;
using torneTec.Common.Configuration;
using torneTec.Veos.Components.SimulatorKernel.Internal.Services;
using torneTec.Veos.Libraries.SimulationCore;
using Xunit;

namespace SimulatorKernel.Tests
{
    public class UserSettingsInitializerTests
    {
        /// <summary>
        /// The class serves as both the environment accessor and its reader and writer, so
        /// everything the initializer reads or writes lands in Values.
        /// </summary>
        private sealed class Store : IEnvironmentAccessor2, IReadSettings, IWriteSettings, ISaveSettings
        {
            public readonly Dictionary<string, double> Values = new();
            public int Saves;

            public IReadSettings ReadSettings => this;
            public IWriteSettings WriteSettings => this;
            public bool IsSet(string section, string name) => Values.ContainsKey(section + "/" + name);
            /// <summary>
            /// Integers go through the double dictionary and are truncated by the cast, so 1.9
            /// would read as 1.
            /// </summary>
            public int ReadInt32(string section, string name, int defaultValue) => (int)ReadFloat64(section, name, defaultValue);
            public double ReadFloat64(string section, string name, double defaultValue) => Values.TryGetValue(section + "/" + name, out var value) ? value : defaultValue;
            public void WriteInt32(string section, string name, int value) => Values[section + "/" + name] = value;
            public void WriteFloat64(string section, string name, double value) => Values[section + "/" + name] = value;
            /// <summary>
            /// Saves counts calls, so a test can prove the write-back happened in exactly one save.
            /// </summary>
            public void Save() => Saves++;
        }

        [Fact]
        public void MissingKeysAreWrittenBackWithDefaultsAndSavedOnce()
        {
            var store = new Store();
            // The value is read as seconds: 0.5 becomes TimeSpan.FromSeconds(0.5) below.
            store.Values[@"VeosKernel\Timeouts/SoftRealTimeTimeout"] = 0.5;

            new UserSettingsInitializer(store).ReadAndUpdate();

            Assert.Equal(1, store.Saves);
            // DisableBam was absent, so it was written back as 0.
            Assert.Equal(0, store.Values[@"VeosKernel\SmartServices/DisableBam"]);
            // AsFastAsPossibleTimeout was absent too and got its default of 10.
            Assert.Equal(10, store.Values[@"VeosKernel\Timeouts/AsFastAsPossibleTimeout"]);
            Assert.Equal(TimeSpan.FromSeconds(0.5), UserSettings.Instance.SoftRealTimeTimeout);
            var serialNumber = UserSettings.Instance.SerialNumber;

            // All keys exist now, so this run writes nothing, Saves stays 1, and the serial number
            // is kept.
            new UserSettingsInitializer(store).ReadAndUpdate();

            Assert.Equal(1, store.Saves);
            Assert.Equal(serialNumber, UserSettings.Instance.SerialNumber);
        }

        [Fact]
        public void EnvironmentSwitchesServicesOffButNeverOn()
        {
            var store = new Store();
            store.Values[@"VeosKernel\SmartServices/DisableRtt"] = 1;
            // Environment variables are process-wide, so finally clears them to keep them out of
            // other tests.
            Environment.SetEnvironmentVariable("VEOS_DISABLE_RTT", "0");
            Environment.SetEnvironmentVariable("VEOS_DISABLE_BAM", "1");
            Environment.SetEnvironmentVariable("VEOS_DISABLE_HIM", "false");
            try
            {
                new UserSettingsInitializer(store).ReadAndUpdate();
            }
            finally
            {
                Environment.SetEnvironmentVariable("VEOS_DISABLE_RTT", null);
                Environment.SetEnvironmentVariable("VEOS_DISABLE_BAM", null);
                Environment.SetEnvironmentVariable("VEOS_DISABLE_HIM", null);
            }

            // The store's 1 wins over the variable's "0": a variable never switches a service back
            // on.
            Assert.True(UserSettings.Instance.DisableRtt);
            Assert.True(UserSettings.Instance.DisableBam);
            // HIM is off in neither the store nor the environment, since "false" does not disable
            // it.
            Assert.False(UserSettings.Instance.DisableHim);
        }
    }
}
