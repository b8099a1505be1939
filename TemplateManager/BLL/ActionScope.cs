namespace TemplateManager.BLL
{
    /// <summary>
    /// Omfang for handling
    ///
    /// Ved tilføjelse eller ændring til enum, huske at ændre tilsvarende JS objekt
    /// </summary>
    public enum ActionScope
    {
        /// <summary>
        /// Undefined is value 0, so an unset scope reads as Undefined rather than Tenant.
        /// </summary>
        Undefined,
        /// <summary>
        /// Hele tenanten
        /// </summary>
        Tenant,
        /// <summary>
        /// Hele site collection
        /// </summary>
        Site,
        /// <summary>
        /// Et web inde i site collection
        /// </summary>
        Web,
        /// <summary>
        /// En liste
        /// </summary>
        List
    };
}
