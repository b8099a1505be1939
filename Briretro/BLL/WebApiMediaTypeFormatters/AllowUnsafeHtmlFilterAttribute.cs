using System;

namespace Briretro.BLL.WebApiMediaTypeFormatters
{
    /// <summary>
    /// Marks an action whose request body may carry HTML, CSS or script as it is.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AllowUnsafeHtmlFilterAttribute : Attribute
    {
    }
}
