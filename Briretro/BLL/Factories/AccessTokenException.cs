/*
 * Exception carrying the consent URL, Azure AD error code and raw Azure AD JSON alongside its
 * message when an access token request fails.
 */
using System;

namespace Briretro.BLL.Factories
{
    public class AccessTokenException : Exception
    {
        public string ConsentUrl { get; }

        public string AADErrorCode { get; set; }
        public string AADJson { get; set; }
        public AccessTokenException(string message, string consentUrl, string aadErrorCode, string aadJson) : base(message)
        {
            this.ConsentUrl = consentUrl;
            this.AADErrorCode = aadErrorCode;
            this.AADJson = aadJson;
        }
    }
}
