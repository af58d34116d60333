using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ScreenCast.Tests
{
    public class DeviceUtilTests
    {
        [Fact]
        public void FreeTcpPortGivesDistinctFreePorts()
        {
            int[] ports = DeviceUtil.FreeTcpPort(2);

            Assert.Equal(2, ports.Length);
            Assert.NotEqual(ports[0], ports[1]);
            foreach (int port in ports)
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
            }
        }

        [Fact]
        public void FreeTcpPortWithNegativeCountGivesNull()
        {
            Assert.Null(DeviceUtil.FreeTcpPort(-1));
        }
    }
}
