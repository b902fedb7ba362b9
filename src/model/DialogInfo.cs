/*
 * Text and options for one CustomDialog; the cancel button shows by default because
 * is_cancel_button starts true.
 */
namespace RalviTia.model
{
    public class DialogInfo
    {
        public string title { get; set; }
        public string content { get; set; }
        public string cancel_button_text { get; set; }
        public string confirm_button_text { get; set; }
        public bool is_cancel_button { get; set; } = true;
    }
}
