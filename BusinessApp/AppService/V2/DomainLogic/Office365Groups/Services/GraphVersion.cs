namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    /// <summary>
    /// Beta is declared first, so it has the value 0 and is what default(GraphVersion) yields.
    /// </summary>
    public enum GraphVersion
    {
        Beta,

        // ReSharper disable once InconsistentNaming
        V1_0
    }
}
