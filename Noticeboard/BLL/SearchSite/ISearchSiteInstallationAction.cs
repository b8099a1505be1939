namespace Noticeboard.BLL.SearchSite
{
    /// <summary>
    /// One step of the search-center setup; Undo removes what Do made.
    /// </summary>
    public interface ISearchSiteInstallationAction
    {
        void Do(SearchSiteOptions options);
        /// <summary>
        /// Takes the same options as Do so it can find what Do created.
        /// </summary>
        void Undo(SearchSiteOptions options);
    }
}
