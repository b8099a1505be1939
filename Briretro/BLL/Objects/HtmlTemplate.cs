/*
 * A named HTML template, pairing a name with its content.
 */
namespace Briretro.BLL.Objects
{
    public class HtmlTemplate
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }
}
