// Stand-in for the Windows Runtime API Windows.Devices.Radios, which only Windows has. This
// machine has a Bluetooth and a Wi-Fi radio; their on/off states are files in the stand-ins'
// shared state folder (radios/Bluetooth, radios/WiFi: On or Off, On when missing), so that the
// FoxTool and ManagedWiFi stand-ins see what is set here.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Stubs;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        WiFi = 1,
        Bluetooth = 3
    }

    public enum RadioState
    {
        On = 1,
        Off = 2
    }

    public enum RadioAccessStatus
    {
        Allowed = 1
    }

    public sealed class Radio
    {
        private Radio(RadioKind kind)
        {
            Kind = kind;
        }

        public RadioKind Kind { get; private set; }

        public RadioState State
        {
            get
            {
                string path = StatePath;
                return File.Exists(path) && File.ReadAllText(path).Trim() == RadioState.Off.ToString() ? RadioState.Off : RadioState.On;
            }
        }

        private string StatePath
        {
            get { return Path.Combine(StubState.Folder("radios"), Kind.ToString()); }
        }

        public Task<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            return Task.Run(() =>
            {
                File.WriteAllText(StatePath, value.ToString());
                return RadioAccessStatus.Allowed;
            });
        }

        public static Task<RadioAccessStatus> RequestAccessAsync()
        {
            return Task.FromResult(RadioAccessStatus.Allowed);
        }

        public static Task<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return Task.FromResult<IReadOnlyList<Radio>>(new[] { new Radio(RadioKind.Bluetooth), new Radio(RadioKind.WiFi) });
        }
    }
}
