/*
 * Environment check that maps the status from MeldeviaLicenseManager.GetMeldeviaLicenseInformation
 * to a validation result. It declares ValidateBlobstorageConnection as the validation it depends
 * on.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateLicense : IEnvironmentValidation
    {
        private readonly MeldeviaLicenseManager _meldeviaLicenseManager;

        public ValidateLicense(MeldeviaLicenseManager meldeviaLicenseManager)
        {
            _meldeviaLicenseManager = meldeviaLicenseManager;
        }

        public IEnumerable<Type> DependentValidations => new List<Type>
        {
            typeof(Briretro.BLL.EnvironmentValidation.ValidateBlobstorageConnection)
        };

        public string TestName => "Is the license valid";

        public bool AnonymousContextAllowed => true;

        bool IEnvironmentValidation.ShouldRunInThisContext => true;

        public Func<IssueFixResult> FixIssue { get; }

        /// <summary>
        /// Valid and Stale both give Success, ThirtyDaysToExpire gives Warning, and every other
        /// status gives Failed. The message always starts with the status name. Outside an
        /// anonymous context it also lists the license's AppUrl, CompanyName and ExpiryDate, with
        /// the date in the current culture's short date pattern.
        /// </summary>
        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            var license = _meldeviaLicenseManager.GetMeldeviaLicenseInformation();
            var status = $"Status: {license.LicenseStatus.ToString()}"; ;

            if (!isAnonymousContext)
            {
                status += $"<br />AppUrl: {license.AppUrl}";
                status += $"<br />CompanyName: {license.CompanyName}";
                status += $"<br />ExpiryDate: {license.ExpiryDate.ToShortDateString()}";
            }

            if (license.LicenseStatus == LicenseStatus.Valid || license.LicenseStatus == LicenseStatus.Stale)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, status);
            }
            else if (license.LicenseStatus == LicenseStatus.ThirtyDaysToExpire)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning, status);
            }
            else
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, status);
            }
        }

    }
}
