/*
 * Runs a sequence of installation actions against the search-site options. If any action throws,
 * it logs the failure, calls Undo on each action that had already completed, in the order they
 * ran, and rethrows. Uninstall calls Undo on every action, whether or not it was installed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Noticeboard.BLL.SearchSite;
using Noticeboard.BLL.SharePointSync.Data;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.SharePointSync.Data
{
    public class SearchSiteInstaller
    {
        private readonly ILogger _logger;
        private IEnumerable<ISearchSiteInstallationAction> _actions;
        /// <summary>
        /// Holds the actions whose Do returned, so a rollback only undoes completed steps; the
        /// action that threw is not in it.
        /// </summary>
        private List<ISearchSiteInstallationAction> _undoActions = new List<ISearchSiteInstallationAction>();
        public SearchSiteInstaller(ILogger logger, IEnumerable<ISearchSiteInstallationAction> actions)
        {
            _logger = logger;
            _actions = actions;
        }
        public void Install(SearchSiteOptions options)
        {
            try
            {
                foreach (var action in _actions)
                {
                    action.Do(options);
                    _undoActions.Add(action);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SearchSite installation exception", ex);
                foreach (var action in _undoActions)
                {
                    action.Undo(options);
                }
                throw;
            }
        }
        public void Uninstall(SearchSiteOptions options)
        {
            foreach (var action in _actions)
            {
                action.Undo(options);
            }
        }
    }
}
