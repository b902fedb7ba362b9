/*
 * Runs XrayHandler.StartXray against the xray executable beside the test binaries and checks by
 * TCP connects that it listens on its config's inbound port, and that a second start with another
 * config stops the first. Helpers pick a free loopback port, write a minimal socks-inbound config
 * to the temp folder and poll the port.
 */
using RalviTia.proxy;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RalviTia.Tests
{
    public class XrayTests
    {
        // the stand-in from stubs/xray, copied beside the tests
        private static readonly string XrayPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "xray.exe" : "xray");

        [Fact]
        public void StartXrayListensOnTheInboundAndASecondStartEndsTheFirst()
        {
            // Both ports are released as soon as FreePort returns, so they are only free at the
            // moment they are read.
            int port1 = FreePort(), port2 = FreePort();
            try
            {
                XrayHandler.StartXray(XrayPath, Config(port1));
                // Up to 50 tries 100 ms apart gives the process about five seconds to start
                // listening.
                Assert.True(Accepts(port1, 50));
                XrayHandler.StartXray(XrayPath, Config(port2));
                Assert.True(Accepts(port2, 50));
                // One try is enough: the first process should already be gone once the second
                // listens.
                Assert.False(Accepts(port1, 1));
            }
            finally
            {
                // Kills any xray process run from this test's executable path, so a failed
                // assertion leaves no listener behind.
                foreach (var process in Process.GetProcessesByName("xray"))
                {
                    if (process.MainModule?.FileName == XrayPath) process.Kill();
                }
            }
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 makes the system choose an unused port; stopping the listener frees it for
            // xray.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Config(int port)
        {
            string path = Path.Combine(Path.GetTempPath(), $"xray-{port}.json");
            File.WriteAllText(path, $"{{\"inbounds\":[{{\"listen\":\"127.0.0.1\",\"port\":{port},\"protocol\":\"socks\"}}],\"outbounds\":[{{\"protocol\":\"freedom\"}}]}}");
            return path;
        }

        private static bool Accepts(int port, int tries)
        {
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    // A refused connection means nothing listens yet, so wait before the next try.
                    Thread.Sleep(100);
                }
            }
            return false;
        }
    }
}
