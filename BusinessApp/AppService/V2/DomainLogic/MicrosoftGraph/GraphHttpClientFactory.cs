/*
 * Declares asynchronous methods yielding GraphHttpClient: one takes an optional flag defaulting to
 * false, one takes no arguments; a parameterless Dispose is also declared.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph
{

    public interface IGraphAuthenticatedHttpClientFactory
    {
        Task<Office365Groups.Services.GraphHttpClient> GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync(bool UseDelegatedPermissionsForTeamsCreation = false);
        Task<Office365Groups.Services.GraphHttpClient> GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
        void Dispose();
    }
}
