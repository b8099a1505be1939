/*
 * A content type's id, name and active flag, as ContentTypeManager returns them.
 */
namespace Noticeboard.BLL.Objects
{
    public class ContentTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }
}
