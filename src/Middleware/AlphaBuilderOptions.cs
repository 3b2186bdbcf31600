/*
 * Options for the UseSwaggerUI extensions, holding a ConfigObject that is created by default.
 */
using Microsoft.AspNetCore.StaticFiles;

namespace GalbeLor.Helper.Middleware
{
    public class AlphaBuilderOptions
    {
        public ConfigObject ConfigObject { get; set; } = new ConfigObject();
    }
}
