using System;
using System.Collections.Generic;

namespace Noticeboard.BLL.V3.Models
{
    /// <summary>
    /// A term of the tagging term set with its labels (table NB_Tags).
    /// </summary>
    public class Tag
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Labels of this term, kept as JSON in the NB_Tags row.
        /// </summary>
        public List<TagLabel> Labels { get; set; }
        public Guid TermSetId { get; set; }
    }
}
