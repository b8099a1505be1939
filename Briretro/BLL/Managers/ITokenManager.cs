/*
 * Checks, validates and sets context tokens, and gets a user's token or context token.
 */
using Briretro.BLL.Context;

namespace Briretro.BLL.Managers
{
    public interface ITokenManager
    {
        bool isTokenVaid();
        /// <summary>
        /// Where sessionId is optional in these methods, it defaults to an empty string.
        /// </summary>
        bool isTokenVaid(string userName, string sessionId = "");
        ContextToken validateToken(string userName, string sessionId = "");
        ContextToken setNewContextToken(string token, string sessionId = "");
        bool setNewToken(string token, string sessionId = "");
        string getCurrentToken();
        ContextToken getContextTokenUser(string userName, string sessionId = "");
        string getTokenUser(string userName, string sessionId = "");
    }
}
