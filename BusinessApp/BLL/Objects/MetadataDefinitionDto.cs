/*
 * Data holder pairing a metadata definition's name with its type.
 */
namespace BusinessApp.BLL.Objects
{
    public class MetadataDefinitionDto
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
