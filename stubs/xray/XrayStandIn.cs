// Plain stand-in for Xray-core (xray.exe), which is a separate host program and is not rebuilt here.
// "xray run -c <config>" reads the config's first inbound and listens on its address and port,
// accepting connections and relaying nothing, until the process is ended. It lets the app's
// connect job run; a real connection needs the real xray.exe.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace XrayStandIn
{
    public static class XrayStandIn
    {
        public static int Main(string[] args)
        {
            int c = Array.IndexOf(args, "-c");
            if (args.Length < 3 || args[0] != "run" || c < 0 || c + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: xray run -c <config>");
                return 1;
            }
            using JsonDocument config = JsonDocument.Parse(File.ReadAllText(args[c + 1]));
            JsonElement inbound = config.RootElement.GetProperty("inbounds")[0];
            string listen = inbound.TryGetProperty("listen", out JsonElement address) ? address.GetString() : "0.0.0.0";
            var listener = new TcpListener(IPAddress.Parse(listen), inbound.GetProperty("port").GetInt32());
            listener.Start();
            Console.WriteLine($"listening on {listener.LocalEndpoint}");
            while (true)
            {
                listener.AcceptTcpClient().Close();
            }
        }
    }
}
