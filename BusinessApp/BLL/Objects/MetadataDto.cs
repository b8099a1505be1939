namespace BusinessApp.BLL.Objects
{
    /// <summary>
    /// A site's value of one metadata; select values are JSON ({"value": ...}).
    /// </summary>
    public class MetadataDto
    {
        /// <summary>
        /// Always text; MailGenerator parses dates from it with DateTimeOffset.TryParse.
        /// </summary>
        public string Value { get; set; }
        public MetadataDefinitionDto MetadataDefinition { get; set; }
    }
}
