/*
 * Replaces host logging with Serilog. Settings come from configuration, Json.NET types are
 * destructured, every event is tagged with the application and environment name, and events go to
 * Grafana Loki at TelvenorLogging:LokiUrl.
 */
using Destructurama;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Formatting.Compact;
using Serilog.Sinks.Grafana.Loki;
using System;

namespace GalbeLor.Helper.LogManagement
{
    public static class ConfigureLoggingServices
    {
        public static IHostBuilder ConfigureLoggingGrafanaLoki(this IHostBuilder builder)
        {
            builder.UseSerilog((ctx, cfg) =>
            {
                cfg.ReadFrom.Configuration(ctx.Configuration)
                    .Destructure.JsonNetTypes()
                    .Enrich.WithProperty("Application", ctx.HostingEnvironment.ApplicationName)
                    .Enrich.WithProperty("Environment", ctx.HostingEnvironment.EnvironmentName)
                    .WriteTo.GrafanaLoki(ctx.Configuration["TelvenorLogging:LokiUrl"]);

                // Reads the process variable rather than the host environment. An unset variable
                // also counts as non-Production, which adds compact JSON console output.
                var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
                if (env != "Production")
                {
                    cfg.WriteTo.Console(new RenderedCompactJsonFormatter());
                }
            }, writeToProviders: false);
            return builder;
        }
    }
}
