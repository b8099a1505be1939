/*
 * Serializable holder of a context token string with its validity flag and optional expiry; the
 * parameterless constructor leaves IsTokenValid false.
 */
using System;

namespace Briretro.BLL.Context
{
    [Serializable]
    public class ContextToken
    {
        public ContextToken()
        {
        }

        public ContextToken(string token)
        {
            Token = token;
        }

        public string Token { get; set; }
        public bool IsTokenValid { get; set; }
        public DateTime? ValidTo { get; set; }
    }
}
