/*
 * Declares one asynchronous operation taking url, web title, app name, default site type and
 * template path strings.
 */
namespace BusinessApp.AppService.V2.DomainLogic.SiteTemplateActions
{
    using System.Threading.Tasks;

    public interface IInstanceCreator
    {
        Task RegisterInstanceCreated(string url, string webTitle, string appName, string defaultSiteType, string appTemplatePath);
    }
}
