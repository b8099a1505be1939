/*
 * Handles redirects keyed by the redirTo query value. Only one specific value, compared
 * case-insensitively, sends the browser to the external support site. Any other value, or none,
 * leaves the page to continue normally.
 */
using System;
using Briretro.BLL.Managers;
using System.Web.UI;
using System.Web;
using Briretro.BLL.IoC;

namespace GUI.Web.Base.Bundles
{
    public partial class Redirect : Page
    {
        private readonly MeldeviaLicenseManager _licenseManager;
        private readonly IFeatureToggleManager _featureToggleManager;

        public Redirect()
            : this(Ioc.Resolve<MeldeviaLicenseManager>(), Ioc.Resolve<IFeatureToggleManager>())
        { }

        public Redirect(MeldeviaLicenseManager licenseManager, IFeatureToggleManager featureToggleManager)
        {
            _licenseManager = licenseManager;
            _featureToggleManager = featureToggleManager;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The null-conditional ToLower makes a missing redirTo parameter compare as null, so
            // the request falls through without a redirect.
            if (Request.QueryString["redirTo"]?.ToLower() == "wizdomsuccess")
            {
                // The feature toggle selects a branch, and the return ends the branch that
                // redirects when the toggle is active.
                if (_featureToggleManager.IsActive("UserSpecificSuccessCenter"))
                {
                    Response.Redirect("https://support.vendor.example/hc/en-us/categories/360002157411-Intranet-Enterprise");
                    return;
                }
                Response.Redirect("https://support.vendor.example/hc/en-us/categories/360002157411-Intranet-Enterprise");
            }
        }
    }
}
