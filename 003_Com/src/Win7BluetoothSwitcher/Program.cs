using Windows.Devices.Radios;
using Com.Evritra.Connect2;

namespace Win7BluetoothSwitcher
{
     class Program
    {
        static void Main(string[] args)
        {
            BtRadioManager radioManager = new BtRadioManager();
            radioManager.BluetoothEnableRadio(true);
            // SetBTState is async void and returns at its first await, so this sleep is all that
            // keeps the process alive while the radios change state.
            System.Threading.Thread.Sleep(10000);
        }
    }
}
