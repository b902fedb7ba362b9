// Replacement for the RalviTia API server, which can't be had here. It speaks the app's protocol:
// every request is a POST whose body is Rc4Helper.Encrypt of a JSON object, every reply is
// Rc4Helper.Encrypt of {"code", "message", "data"}. Accounts and lines come from data.json beside
// it; tokens, guests, balances and claims live in memory. Each server of data.json with a
// probe_port gets a listener on 127.0.0.1 that writes "OK", as the app's server probe expects.
// Start: dotnet run --project stubs/ApiServer [port]   (default 5080, the address AppConfig.init_url names)
using Newtonsoft.Json.Linq;
using RalviTia.common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ApiServer
{
    public class ApiServer
    {
        private class Account
        {
            public string username, password, uuid, usertype;
            public DateTime paidUntil;
            public int received, need_bind;
        }

        private readonly JObject data;
        private readonly string address;
        private readonly Dictionary<string, Account> accounts = new();
        private readonly Dictionary<string, Account> guests = new();
        private readonly Dictionary<string, Account> tokens = new();

        public static int Main(string[] args)
        {
            Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // 在 127.0.0.1:port 上启动，请求在后台线程里逐个处理
        public static void Start(int port)
        {
            var server = new ApiServer($"http://127.0.0.1:{port}");
            var listener = new HttpListener();
            listener.Prefixes.Add(server.address + "/");
            listener.Start();
            foreach (var probePort in server.data["lines"].SelectMany(l => l["servers"]).Select(s => s.Value<int>("probe_port")).Where(p => p > 0))
            {
                StartProbe(probePort);
            }
            new Thread(() =>
            {
                while (true)
                {
                    server.Handle(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine($"API server on {server.address}, geturl: {server.address}/api/geturl");
        }

        private static void StartProbe(int port)
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            try
            {
                probe.Start();
            }
            catch (SocketException)
            {
                Console.WriteLine($"probe port {port} is in use, that server counts as down");
                return;
            }
            new Thread(() =>
            {
                while (true)
                {
                    using TcpClient client = probe.AcceptTcpClient();
                    client.GetStream().Write(Encoding.UTF8.GetBytes("OK"));
                }
            }) { IsBackground = true }.Start();
        }

        private ApiServer(string address)
        {
            this.address = address;
            data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            foreach (var item in data["accounts"])
            {
                var account = NewAccount(item.Value<string>("username"), "1", item.Value<int>("left_time"));
                account.password = item.Value<string>("password");
                accounts[account.username] = account;
            }
        }

        private static Account NewAccount(string username, string usertype, int minutes)
        {
            return new Account
            {
                username = username,
                usertype = usertype,
                uuid = Guid.NewGuid().ToString(),
                paidUntil = DateTime.Now.AddMinutes(minutes),
                need_bind = usertype == "0" ? 1 : 0
            };
        }

        private void Handle(HttpListenerContext context)
        {
            JObject reply;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                reply = Answer(context.Request.Url.AbsolutePath, JObject.Parse(Rc4Helper.Decrypt(body)));
            }
            catch (Exception ex)
            {
                reply = Error(400, "bad request: " + ex.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(Rc4Helper.Encrypt(reply.ToString()));
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private static JObject Ok(JToken data) => new JObject { ["code"] = 0, ["message"] = "ok", ["data"] = data };

        private static JObject Error(int code, string message) => new JObject { ["code"] = code, ["message"] = message };

        private JObject Answer(string path, JObject req)
        {
            string token = req.Value<string>("token") ?? "";
            tokens.TryGetValue(token, out Account user);
            var relogin = Error(1002, "Please log in again");
            switch (path)
            {
                case "/api/geturl": return GetUrl();
                case "/api/login": return Login(req);
                case "/api/line_list": return Ok(LineList());
                case "/api/user_info": return user == null ? relogin : Ok(UserInfo(user, token));
                case "/api/connect_info": return user == null ? relogin : ConnectInfo(user, req);
                case "/api/receive": return user == null ? relogin : Receive(user, token);
                default: return Error(404, "No such call");
            }
        }

        private JObject GetUrl()
        {
            var paths = new JObject();
            foreach (var name in new[] { "login", "user_info", "line_list", "connect_info", "receive" })
            {
                paths[name] = new JObject { ["url"] = "/api/" + name };
            }
            var link = new JObject();
            foreach (var item in (JObject)data["link"])
            {
                link[item.Key] = address + item.Value;
            }
            var map = new JObject { ["domain"] = new JArray(address), ["path"] = paths, ["link"] = link };
            return Ok(Rc4Helper.Encrypt(map.ToString()));
        }

        private JObject Login(JObject req)
        {
            string username = req.Value<string>("username");
            string password = req.Value<string>("password");
            Account user;
            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                // 游客：按 macid 找到或建立
                string macid = req.Value<string>("macid");
                if (!guests.TryGetValue(macid, out user))
                {
                    user = NewAccount("guest_" + macid.Substring(0, Math.Min(8, macid.Length)), "0", 0);
                    guests[macid] = user;
                }
            }
            else if (!accounts.TryGetValue(username ?? "", out user) || user.password != password)
            {
                return Error(1001, "Wrong account or password");
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            return Ok(UserInfo(user, token));
        }

        private static JObject UserInfo(Account user, string token)
        {
            int left = LeftTime(user);
            return new JObject
            {
                ["username"] = user.username,
                ["token"] = token,
                ["usertype"] = user.usertype,
                ["uuid"] = user.uuid,
                ["received"] = user.received,
                ["left_time"] = left,
                ["left_time_pc"] = $"{left / 60}h {left % 60}min",
                ["vip_time_"] = left > 0 ? user.paidUntil.ToString("yyyy-MM-dd HH:mm") : "",
                ["need_bind"] = user.need_bind
            };
        }

        private static int LeftTime(Account user) => Math.Max(0, (int)(user.paidUntil - DateTime.Now).TotalMinutes);

        private JArray LineList()
        {
            var lines = new JArray();
            foreach (var line in data["lines"])
            {
                var item = new JObject();
                foreach (var field in new[] { "id", "flag", "title", "is_free", "usable", "summary", "ping" })
                {
                    item[field] = line[field];
                }
                lines.Add(item);
            }
            return lines;
        }

        private JObject ConnectInfo(Account user, JObject req)
        {
            var line = data["lines"].FirstOrDefault(l => l.Value<string>("id") == req.Value<string>("line_id"));
            if (line == null)
            {
                return Error(1003, "No such line");
            }
            if (line.Value<int>("is_free") == 0 && LeftTime(user) == 0)
            {
                return Ok(new JObject { ["type"] = 1 });
            }
            var ignored = (req.Value<string>("ignore_server_ids") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var server = line["servers"].FirstOrDefault(s => !ignored.Contains(s.Value<string>("id")));
            if (server == null)
            {
                return Error(1004, "No server of this line is available");
            }
            ignored.Add(server.Value<string>("id"));
            var test = new JObject();
            if (server.Value<int>("probe_port") > 0)
            {
                test["server_ip"] = server["address"];
                test["server_port"] = server["probe_port"];
                test["connectTimeout"] = 3000;
            }
            int localPort = data.Value<int>("local_port");
            return Ok(new JObject
            {
                ["ignore_server_ids"] = string.Join(",", ignored),
                ["test"] = test,
                ["config"] = new JObject { ["local_port"] = localPort, ["config"] = XrayConfig(server, localPort, req.Value<string>("mode")) }
            });
        }

        private static JObject XrayConfig(JToken server, int localPort, string mode)
        {
            var user = new JObject { ["id"] = server["uuid"], ["encryption"] = "none" };
            var vnext = new JObject { ["address"] = server["address"], ["port"] = server["port"], ["users"] = new JArray(user) };
            var config = new JObject
            {
                ["inbounds"] = new JArray(new JObject { ["listen"] = "127.0.0.1", ["port"] = localPort, ["protocol"] = "socks", ["settings"] = new JObject { ["udp"] = true } }),
                ["outbounds"] = new JArray(
                    new JObject { ["tag"] = "proxy", ["protocol"] = "vless", ["settings"] = new JObject { ["vnext"] = new JArray(vnext) } },
                    new JObject { ["tag"] = "direct", ["protocol"] = "freedom" })
            };
            if (mode == "1")
            {
                // 规则模式：私有地址直连
                var rule = new JObject { ["type"] = "field", ["ip"] = new JArray("geoip:private"), ["outboundTag"] = "direct" };
                config["routing"] = new JObject { ["rules"] = new JArray(rule) };
            }
            return config;
        }

        private JObject Receive(Account user, string token)
        {
            if (user.received == 1)
            {
                return Error(1005, "Free time was already claimed");
            }
            user.paidUntil = (LeftTime(user) > 0 ? user.paidUntil : DateTime.Now).AddMinutes(data.Value<int>("free_time"));
            user.received = 1;
            return Ok(UserInfo(user, token));
        }
    }
}
