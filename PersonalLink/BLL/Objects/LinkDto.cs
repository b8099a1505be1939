/*
 * A link as the business layer passes it: its category placement, what it points to, how it is
 * shown (colors, icon, round, new window) and who may see it.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace PersonalLink.BLL.Objects
{
    public class LinkDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Null when the link is not in a corporate category.
        /// </summary>
        public int? CorporateCategoryID { get; set; }
        public int UserCategoryID { get; set; }
        public string Name { get; set; }
        public PersonalLinkType Type { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public bool OpenInNewWindow { get; set; }
        /// <summary>
        /// Nullable, so a link can be held without an owning principal.
        /// </summary>
        public int? PrincipalID { get; set; }
        public List<PrincipalDto> LinkViewers { get; set; }
        public string BackgroundColor { get; set; }
        public string FontColor { get; set; }
        public string IconName { get; set; }
        public bool IsRound { get; set; }
        public bool UseIcon { get; set; }
        public bool IsSystemLink { get; set; }
    }
}
