namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Custom styles: bundled into CustomStyles/customstyles{filter}.css for each /Config/CustomStyling configuration (CustomStyling.aspx).
    /// </summary>
    public class StyleTemplateManager : UITemplateManager, IStyleTemplateManager
    {
        /// <summary>
        /// Templates are stored under CustomStyles/Templates, and the configuration elements are
        /// named CustomStyling.
        /// </summary>
        public StyleTemplateManager(IFileStorageManager fileStorageManager, IConfigurationManager configurationManager)
            : base(fileStorageManager, configurationManager, "CustomStyles", "customstyles", ".css", "CustomStyling")
        {
        }

        /// <summary>
        /// Saving a template does not rebuild the bundles. Call this afterwards to write every
        /// bundle again, the default one included.
        /// </summary>
        public void BundleCustomStyles()
        {
            Bundle();
        }
    }
}
