namespace TemplateManager.BLL.Models
{
    /// <summary>A request to apply a template to a web (IApplyTemplateHandler's parameter; declared only).</summary>
    public class ApplyTemplate
    {
    }
}
