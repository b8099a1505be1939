namespace TemplateManager.BLL.CreationLogic
{
    /// <summary>Holds the result type that ISharepointSiteCreator declares (the creator itself is not in the product).</summary>
    public class SharepointSiteCreator
    {
        /// <summary>
        /// This type has no members, so it carries no data.
        /// </summary>
        public class Result
        {
        }
    }
}
