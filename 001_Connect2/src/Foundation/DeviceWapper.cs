namespace Shareit.Foundation.Data
{
    /// <summary>
    /// A device that asks to connect.
    /// </summary>
    public class DeviceWapper
    {
        public string Name { get; set; }
    }
}
