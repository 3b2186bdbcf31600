// Stand-in for the Consul client package (not served by any registry): the part of the client that
// service registration needs, sending the agent's HTTP calls.
using System.Net.Http.Json;
using System.Text.Json;

namespace Consul
{
    public class ConsulClientConfiguration
    {
        public Uri Address { get; set; } = new Uri("http://127.0.0.1:8500");
    }

    public interface IConsulClient
    {
        Agent Agent { get; }
    }

    public class ConsulClient : IConsulClient, IDisposable
    {
        private readonly HttpClient httpClient;

        public ConsulClient(Action<ConsulClientConfiguration> configure)
        {
            var configuration = new ConsulClientConfiguration();
            configure?.Invoke(configuration);
            httpClient = new HttpClient { BaseAddress = configuration.Address };
            Agent = new Agent(httpClient);
        }

        public Agent Agent { get; }

        public void Dispose() => httpClient.Dispose();
    }

    /// <summary>
    /// The agent's service endpoints.
    /// </summary>
    public class Agent
    {
        private static readonly JsonSerializerOptions AsDeclared = new();
        private readonly HttpClient httpClient;

        internal Agent(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public Task ServiceRegister(AgentServiceRegistration registration, CancellationToken cancellationToken = default) =>
            Put("/v1/agent/service/register", JsonContent.Create(registration, options: AsDeclared), cancellationToken);

        public Task ServiceDeregister(string serviceId, CancellationToken cancellationToken = default) =>
            Put($"/v1/agent/service/deregister/{Uri.EscapeDataString(serviceId)}", null, cancellationToken);

        private async Task Put(string path, HttpContent content, CancellationToken cancellationToken)
        {
            using var response = await httpClient.PutAsync(path, content, cancellationToken);
            response.EnsureSuccessStatusCode();
        }
    }

    public class AgentServiceRegistration
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public AgentServiceCheck Check { get; set; }
    }

    public class AgentServiceCheck
    {
        public string HTTP { get; set; }

        /// <summary>
        /// How often the agent runs the check, in the agent's duration format, such as "10s".
        /// </summary>
        public string Interval { get; set; }
    }
}
