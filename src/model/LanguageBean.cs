/*
 * One entry of LanguageHelper's language list; LanguageWindow shows its label and flagPath image
 * and keeps code as the choice.
 */
namespace RalviTia.model
{
    public class LanguageBean
    {
        public string flag { get; set; }
        public string code { get; set; }
        public string label { get; set; }
        public string codes { get; set; }

        // the path LanguageHelper.GetLanguageImage loads
        public string flagPath => $"image/flag/{flag}.png";
    }
}
