/*
 * Exception with a fixed message; it takes no inner exception or details.
 */
using System;

namespace Briretro.BLL.Factories
{
    public class TokenExpiredException : Exception
    {
        public TokenExpiredException()
            : base("The token is missing, expired or not valid")
        {
        }
    }
}
