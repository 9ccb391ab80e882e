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
            // The radios are switched when BluetoothEnableRadio returns; the process then waits ten
            // seconds before it exits.
            System.Threading.Thread.Sleep(10000);
        }
    }
}
