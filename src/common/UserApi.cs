/*
 * Requests the current user's info with the stored token as soon as it is constructed. A
 * successful reply is stored as AppConfig.User through HttpHelper.SetUser. The outcome is then
 * forwarded to the given UserApiResp.
 */
using System.Collections.Generic;

namespace RalviTia.common
{
    public class UserApi : IResponse
    {

        private UserApiResp resp;

        public UserApi(UserApiResp _resp)
        {
            resp = _resp;
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                {"token", AppConfig.User?.Token }
            };
            // Uses a 5-second timeout; the request runs on this thread inside the constructor, so
            // a callback fires before the constructor returns.
            ZALDELIAHttp http = new ZALDELIAHttp("user_info", dict, this, 5);
            http.AsyncRequest();
        }

        public void Failure(string key, string error)
        {
            if (resp != null)
                resp.UserApiFailure(error);
        }

        public void Success(string key, string result)
        {
            // SetUser runs before the listener is called, so the listener already sees the updated
            // AppConfig.User.
            HttpHelper.SetUser(result);
            if (resp != null)
                resp.UserApiSuccess(result);
        }
    }

    public interface UserApiResp
    {
        //请求成功
        void UserApiSuccess(string result);
        //请求失败
        void UserApiFailure(string error);
    }
}
