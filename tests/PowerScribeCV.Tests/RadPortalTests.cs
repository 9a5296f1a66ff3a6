/*
 * Checks that a SOAP fault raised by the RadPortal service reaches a caller of Client as a
 * FaultException carrying the server's reason text. StartServer finds a free loopback port by
 * binding a listener to port 0, reading the assigned port and releasing it, then starts the
 * HttpServer on that port.
 */
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Dravonor.Synapse.RadPortal;
using Xunit;

namespace PowerScribeCV.Tests
{
    /// <summary>
    /// The RadPortal client (004) against the RadPortal stand-in of the server stand-in, on a free port.
    /// </summary>
    public class RadPortalTests
    {
        internal static Server.HttpServer StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new Server.HttpServer(port);
            server.Start();
            return server;
        }

        [Fact]
        public void AFaultFromRadPortalReachesTheCallerWithItsReason()
        {
            using (var server = StartServer())
            {
                var client = new Client { Scheme = "http", Host = "127.0.0.1:" + server.Port, Portal = "/RadPortal/Services/", User = "radiologist", Password = "secret" };

                // xUnit's Assert.Throws requires this exact exception type, so a derived
                // FaultException<T> would fail the test.
                var fault = Assert.Throws<FaultException>(() => client.SetReportCustomFieldByName(999, "Comparisons", "none"));
                Assert.Equal("Report 999 does not exist.", fault.Reason.ToString());
            }
        }
    }
}
