namespace TemplateManager.BLL
{
    /// <summary>
    /// Hvilke krav skal et target site opfylde?
    /// </summary>
    public enum ActionTargetRequirements
    {
        /// <summary>
        /// None is value 0, so an unset requirement means no requirement.
        /// </summary>
        None,
        PublishingSiteCollection,
        PublishingWeb,
        NonPublishingWeb
    }
}
