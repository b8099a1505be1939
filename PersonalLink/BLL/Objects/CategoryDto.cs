/*
 * A category with its name, system flag and the links placed in it.
 */
using System.Collections.Generic;

namespace PersonalLink.BLL.Objects
{
    public class CategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsSystemCategory { get; set; }
        public List<LinkDto> Links { get; set; }
    }
}
