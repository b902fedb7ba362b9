namespace RalviTia.model
{
    // MainWindow.xaml binds title and delay, so these are properties
    public class LineBean
    {
        public string id { get; set; }
        public string flag { get; set; }
        public string title { get; set; }
        public int is_free { get; set; }
        public int usable { get; set; }
        public string summary { get; set; }
        public string delay { get; set; }
    }
}
