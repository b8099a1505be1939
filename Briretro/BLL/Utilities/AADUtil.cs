namespace Briretro.BLL.Utilities
{
    public static class AADUtil
    {
        /// <summary>
        /// The access token of an Authorization header value ("Bearer {token}"), for SharePoint.
        /// </summary>
        public static string ReIssueAuthToken(string authorizationHeader)
        {
            // Case-sensitive prefix check; any other value comes back unchanged, and null throws.
            return authorizationHeader.StartsWith("Bearer ") ? authorizationHeader.Substring("Bearer ".Length) : authorizationHeader;
        }
    }
}
