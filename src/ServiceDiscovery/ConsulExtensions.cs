/*
 * AddConsulConfig must run while services are registered, so that UseConsul can resolve
 * IConsulClient from the built app. UseConsul then reads the ConsulConfig section and ties
 * registration with the agent to the app's lifetime, using an HTTP health check every ten seconds.
 */
using Consul;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GalbeLor.Helper.ServiceDiscovery
{
    public static class ConsulExtensions
    {
        /// <summary>
        /// Registers the Consul client; its agent is "ConsulConfig:Address", this machine's agent
        /// where that is absent.
        /// </summary>
        public static IServiceCollection AddConsulConfig(this IServiceCollection services, IConfiguration configuration)
        {
            // The singleton factory reads the address when the client is first resolved, and that
            // one client serves every later call.
            services.AddSingleton<IConsulClient>(_ => new ConsulClient(c =>
                c.Address = new Uri(configuration["ConsulConfig:Address"] ?? "http://127.0.0.1:8500")));
            return services;
        }

        /// <summary>
        /// Registers the service with the agent once the app has started, and deregisters it when
        /// the app stops.
        /// </summary>
        public static IApplicationBuilder UseConsul(this IApplicationBuilder app, IConfiguration configuration)
        {
            // Get yields null when the ConsulConfig section is absent, and the property reads
            // below then throw. Port must be numeric text: "5000" parses to 5000, while anything
            // else throws FormatException.
            var consulConfig = configuration.GetSection("ConsulConfig").Get<ConsulConfig>();
            var consulClient = app.ApplicationServices.GetRequiredService<IConsulClient>();
            var lifetime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();
            var registration = new AgentServiceRegistration
            {
                ID = consulConfig.ServiceId,
                Name = consulConfig.ServiceName,
                Address = consulConfig.Host,
                Port = int.Parse(consulConfig.Port),
                Check = new AgentServiceCheck { HTTP = consulConfig.ConculCheck, Interval = "10s" }
            };

            // Registration waits for ApplicationStarted, so the service is already listening when
            // the agent begins its check. Both callbacks block until the agent answers, and
            // deregistration uses the same ServiceId that was registered.
            lifetime.ApplicationStarted.Register(() => consulClient.Agent.ServiceRegister(registration).GetAwaiter().GetResult());
            lifetime.ApplicationStopping.Register(() => consulClient.Agent.ServiceDeregister(registration.ID).GetAwaiter().GetResult());
            return app;
        }
    }
}
