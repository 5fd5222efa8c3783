/*
 * Holds a device's network settings: address, mask, gateway, connection and DHCP flags.
 */
namespace TelraRa
{
    public class NetworkInfo
    {
        public NetworkInfo() { }

        public string Ip = null;
        public string Mask = null;
        public string Gateway = null;
        public bool IsConnected = false;
        public bool IsDhcpEnabled = false;
    }
}
