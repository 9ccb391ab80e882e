using System;
using System.Threading.Tasks;
using Windows.Devices.Radios;

namespace Com.Evritra.Connect2
{
    public class BtRadioManager
    {

        /// <summary>
        /// False when access to the radios is denied or a Bluetooth radio refuses the new state.
        /// </summary>
        private async Task<bool> SetBTState(bool isEnable)
        {
            var result = await Radio.RequestAccessAsync();
            if (result != RadioAccessStatus.Allowed)
                return false;
            var radios = await Radio.GetRadiosAsync();
            var switched = true;
            foreach (var radio in radios)
            {

                if (radio.Kind == RadioKind.Bluetooth)
                {
                    if (isEnable)
                    {
                        if (radio.State != RadioState.On && await radio.SetStateAsync(RadioState.On) != RadioAccessStatus.Allowed)
                            switched = false;

                    }
                    else
                    {
                        if (radio.State != RadioState.Off && await radio.SetStateAsync(RadioState.Off) != RadioAccessStatus.Allowed)
                            switched = false;
                    }
                }
            }
            return switched;
        }
        public bool BluetoothEnableRadio(bool isEnable)
        {
            try
            {
                // Waits for the switch on a pool thread, so the awaits do not need the caller's
                // context; a failure anywhere in it gives false.
                return Task.Run(() => SetBTState(isEnable)).Result;

            }
            catch (Exception)
            {
            }

            return false;
        }



    }
}
