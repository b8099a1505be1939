/*
 * Serializable models of a manual page's details: whether the page is inactive, its primary and
 * secondary responsible users with a flag for showing them, and its version list with a major
 * version id.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Manual.Models
{
    [Serializable]
    public class Pageactive
    {
        public bool IsNotActive { get; set; }
    }

    [Serializable]
    public class Pageresponsible
    {
        public MeldeviaUser PrimaryMeldeviaUser { get; set; }
        public MeldeviaUser SecondaryMeldeviaUser { get; set; }
        public bool ShowPageresponsible { get; set; }
    }

    [Serializable]
    public class PageVersions
    {
        /// <summary>
        /// Starts empty, so versions can be appended without creating the list first.
        /// </summary>
        public List<PageVersion> Versions { get; set; } = new List<PageVersion>();
        public int MajorVersionId { get; set; }
    }

    [Serializable]
    public class PageVersion
    {
        public PageVersion(int id, string versionLabel, DateTime created)
        {
            Id = id;
            VersionLabel = versionLabel;
            Created = created;
        }

        public int Id { get; set; }
        public string VersionLabel { get; set; }
        public DateTime Created { get; set; }
    }

    /// <summary>A policy page's title and content (the page's text field, HTML).</summary>
    public class ManualContent
    {
        public string Title { get; set; }
        public string Content { get; set; }
    }
}
