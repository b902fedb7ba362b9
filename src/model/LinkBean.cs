/*
 * Page links from the link object of the server map, which App fills into AppConfig.Link at
 * startup.
 */
namespace RalviTia.model
{
    public class LinkBean
    {
        public string Register { get; set; }
        public string Pay { get; set; }
        public string Changepassword { get; set; }
        public string Customer { get; set; }
        public string Help { get; set; }
    }
}
