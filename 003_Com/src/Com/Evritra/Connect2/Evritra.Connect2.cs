using System;
using Windows.Devices.Radios;

namespace Com.Evritra.Connect2
{
    public class BtRadioManager
    {

        private async void SetBTState(bool isEnable)
        {
            // The access result is not checked, so radios are still enumerated when access is
            // denied.
            var result = await Radio.RequestAccessAsync();
            var radios = await Radio.GetRadiosAsync();
            foreach (var radio in radios)
            {

                if (radio.Kind == RadioKind.Bluetooth)
                {
                    if (isEnable)
                    {
                        if (radio.State != RadioState.On)
                            await radio.SetStateAsync(RadioState.On);

                    }
                    else
                    {
                        if (radio.State != RadioState.Off)
                            await radio.SetStateAsync(RadioState.Off);
                    }
                }
            }
        }
        public bool BluetoothEnableRadio(bool isEnable)
        {
            try
            {
                // Exceptions thrown after the first await escape this try, and the method returns
                // true regardless.
                SetBTState(isEnable);

            }
            catch (Exception)
            {
            }

            return true;
        }



    }
}
