namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Custom scripts: bundled into CustomJavascript/customscripts{filter}.js for each /Config/CustomJs configuration (CustomScripts.aspx).
    /// </summary>
    public class ScriptTemplateManager : UITemplateManager, IScriptTemplateManager
    {
        /// <summary>
        /// The four strings are the folder, file prefix, extension and configuration node of the
        /// summary.
        /// </summary>
        public ScriptTemplateManager(IFileStorageManager fileStorageManager, IConfigurationManager configurationManager)
            : base(fileStorageManager, configurationManager, "CustomJavascript", "customscripts", ".js", "CustomJs")
        {
        }

        public void BundleCustomScripts()
        {
            Bundle();
        }
    }
}
