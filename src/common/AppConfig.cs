/*
 * Process-wide settings and state: fixed request parameters, the current language read fresh from
 * LanguageHelper on each access, and the user, link map and connection flag that other code sets.
 */
using RalviTia.model;

namespace RalviTia.common
{
    public static class AppConfig
    {
        // geturl 地址，多个用逗号分隔；默认是本机的 stub API 服务
        public static string init_url = "http://127.0.0.1:5080/api/geturl";
        public static string rc4_key = "RalviTia";
        public static string brand_id = "1";
        public static string spread_id = "0";
        public static string channel = "pc";
        public static string appversion = "1.0.0";
        // 当前选择的语言，服务器按它回复
        public static string lang => LanguageHelper.Instance().GetSelectedLanguage();

        public static ZALDELIAUser User;
        public static LinkBean Link;
        public static bool IsConnected;
    }
}
