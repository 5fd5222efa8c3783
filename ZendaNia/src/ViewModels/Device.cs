/*
 * Plain data holder pairing a device serial with its channel names.
 */
namespace ZendaNia.ViewModels
{
    public class Device
    {
        public string DeviceSerial { get; set; }
        public string[] ChannelNames { get; set; }
    }
}
