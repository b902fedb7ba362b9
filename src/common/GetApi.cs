/*
 * Posts the encrypted base request parameters under the key "geturl" to the addresses in
 * AppConfig.init_url, one at a time, until one answers. The decrypted JSON reply goes to the
 * IResponse as Success with its "data" field, or as Failure with its "message". Requests block the
 * calling thread. A transport, status or parsing failure moves on to the next address by
 * recursion.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RalviTia.common
{
    public class GetApi
    {
        private string mKey;
        private IResponse iResp;
        private int timeOut = 5;
        private string reqParams = "";
        public GetApi(IResponse resp)
        {
            mKey = "geturl";
            reqParams = "";
            iResp = resp;
            // Parameters are built and serialized once here, so the timestamp inside them is fixed
            // when the object is constructed, not at each BeginRequest.
            var dict = HttpHelper.BaseParams();
            reqParams = JsonConvert.SerializeObject(dict);
        }

        // 发起请求
        public void BeginRequest(int reqIndex)
        {
            string[] urls = AppConfig.init_url.Split(',');
            if (urls.Length == 0)
            {
                iResp.Failure(mKey, "您请求的地址不存在");
                return;
            }
            // Reached after every address has failed; with three comma-separated addresses, the
            // call BeginRequest(3) reports the cannot-reach-server failure.
            if (reqIndex >= urls.Length)
            {
                iResp.Failure(mKey, "无法访问服务器");
                return;
            }
            var handler = new HttpClientHandler() { UseProxy = false };
            var url = urls[reqIndex];
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeOut) };
            // Marks that a callback has already been invoked, so an exception thrown by the
            // callback itself does not retry the next address and produce a second callback.
            bool replied = false;
            try
            {
                var content = new StringContent(HttpHelper.EncryptParamsForString(reqParams), Encoding.UTF8);
                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(url),
                    Content = content
                };
                // Send blocks until a reply arrives or the 5-second timeout expires; a timeout
                // throws, and the catch then tries the next address.
                var response = client.Send(request);
                response.EnsureSuccessStatusCode();
                var resultDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(HttpHelper.DecryptResult(response.Content.ReadAsStringAsync().Result));
                // A code of 0 means success; any other code is reported with the server's message
                // and does not move on to another address.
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
                    string err = Convert.ToString(resultDict["message"]);
                    replied = true;
                    iResp.Failure(mKey, err);
                }
            }
            catch (Exception)
            {
                // 已收到回复后回调出错则不再向下一个地址请求
                if (!replied)
                {
                    BeginRequest(reqIndex + 1);
                }
                return;
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
