/*
 * A licence's status, the app URL and company it names, and its expiry date.
 */
using System;

namespace Briretro.BLL.Objects
{
    /// <summary>
    /// LicenseCheckFilter lets Valid, Stale and ThirtyDaysToExpire through and refuses the rest.
    /// </summary>
    public enum LicenseStatus
    {
        Invalid,
        Valid,
        Stale,
        ThirtyDaysToExpire,
        Expired
    }

    public class LicenseInformation
    {
        public LicenseStatus LicenseStatus { get; set; }
        public string AppUrl { get; set; }
        public string CompanyName { get; set; }
        public DateTime ExpiryDate { get; set; }
    }
}
