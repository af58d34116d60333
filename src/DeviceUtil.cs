/*
 * Gathers static helpers for machine state: keeping the system awake through kernel32
 * SetThreadExecutionState, reading the current Wi-Fi SSID, the host's IPv4 addresses and a MAC
 * address, naming the OS version and primary screen size, starting a Windows service, and finding
 * free loopback TCP ports. The helpers share no state. PreventSleep and RestoreSleep act per
 * thread and are meant to be paired. Several helpers swallow exceptions and return null, empty or
 * false instead of throwing.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;

using System.Net.Sockets;
using System.Net;
using System.Text;
using NativeWifi;
using System.Collections.Generic;
using System.ServiceProcess;

namespace ScreenCast
{
    internal static class DeviceUtil
    {
        /// <summary>
        /// These are the kernel32 execution-state bits, combined with | (hence Flags); the enum is
        /// uint because Continus (0x80000000) does not fit in an int.
        /// </summary>
        [Flags]
        private enum ExecutionFlag : uint
        {
            System = 0x00000001,
            Display = 0x00000002,
            Continus = 0x80000000,
        }

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(ExecutionFlag flags);

        /// <summary>
        /// With Continus the request stays in force until the next call from the same thread, so
        /// RestoreSleep must run before the machine can sleep again. Display also keeps the screen
        /// on.
        /// </summary>
        public static void PreventSleep(bool includeDisplay = false)
        {
            if (includeDisplay)
            {
                SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Display | ExecutionFlag.Continus);
            }
            else
            {
                SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Continus);
            }
        }

        /// <summary>
        /// Passing Continus alone clears the System and Display requirements that PreventSleep set
        /// on this same thread.
        /// </summary>
        public static void RestoreSleep()
        {
            SetThreadExecutionState(ExecutionFlag.Continus);
        }


        /// <summary>
        /// Only the first wireless interface is read, and its SSID is decoded as UTF-8 from just
        /// the first SSIDLength bytes of the fixed SSID buffer; it returns null when there are no
        /// interfaces or when reading the connection throws.
        /// </summary>
        public static string GetWifiName()
        {
            try
            {
                var client = new WlanClient();
                foreach (var wlanIface in client.Interfaces)
                {
                    Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                    return new string(Encoding.UTF8.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength));
                }
            }
            catch
            {
                return null;
            }

            return null;
        }


        /// <summary>
        /// Resolves the local host name through DNS and keeps IPv4 addresses only, in resolver
        /// order; any failure gives an empty list, never null.
        /// </summary>
        public static List<string> GetIPAddresses()
        {
            List<string> ret = new List<string>();
            try
            {
                IPHostEntry ip = Dns.GetHostEntry(Dns.GetHostName());

                foreach (var addr in ip.AddressList)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ret.Add(addr.ToString());
                    }
                }
            }
            catch
            {

            }
            return ret;
        }

        // 取得机器物理地址（多网关以速度优先）
        public static string GetMacAddress()
        {
            string macAddress = string.Empty;
            long maxSpeed = -1;

            // Keeps the fastest interface whose address text has at least 12 hex characters, which
            // is what a 6-byte address prints as without separators. Because the comparison is
            // strict, the first of several equally fast interfaces wins, and an empty string comes
            // back if none qualify.
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                string address = networkInterface.GetPhysicalAddress().ToString();
                if (networkInterface.Speed > maxSpeed && !string.IsNullOrEmpty(address) && address.Length >= 12)
                {
                    maxSpeed = networkInterface.Speed;
                    macAddress = address;
                }
            }

            return macAddress;
        }


        // 取得操作系统版本
        public static string GetOSVersion()
        {
            // Maps major.minor to a name: 6.1 gives "Windows 7", any 10.x gives "Windows 10", and
            // pairs not listed, such as 5.3, fall through to "Unknow".
            Version osId = Environment.OSVersion.Version;
            if (osId.Major == 5)
            {
                if (osId.Minor == 0)
                { return "Windows 2000"; }
                else if (osId.Minor == 1)
                { return "Windows XP"; }
                else if (osId.Minor == 2)
                { return "Windows XP 64-Bit Edition"; }
            }
            else if (osId.Major == 6)
            {
                if (osId.Minor == 0)
                { return "Windows Vista"; }
                else if (osId.Minor == 1)
                { return "Windows 7"; }
                else if (osId.Minor == 2)
                { return "Windows 8"; }
                else if (osId.Minor == 3)
                { return "Windows 8.1"; }
            }
            else if (osId.Major == 10)
            {
                return "Windows 10";
            }

            return "Unknow";
        }

        // 获取屏幕大小
        public static Size GetScreenSize()
        {
            // WPF SystemParameters reports device-independent units, not raw pixels, when display
            // scaling is not 100%.
            return new Size { Width = SystemParameters.PrimaryScreenWidth, Height = SystemParameters.PrimaryScreenHeight };
        }

        /// <summary>
        /// Returns true if the service is already running or reaches Running within one second of
        /// Start. WaitForStatus throws on timeout, and the empty catch turns that into false, as it
        /// does for query or Start failures. The controller is disposed on every path.
        /// </summary>
        public static bool StartService(string service)
        {
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(service);
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Dispose();
                    return true;
                }
            }
            catch
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
                return false;
            }

            try
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(1));
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
            }
            catch
            {
            }
            finally
            {
                sc.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Opens len loopback listeners on port 0 so the OS picks each port, and keeps them all
        /// open at once so the numbers differ from each other. It then stops them and returns the
        /// numbers. If any step throws, including a negative len, it logs and returns null; a len
        /// of 0 gives an empty array.
        /// </summary>
        public static Int32[] FreeTcpPort(Int32 len)
        {
            try
            {
                Int32[] port = new Int32[len];
                TcpListener[] ls = new TcpListener[len];
                for (Int32 i = 0; i < len; i++)
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    ls[i] = listener;
                    listener.Start();
                    port[i] = ((IPEndPoint)listener.LocalEndpoint).Port;
                }

                foreach (var l in ls)
                {
                    l.Stop();
                }

                return port;
            }
            catch (Exception err)
            {
                Console.WriteLine("######" + err);
                return null;
            }
        }

    }



    public class FirewallHelperException : Exception
    {
        public FirewallHelperException(string message) : base(message) { }
    }


}
