/*
 * Environment check that the TenantSiteUrl app setting is present, parses as an absolute URL with
 * no path beyond the root, and ends with a slash.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateTenantSiteUrl : IEnvironmentValidation
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ValidateTenantSiteUrl(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public IEnumerable<Type> DependentValidations => null;

        public string TestName => "Is TenantSiteUrl defined correctly";

        public bool AnonymousContextAllowed => true;

        bool IEnvironmentValidation.ShouldRunInThisContext => true;

        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            string envUrl = _appSettingsManager.GetAppSetting("TenantSiteUrl");


            if (string.IsNullOrWhiteSpace(envUrl))
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, "TenantSiteUrl is not defined in appSettings");
            }

            try
            {
                var url = new Uri(envUrl);

                if (url.PathAndQuery.Length > 1)
                {
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning, $"TenantSiteUrl looks invalid, please consult the installation guide for more information{(isAnonymousContext ? "" : $"<br />TenantSiteUrl: {envUrl}")}");
                }
            }
            catch (Exception)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, $"Unable to parse TenantSiteUrl as an url, please consult the installation guide for more information{(isAnonymousContext ? "" : $"<br />TenantSiteUrl: {envUrl}")}");
            }


            if (!envUrl.EndsWith("/"))
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, $"TenantSiteUrl is a valid url, but must end with a /, and does not. {(isAnonymousContext ? "" : $"<br />TenantSiteUrl: {envUrl}")}");
            }

            return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, $"TenantSiteUrl seems to be in a valid format{(isAnonymousContext ? "" : $" <br /> TenantSiteUrl: {envUrl}")}");


        }

    }
}
