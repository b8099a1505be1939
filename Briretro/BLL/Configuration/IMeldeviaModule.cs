namespace Briretro.BLL.Configuration
{
    /// <summary>
    /// A part of the application that is started with it: ApplicationStart, then ApplicationReady once everything is started.
    /// </summary>
    public interface IMeldeviaModule
    {
        void ApplicationStart();
        /// <summary>
        /// May rely on what every module set up in ApplicationStart.
        /// </summary>
        void ApplicationReady();
    }
}
