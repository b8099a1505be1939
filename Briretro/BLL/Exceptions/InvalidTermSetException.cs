/*
 * Exception whose message names the given term set id and asks to check it.
 */
using System;

namespace Briretro.BLL.Exceptions
{
    public class InvalidTermSetException : Exception
    {
        public InvalidTermSetException(string termSetId)
            : base($"Invalid TermSet: {termSetId}. Check that the termSetId is correct and a matching termSet exists.") { }
    }
}
