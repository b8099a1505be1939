namespace Briretro.DAL.EF.DAL
{
    /// <summary>A category of the Meldevia database (named by the Manual module's usings; nothing reads it yet).</summary>
    public class Category
    {
    }
}
