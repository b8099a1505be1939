using System;
using System.Collections.Generic;

namespace Manual.Models
{
    /// <summary>A manual page found by search: its title, address, web, version, last change and the search row (the selected properties).</summary>
    [Serializable]
    public class ManualPage
    {
        /// <summary>
        /// uiVersion is kept as PageVersion. Modified stays the string passed in.
        /// </summary>
        public ManualPage(string title, string path, string webUrl, string uiVersion, string modified, IDictionary<string, object> row)
        {
            Title = title;
            Path = path;
            WebUrl = webUrl;
            PageVersion = uiVersion;
            Modified = modified;
            // The whole search row, so callers can read any selected property the named ones do
            // not cover.
            Properties = row;
        }

        public string Title { get; set; }
        public string Path { get; set; }
        public string WebUrl { get; set; }
        public string PageVersion { get; set; }
        public string Modified { get; set; }
        public IDictionary<string, object> Properties { get; set; }
    }

    [Serializable]
    public class DisplayTemplate
    {
        public string label { get; set; }
        public List<DisplayTemplateColumn> columns { get; set; }
    }

    [Serializable]
    public class DisplayTemplateColumn
    {
        public string name { get; set; }
        public string prop { get; set; }
        public bool show { get; set; }
        public bool mandatory { get; set; }
        public bool canBeHidden { get; set; }
        public bool isPersonField { get; set; }
    }

    /// <summary>The manual pages of a list (A-Z, must-read, relevant) with the display templates of the configuration.</summary>
    [Serializable]
    public abstract class ManualPageList
    {
        /// <summary>
        /// Starts empty, never null. DisplayTemplates stays null until set.
        /// </summary>
        public List<ManualPage> ManualPages { get; set; } = new List<ManualPage>();
        public List<DisplayTemplate> DisplayTemplates { get; set; }
    }

    /// <summary>
    /// AtoZ, Mustread and Relevant add no members; only the type tells the lists apart.
    /// </summary>
    [Serializable]
    public class AtoZ : ManualPageList
    {
    }

    [Serializable]
    public class Mustread : ManualPageList
    {
    }

    [Serializable]
    public class Relevant : ManualPageList
    {
    }
}
