using System;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// One step of a template (ActionSet), read from its XML as &lt;Action xsi:type="ClassName" ...&gt;.
    /// </summary>
    [Serializable]
    public abstract class SiteProvisioningAction
    {
        /// <summary>
        /// Does the action's work on actionUtils.Web; returns what it made or changed, or null.
        /// </summary>
        public object Run(ActionUtils actionUtils)
        {
            return Execute(actionUtils);
        }

        protected virtual object Execute(ActionUtils actionUtils)
        {
            return null;
        }
    }
}
