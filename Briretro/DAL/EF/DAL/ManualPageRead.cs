using System;

namespace Briretro.DAL.EF.DAL
{
    /// <summary>A user's read mark of a manual page: the page (its file's unique id) read at a major version.</summary>
    public class ManualPageRead
    {
        public int Id { get; set; }
        /// <summary>
        /// A plain column with no navigation to Principal.
        /// </summary>
        public int PrincipalID { get; set; }
        public string PageListId { get; set; }
        public string PageId { get; set; }
        public int PageVersion { get; set; }
        public DateTime Created { get; set; }
    }
}
