// Plain stand-in for the Managed Wifi API (namespace NativeWifi), a wrapper over the Windows
// wireless device API that no registry here serves. It holds only the members
// DeviceUtil.GetWifiName uses and reports no wireless interface, so no Wi-Fi name is shown.
namespace NativeWifi
{
    public class WlanClient
    {
        public WlanInterface[] Interfaces
        {
            get { return new WlanInterface[0]; }
        }

        public class WlanInterface
        {
            public Wlan.WlanConnectionAttributes CurrentConnection;
        }
    }

    public static class Wlan
    {
        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanConnectionAttributes
        {
            public WlanAssociationAttributes wlanAssociationAttributes;
        }
    }
}
