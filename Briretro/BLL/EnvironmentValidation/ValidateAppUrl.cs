/*
 * Environment check that the URL the current request arrived on matches the AppUrl setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateAppUrl : IEnvironmentValidation
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ValidateAppUrl(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public IEnumerable<Type> DependentValidations => null;

        public string TestName => "Is AppUrl defined correctly";

        public bool AnonymousContextAllowed => true;

        bool IEnvironmentValidation.ShouldRunInThisContext => true;

        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            // Get Current url from request
            string reqUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + "/";

            string envUrl = _appSettingsManager.AppUrl;

            if (reqUrl.Equals(envUrl))
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, $"AppUrl seems to be in a valid format{(isAnonymousContext ? "" : $"<br />AppUrl:{envUrl}")}");
            }
            else
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, $"The current url, does not match the defined appUrl{(isAnonymousContext ? "" : $"<br />AppUrl:{envUrl}<br />Current url:{reqUrl}")}");
            }

        }

    }
}
