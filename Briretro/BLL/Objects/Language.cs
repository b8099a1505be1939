/*
 * A language as a numeric LCID paired with its tag.
 */
namespace Briretro.BLL.Objects
{
    public class Language
    {
        public uint Lcid { get; set; }
        public string Tag { get; set; }
    }
}
