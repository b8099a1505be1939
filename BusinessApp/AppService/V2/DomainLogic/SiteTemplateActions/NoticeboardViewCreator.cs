/*
 * Declares a synchronous operation on an integer channel id that returns nothing.
 */
namespace BusinessApp.AppService.V2.DomainLogic.SiteTemplateActions
{
    public interface INoticeboardViewCreator
    {
        void CreateNoticeboardView(int channelId);
    }
}
