/*
 * Environment check that the URL in the DocumentationHostUrl app setting can be downloaded with a
 * WebClient; when it cannot, the check reports Warning rather than Failed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateDocumentationConnection : IEnvironmentValidation
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ValidateDocumentationConnection(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public IEnumerable<Type> DependentValidations => null;

        public string TestName => "Is the documentation connection working";

        public bool AnonymousContextAllowed => true;

        bool IEnvironmentValidation.ShouldRunInThisContext => true;

        public Func<IssueFixResult> FixIssue { get; }

        /// <summary>
        /// Only WebException is caught here, so other exceptions leave Run. A response with HTTP
        /// 403 Forbidden counts as reachable and falls through to Success. Any other status, or a
        /// WebException with no HTTP response such as a failed name lookup, returns Warning, and
        /// the URL is added to that message only outside an anonymous context.
        /// </summary>
        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            try
            {
                using (WebClient MyWebClient = new WebClient())
                {
                    var resp = MyWebClient.DownloadString(_appSettingsManager.GetAppSetting("DocumentationHostUrl"));
                }
            }
            catch (WebException ex)
            {
                //Forbidden messages is OK. That means that there is some security where the services has been set up
                if (!(ex.Response is HttpWebResponse response) || response.StatusCode != HttpStatusCode.Forbidden)
                {
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning, $"Unable to connect{(isAnonymousContext ? "" : $" to: {_appSettingsManager.GetAppSetting("DocumentationHostUrl")}")}");
                }
            }

            return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, "Connection successfull");
        }

    }
}
