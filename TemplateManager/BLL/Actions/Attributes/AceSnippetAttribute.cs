using System;

namespace TemplateManager.BLL.Actions.Attributes
{
    /// <summary>
    /// Angiver et AMD skema til udfyldelse i ace editor 
    /// </summary>
    public class AceSnippetAttribute : Attribute
    {
        /// <summary>
        /// Holds the template text exactly as passed to the constructor.
        /// </summary>
        public readonly string Template;

        public AceSnippetAttribute(string template)
        {
            Template = template;
        }
    }
}
