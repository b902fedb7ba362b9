/*
 * The logged-in account kept in AppConfig.User; the tests read Name, UserType, Token, Received and
 * TimeLeft after HttpHelper.SetUser parses a login or receive reply.
 */
namespace RalviTia.model
{
    public class ZALDELIAUser
    {
        public string Name { get; set; }
        public string VipTime { get; set; }
        public string VipTimeHour { get; set; }
        public string Token { get; set; }
        public int Received { get; set; }
        public int TimeLeft { get; set; }
        public string UserType { get; set; }
        public int NeedBind { get; set; }
        public string UUID { get; set; }
        public string UserStr { get; set; }
    }
}
