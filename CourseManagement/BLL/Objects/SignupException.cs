using System;

namespace CourseManagement.BLL.Objects
{
    /// <summary>
    /// A signup to a course that cannot be made; SignupExceptionHandlingAttribute answers it with its message.
    /// </summary>
    public class SignupException : Exception
    {
        /// <summary>
        /// Only a message is kept; there is no constructor taking an inner exception.
        /// </summary>
        public SignupException(string message)
            : base(message)
        {
        }
    }
}
