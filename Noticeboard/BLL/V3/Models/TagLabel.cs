namespace Noticeboard.BLL.V3.Models
{
    /// <summary>
    /// A label of a tag (stored as JSON in NB_Tags.Labels).
    /// </summary>
    public class TagLabel
    {
        /// <summary>
        /// Only member, so each stored JSON label carries just this value.
        /// </summary>
        public string Value { get; set; }
    }
}
