using System.Collections.Generic;

namespace Noticeboard.BLL.V3.Models
{
    /// <summary>
    /// A news item's values in one language (an element of NB_Item.TranslatedValues), e.g. "heading" and "content".
    /// </summary>
    public class Translation
    {
        public string LanguageCode { get; set; }
        /// <summary>
        /// Starts empty so values can be added without a null check; keys are field names such as
        /// "heading".
        /// </summary>
        public Dictionary<string, string> TranslatedValues { get; set; } = new Dictionary<string, string>();
    }
}
