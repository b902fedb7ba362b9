/*
 * Sends one API call named by its key. The base parameters plus the caller's extras are
 * serialized, encrypted and POSTed to each configured domain in turn until one gives a parsable
 * reply. The domain list and the path for the key come from the encrypted "key_api" setting read
 * through AppConfigHelper. AsyncRequest does the work on the caller's thread, and the outcome
 * reaches the IResponse as a Success or Failure call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace RalviTia.common
{
    public class ZALDELIAHttp
    {
        private string mKey;
        private IResponse iResp;
        private int timeOut = 5;

        private string reqParams = "";

        public ZALDELIAHttp(string key, Dictionary<string, object> dict, IResponse resp, int _time = 5)
        {
            mKey = key;
            reqParams = "";
            iResp = resp;
            timeOut = _time;
            var fullParams = HttpHelper.BaseParams();
            // Extras are added after the base parameters, so an extra key such as "lang" that
            // already exists makes Add throw out of the constructor.
            if (dict != null)
            {
                foreach (var item in dict)
                {
                    fullParams.Add(item.Key, item.Value);
                }
            }
            reqParams = JsonConvert.SerializeObject(fullParams);
        }

        // 异步发起请求
        public void AsyncRequest()
        {
            string[] urls = GetRequestInfo();
            // URLs are resolved on each call, so a changed key_api setting applies to the next
            // request.
            UrlAsyncRequest(urls, 0);
        }

        /**
         * 遍历域名发起请求
         */
        private void UrlAsyncRequest(string[] UrlList, int reqIndex)
        {
            // Reached when GetRequestInfo found no usable configuration, and reported with the
            // address-not-found message.
            if (UrlList.Length == 0)
            {
                iResp.Failure(mKey, "您请求的地址不存在");
                return;
            }
            // Reached after every domain has failed; with two domains, index 2 ends here.
            if (reqIndex >= UrlList.Length)
            {
                iResp.Failure(mKey, "无法访问服务器");
                return;
            }

            var client = new HttpClient(new HttpClientHandler()
            { 
                UseProxy = false
            });
            client.Timeout = TimeSpan.FromSeconds(timeOut);
            // Set once a callback has run, so an exception thrown inside a callback does not
            // resend to the next domain.
            bool replied = false;
            try
            {
                string url = UrlList[reqIndex];
                var content = new StringContent(HttpHelper.EncryptParamsForString(reqParams), Encoding.UTF8);
                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(url),
                    Content = content
                };
                // Send blocks until a reply arrives or timeOut seconds pass; a timeout, a
                // non-success status or an unparsable reply throws and moves on to the next
                // domain.
                var response = client.Send(request);
                response.EnsureSuccessStatusCode();

                var resultDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(HttpHelper.DecryptResult(response.Content.ReadAsStringAsync().Result));
                // Code 0 is success, with "data" passed on or an empty string when it is absent;
                // any other code is a server-side failure that is not retried.
                if (Convert.ToInt32(resultDict["code"]) == 0)
                {
                    replied = true;
                    if (resultDict.ContainsKey("data"))
                    {
                        iResp.Success(mKey, Convert.ToString(resultDict["data"]));
                    }
                    else
                    {
                        iResp.Success(mKey, "");
                    }
                }
                else
                {
                    String err = Convert.ToString(resultDict["message"]);
                    replied = true;
                    iResp.Failure(mKey, err);
                }
            }
            catch(Exception)
            {
                // 当前域名请求失败后，继续对下一个域名发起请求；已收到回复后回调出错则不再重发
                if (!replied)
                {
                    UrlAsyncRequest(UrlList, reqIndex + 1);
                }
                return;
            }
            finally
            {
                client.Dispose();
            }
        }

        public string[] GetRequestInfo()
        {
            // Any decryption or parse error, a missing path, or an empty domain list leaves this
            // array empty.
            string[] urls = Array.Empty<string>();
            try
            {
                string keyApi = AppConfigHelper.GetVal("key_api", "");
                if (!String.IsNullOrEmpty(keyApi))
                {
                    keyApi = HttpHelper.DecryptResult(keyApi);
                    JObject dict = JObject.Parse(keyApi);
                    var pathDict = dict.Value<JObject>("path");
                    var domainList = dict.Value<JArray>("domain");
                    // Looks up path.<key>.url; a missing entry throws on the null object, and the
                    // catch below absorbs it.
                    string path = pathDict.Value<JObject>(mKey).Value<string>("url");
                    if (!String.IsNullOrEmpty(path) && domainList.Count > 0)
                    {
                        urls = new string[domainList.Count];
                        for (int i = 0; i < domainList.Count; i++)
                        {
                            // Each domain string is joined directly to the path with no separator
                            // inserted.
                            urls[i] = string.Format("{0}{1}", domainList[i], path);
                        }
                    }
                }
            }
            catch
            {

            }
            return urls;
        }
    }
}
