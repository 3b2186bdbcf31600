/*
 * Two UseSwaggerUI overloads that register AlphaMiddleware. One takes ready options. The other
 * reads AlphaBuilderOptions from the options system, lets the caller adjust them, fills in a
 * default URL and then calls the first.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;

namespace GalbeLor.Helper.Middleware
{
    public static class AlphaBuilderExtensions
    {
        public static IApplicationBuilder UseSwaggerUI(this IApplicationBuilder app, AlphaBuilderOptions options)
        {
            return app.UseMiddleware<AlphaMiddleware>(options);
        }

        public static IApplicationBuilder UseSwaggerUI(this IApplicationBuilder app, Action<AlphaBuilderOptions> setupAction = null)
        {
            AlphaBuilderOptions options = default;
            // IOptionsSnapshot is registered as scoped, so it is resolved inside a scope that is
            // disposed right after setupAction runs.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                options = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<AlphaBuilderOptions>>().Value;
                setupAction?.Invoke(options);
            }

            // Only when neither configuration nor setupAction set OptionUrls does it default to a
            // single entry named Options at v1/Options.
            if (options.ConfigObject.OptionUrls == null)
            {
                options.ConfigObject.OptionUrls = new UrlDescriptor[] { new UrlDescriptor { Name = "Options", Url = "v1/Options" } };
            }
            return app.UseSwaggerUI(options);
        }
    }
}
