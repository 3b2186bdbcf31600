/*
 * Plain settings holders. One object has an on/off flag, the host, a port kept as a string,
 * service name and id fields, an API type and a list of routes. Each route pairs a downstream and
 * an upstream path template with an authentication provider key.
 */
using System.Collections.Generic;

namespace GalbeLor.Helper.ServiceDiscovery
{
    public class ConsulConfig
    {
        public bool Active { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string ServiceName { get; set; }
        public string ServiceId { get; set; }
        public string ConculCheck { get; set; }

        public string ApiType { get; set; }

        public List<ConsulConfigRoutes> Routes { get; set; }
    }
    public class ConsulConfigRoutes
    {
        public string DownstreamPathTemplate { get; set; }
        public string UpstreamPathTemplate { get; set; }
        public string AuthenticationProviderKey { get; set; }
    }
}
