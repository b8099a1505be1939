/*
 * Gathers the course data that an e-mail about a course needs: the instance, optional custom
 * template paths, the SharePoint web and page addresses, location, the site's metadata and the
 * principals involved.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace CourseManagement.BLL.Objects
{
    /// <summary>
    /// A course (a site of a course-management instance) and the people an e-mail about it concerns.
    /// </summary>
    public class CourseData
    {
        public BA_Instance Instance { get; set; }
        /// <summary>
        /// The e-mail and calendar template paths are separate, so either one can be set without
        /// the other.
        /// </summary>
        public string CustomEmailTemplatePath { get; set; }
        public string CustomCalendarTemplatePath { get; set; }
        public Guid SharePointWebId { get; set; }
        public string SiteName { get; set; }
        public string SiteUrl { get; set; }
        public string DetailPageUrl { get; set; }
        public string Location { get; set; }
        public string Address { get; set; }
        public IEnumerable<MetadataDto> SiteMetadata { get; set; }
        public PrincipalDto Principal { get; set; }
        public PrincipalDto CurrentPrincipal { get; set; }
        public IEnumerable<SiteRolePrincipalDto> Teachers { get; set; }
        public IEnumerable<SiteRolePrincipalDto> Organizors { get; set; }
    }
}
