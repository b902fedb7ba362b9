/*
 * Holds what the HTTP classes share: the common parameter set each request starts from, and
 * encrypt/decrypt wrappers around Rc4Helper for request bodies and replies. It also turns a
 * user-info reply into AppConfig.User and provides a wait that keeps the UI dispatcher running.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalviTia.model;

namespace RalviTia.common
{
    public class HttpHelper
    {
        public static Dictionary<string, object> BaseParams()
        {
            // Returns a new dictionary per call so callers such as ZALDELIAHttp can add their own
            // keys; adding one of these eight keys again would throw.
            return new Dictionary<string, object>
            {
                {"brand_id", AppConfig.brand_id },
                {"spread_id", AppConfig.spread_id },
                {"type", "1" },
                { "channel", AppConfig.channel },
                { "version", AppConfig.appversion },
                { "macid", DeviceInfo.GetComputerUUID() },
                { "lang", AppConfig.lang },
                { "timestamp", GetTS() }
            };
        }
        /// <summary>
        /// Null or empty info leaves AppConfig.User unchanged. Malformed JSON, or a value that
        /// cannot convert (such as a non-numeric "received"), is swallowed and also leaves it
        /// unchanged, because the assignment happens only after the whole object is built.
        /// </summary>
        public static void SetUser(String info, MainViewModel viewModel = null)
        {
            if (!string.IsNullOrEmpty(info))
            {
                try
                {
                    JObject jsonObject = JObject.Parse(info);
                    // The "token" field is read into both Token and UserStr.
                    AppConfig.User = new ZALDELIAUser
                    {
                        Name = jsonObject.Value<string>("username"),
                        VipTime = jsonObject.Value<string>("vip_time_"),
                        VipTimeHour = jsonObject.Value<string>("left_time_pc"),
                        Token = jsonObject.Value<string>("token"),
                        Received = jsonObject.Value<int>("received"),
                        TimeLeft = jsonObject.Value<int>("left_time"),
                        UserType = jsonObject.Value<string>("usertype"),
                        NeedBind = jsonObject.Value<int>("need_bind"),
                        UUID = jsonObject.Value<string>("uuid"),
                        UserStr = jsonObject.Value<string>("token")
                    };
                    SetReceive(viewModel);
                }
                catch (Exception)
                {

                }
            }
        }

        public static void SetReceive(MainViewModel viewModel = null)
        {
        }

        public static string EncryptParamsForString(string args)
        {
            // Null or empty input gives an empty body rather than an encrypted empty string;
            // DecryptResult below does the same for replies.
            if (String.IsNullOrEmpty(args))
            {
                return "";
            }
            return Rc4Helper.Encrypt(args);
        }

        public static string DecryptResult(string result)
        {
            if (String.IsNullOrEmpty(result))
            {
                return "";
            }
            return Rc4Helper.Decrypt(result);
        }

        public static string GetTS()
        {
            // Whole seconds since the Unix epoch in UTC; the long cast truncates, so 1.9 seconds
            // past a second counts as that second.
            long stampTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return stampTime.ToString();
        }

        //睡眠
        public static void Delay(int milliSecond)
        {
            int start = Environment.TickCount;
            // Loops until milliSecond milliseconds of TickCount have passed, calling DoEvents on
            // each pass so the dispatcher keeps processing; the calling thread is occupied the
            // whole time.
            while (Math.Abs(Environment.TickCount - start) < milliSecond)
            {
                DispatcherHelper.DoEvents();
            }
        }
    }
}
