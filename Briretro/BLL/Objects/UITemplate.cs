namespace Briretro.BLL.Objects
{
    /// <summary>
    /// A custom script or style: its content goes into the bundle of its configuration filter (empty: into every bundle).
    /// </summary>
    public class UITemplate
    {
        /// <summary>The template's name in its folder (made from the name when a new template is saved).</summary>
        public string Path { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// The filter must equal a configured filter exactly, case included, for that bundle to
        /// take it.
        /// </summary>
        public string ConfigFilter { get; set; }
    }
}
