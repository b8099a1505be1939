namespace Briretro.BLL.Objects
{
    /// <summary>A module of Meldevia's client side: its title and the addresses of its scripts.</summary>
    public class ModuleInfo
    {
        public string Title { get; set; }
        /// <summary>
        /// Scripts is null until set, not an empty array.
        /// </summary>
        public string[] Scripts { get; set; }
    }
}
