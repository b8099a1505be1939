/*
 * Subclass of HttpClient that adds no members or behaviour.
 */
using System.Net.Http;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class GraphHttpClient : HttpClient
    {
    }
}
