/*
 * Callers send requests through the client registered under the name "Tracer", so whatever
 * handlers and settings that registration configures apply to every call.
 */
namespace GalbeLor.Helper.DistributedTracing
{
    public interface IDistributedTracingService
    {
        /// <summary>
        /// Sends the request through the "Tracer" client, so that the call is traced.
        /// </summary>
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default);
    }

    public class DistributedTracingService : IDistributedTracingService
    {
        private readonly IHttpClientFactory httpClientFactory;

        public DistributedTracingService(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Each call takes a new client from the factory. The caller owns the returned response and
        /// disposes it.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default) =>
            httpClientFactory.CreateClient("Tracer").SendAsync(request, cancellationToken);
    }
}
