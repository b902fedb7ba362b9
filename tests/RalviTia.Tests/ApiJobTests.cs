/*
 * Runs the app's request classes against the stub API server, which is started once on a free
 * loopback port. Every test instance first runs GetApi as App does and stores the geturl reply as
 * key_api, so the request classes find their addresses there. Each callback appends to replies,
 * and the checks read replies right after each call, so they rely on requests finishing before
 * they return.
 */
using Newtonsoft.Json.Linq;
using RalviTia.common;
using RalviTia.model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace RalviTia.Tests
{
    // Each job through the app's own request classes, against the stub API server on a free port.
    public class ApiJobTests : IResponse, UserApiResp
    {
        /// <summary>
        /// Because this field is static, the server starts once for the class however many tests
        /// run.
        /// </summary>
        private static readonly string Server = StartServer();
        /// <summary>
        /// Nothing is started on this port, so requests to it fail and show whether the code moves
        /// on to the next address.
        /// </summary>
        private static readonly string Dead = $"http://127.0.0.1:{XrayTests.FreePort()}";
        private readonly List<(string key, bool ok, string text)> replies = new();
        /// <summary>
        /// A test sets this to make Success throw after recording, to check that a failing callback
        /// does not cause a second request.
        /// </summary>
        private bool throwOnSuccess;

        private static string StartServer()
        {
            int port = XrayTests.FreePort();
            global::ApiServer.ApiServer.Start(port);
            return $"http://127.0.0.1:{port}";
        }

        public ApiJobTests()
        {
            // as App does at start: the geturl reply is stored unchanged as key_api
            AppConfig.init_url = Server + "/api/geturl";
            new GetApi(this).BeginRequest(0);
            AppConfigHelper.SetVal("key_api", replies.Single().text);
            replies.Clear();
        }

        public void Success(string key, string result)
        {
            replies.Add((key, true, result));
            if (throwOnSuccess) throw new InvalidOperationException("callback failed");
        }

        public void Failure(string key, string error) => replies.Add((key, false, error));
        public void UserApiSuccess(string result) => replies.Add(("user_api", true, result));
        public void UserApiFailure(string error) => replies.Add(("user_api", false, error));

        private (bool ok, string text) Call(string key, Dictionary<string, object> dict)
        {
            replies.Clear();
            new ZALDELIAHttp(key, dict, this, 5).AsyncRequest();
            var reply = replies.Single();
            Assert.Equal(key, reply.key);
            return (reply.ok, reply.text);
        }

        private void Login(string username, string password)
        {
            var (ok, text) = Call("login", new Dictionary<string, object> { { "username", username }, { "password", password } });
            Assert.True(ok, text);
            HttpHelper.SetUser(text);
        }

        private (bool ok, string text) Connect(string lineId, string ignoreServerIds, string mode = "0")
        {
            return Call("connect_info", new Dictionary<string, object>
            {
                { "token", AppConfig.User?.Token }, { "line_id", lineId }, { "mode", mode }, { "ignore_server_ids", ignoreServerIds },
            });
        }

        [Fact]
        public void StartStoresTheMapAndRequestAddressesComeFromIt()
        {
            // The login address is the map's domain joined with the path that the stub's geturl
            // gave for login.
            Assert.Equal(new[] { Server + "/api/login" }, new ZALDELIAHttp("login", null, this).GetRequestInfo());
        }

        [Fact]
        public void StartTriesTheNextInitUrlAndFailsWhenNoneAnswers()
        {
            AppConfig.init_url = $"{Dead}/api/geturl,{Server}/api/geturl";
            new GetApi(this).BeginRequest(0);
            // Only one reply comes although the first address is dead: the failure there is not
            // reported, and the next address answers.
            Assert.True(replies.Single().ok);

            replies.Clear();
            AppConfig.init_url = $"{Dead}/api/geturl";
            new GetApi(this).BeginRequest(0);
            Assert.Equal(("geturl", false, "无法访问服务器"), replies.Single());

            // a reply whose callback throws is not asked for again from the next address
            replies.Clear();
            AppConfig.init_url = $"{Server}/api/geturl,{Server}/api/geturl";
            throwOnSuccess = true;
            // The test passes only if BeginRequest keeps the callback's exception from reaching
            // this point.
            new GetApi(this).BeginRequest(0);
            Assert.True(replies.Single().ok);
        }

        [Fact]
        public void LoginWithAccountFillsTheUserAndAWrongPasswordFails()
        {
            AppConfig.User = null;
            Login("demo", "demo123");
            Assert.Equal("demo", AppConfig.User.Name);
            Assert.Equal("1", AppConfig.User.UserType);
            Assert.False(string.IsNullOrEmpty(AppConfig.User.Token));

            var (ok, text) = Call("login", new Dictionary<string, object> { { "username", "demo" }, { "password", "wrong" } });
            Assert.False(ok);
            Assert.Equal("Wrong account or password", text);
        }

        [Fact]
        public void GuestLoginGivesTheSameGuestToTheSameMachine()
        {
            // A null field set sends neither username nor password, which the stub treats as a
            // guest login keyed by macid.
            var first = JObject.Parse(Call("login", null).text);
            var second = JObject.Parse(Call("login", null).text);
            Assert.Equal("0", first.Value<string>("usertype"));
            // The same uuid means the same guest account was found again, while each login still
            // issues a new token.
            Assert.Equal(first.Value<string>("uuid"), second.Value<string>("uuid"));
            Assert.NotEqual(first.Value<string>("token"), second.Value<string>("token"));
        }

        [Fact]
        public void UserApiRefreshesTheUserAndAnUnknownTokenFails()
        {
            Login("demo", "demo123");
            // The local name is changed so that the check below shows UserApi overwriting
            // AppConfig.User from the server.
            AppConfig.User.Name = "stale";
            replies.Clear();
            new UserApi(this);
            Assert.True(replies.Single().ok);
            Assert.Equal("demo", AppConfig.User.Name);

            replies.Clear();
            AppConfig.User = new ZALDELIAUser { Token = "unknown" };
            new UserApi(this);
            // The stub answers an unknown token with its relogin error, which is reported through
            // UserApiFailure.
            Assert.Equal(("user_api", false), (replies.Single().key, replies.Single().ok));
        }

        [Fact]
        public void LineListGivesTheFieldsMainWindowReads()
        {
            var lines = JArray.Parse(Call("line_list", new Dictionary<string, object> { { "token", null } }).text);
            Assert.Contains(lines, l => l.Value<int>("is_free") == 1);
            Assert.Contains(lines, l => l.Value<int>("is_free") == 0);
            Assert.All(lines, l => Assert.DoesNotContain(new[] { "id", "title", "ping" }, f => string.IsNullOrEmpty(l.Value<string>(f))));
        }

        [Fact]
        public void ConnectInfoGivesConfigThenSkipsIgnoredServersAndOffersFreeTimeOnAnEmptyBalance()
        {
            Login("demo", "demo123");
            // Mode 1 is the stub's rule mode, so the returned config must carry a routing section.
            var (ok, text) = Connect("1", "", "1");
            Assert.True(ok, text);
            var info = JObject.Parse(text);
            int localPort = info["config"].Value<int>("local_port");
            Assert.Equal(localPort, info["config"]["config"]["inbounds"][0].Value<int>("port"));
            Assert.NotNull(info["config"]["config"]["routing"]);
            Assert.NotNull(info["test"]["server_ip"]);

            var next = JObject.Parse(Connect("1", info.Value<string>("ignore_server_ids")).text);
            // Worked example: the first call ignores nothing and returns the first server's id,
            // say 11. Passing 11 back picks the next server, 12, and returns 11,12. Passing that
            // leaves no server, so the third call fails.
            Assert.Equal(info.Value<string>("ignore_server_ids") + ",12", next.Value<string>("ignore_server_ids"));
            Assert.False(Connect("1", next.Value<string>("ignore_server_ids")).ok);
            Assert.False(Connect("no-such-line", "").ok);

            Login("expired", "expired123");
            // An account with no time left that asks for a paid line gets type 1 instead of a
            // config.
            Assert.Equal("1", JObject.Parse(Connect("2", "").text).Value<string>("type"));
        }

        [Fact]
        public void ReceiveAddsTimeOnceAndASecondClaimFails()
        {
            // A guest has no paid time until it claims, so a successful claim must raise TimeLeft.
            HttpHelper.SetUser(Call("login", null).text);
            int before = AppConfig.User.TimeLeft;
            var token = new Dictionary<string, object> { { "token", AppConfig.User.Token } };
            var (ok, text) = Call("receive", token);
            Assert.True(ok, text);
            HttpHelper.SetUser(text);
            Assert.Equal(1, AppConfig.User.Received);
            Assert.True(AppConfig.User.TimeLeft > before);
            Assert.False(Call("receive", token).ok);
        }

        [Fact]
        public void RequestsFailWithoutAMapAndMoveOnFromADeadDomain()
        {
            AppConfigHelper.SetVal("key_api", "");
            // An empty key_api leaves no address for line_list, and the call fails with a fixed
            // message.
            Assert.Equal((false, "您请求的地址不存在"), Call("line_list", null));

            var map = new JObject
            {
                ["domain"] = new JArray(Dead, Server),
                ["path"] = new JObject { ["line_list"] = new JObject { ["url"] = "/api/line_list" } }
            };
            AppConfigHelper.SetVal("key_api", Rc4Helper.Encrypt(map.ToString()));
            // The map lists the dead address first, so success means the request moved on to the
            // second domain.
            Assert.True(Call("line_list", null).ok);

            map["domain"] = new JArray(Server, Server);
            AppConfigHelper.SetVal("key_api", Rc4Helper.Encrypt(map.ToString()));
            throwOnSuccess = true;
            // The same server is listed twice and the callback throws, yet only one reply comes,
            // so the request is not repeated on the next domain after its callback fails.
            Assert.True(Call("line_list", null).ok);
        }

        [Fact]
        public void SelectedLanguageIsSentAndAnUnknownCodeFallsBack()
        {
            var helper = LanguageHelper.Instance();
            helper.SetSelectedLanguage("ja");
            Assert.Equal("ja", helper.GetSelectedLanguage());
            Assert.Equal("ja", HttpHelper.BaseParams()["lang"]);

            var culture = CultureInfo.CurrentUICulture;
            try
            {
                // An unknown selected code falls back to the UI culture's language, de for de-AT,
                // and to en when the culture names no language either.
                helper.SetSelectedLanguage("xx");
                CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
                Assert.Equal("de", AppConfig.lang);
                CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
                Assert.Equal("en", AppConfig.lang);
            }
            finally
            {
                // CurrentUICulture belongs to the thread, so it is restored for the tests that run
                // after this one.
                CultureInfo.CurrentUICulture = culture;
            }
        }
    }
}
