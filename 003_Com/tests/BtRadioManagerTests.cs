using System;
using System.IO;
using System.Linq;
using System.Threading;
using Com.Evritra.Connect2;
using Windows.Devices.Radios;
using Xunit;

namespace Win7BluetoothSwitcher.Tests
{
    public class BtRadioManagerTests
    {
        static BtRadioManagerTests()
        {
            // A fresh folder, so radio files from other runs cannot set the starting state.
            Environment.SetEnvironmentVariable("STUBS_STATE_DIR", Path.Combine(Path.GetTempPath(), "switcher-tests-" + Guid.NewGuid().ToString("N")));
        }

        private static Radio Radio(RadioKind kind)
        {
            return Windows.Devices.Radios.Radio.GetRadiosAsync().Result.First(r => r.Kind == kind);
        }

        private static bool WaitFor(RadioState state)
        {
            // Up to 50 tries 100 ms apart, about five seconds, then one last read gives the
            // answer.
            for (int i = 0; i < 50 && Radio(RadioKind.Bluetooth).State != state; i++)
            {
                Thread.Sleep(100);
            }
            return Radio(RadioKind.Bluetooth).State == state;
        }

        [Fact]
        public void EnableTurnsTheBluetoothRadioOn()
        {
            Radio(RadioKind.Bluetooth).SetStateAsync(RadioState.Off).Wait();
            Assert.True(new BtRadioManager().BluetoothEnableRadio(true));
            Assert.Equal(RadioState.On, Radio(RadioKind.Bluetooth).State);
        }

        [Fact]
        public void ARadioThatCannotBeSwitchedGivesFalse()
        {
            // The radio's state cannot be written: SetStateAsync throws.
            string statePath = Path.Combine(Environment.GetEnvironmentVariable("STUBS_STATE_DIR"), "radios", "Bluetooth");
            // A directory under the state file's name makes writing that file fail; File.Delete
            // does not throw when the file is missing.
            File.Delete(statePath);
            Directory.CreateDirectory(statePath);
            try
            {
                Assert.False(new BtRadioManager().BluetoothEnableRadio(false));
            }
            finally
            {
                // Removed so that later tests can write the Bluetooth state again.
                Directory.Delete(statePath);
            }
        }

        [Fact]
        public void DisableTurnsOnlyTheBluetoothRadioOff()
        {
            Radio(RadioKind.Bluetooth).SetStateAsync(RadioState.On).Wait();
            Assert.True(new BtRadioManager().BluetoothEnableRadio(false));
            Assert.True(WaitFor(RadioState.Off));
            // The Wi-Fi radio must still be on.
            Assert.Equal(RadioState.On, Radio(RadioKind.WiFi).State);
        }
    }
}
