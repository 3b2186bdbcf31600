/*
 * Holds the Options URL list. It is null by default, which UseSwaggerUI replaces with a single
 * v1/Options entry.
 */
using System.Collections.Generic;

namespace GalbeLor.Helper.Middleware
{
    public class ConfigObject
    {
        public IEnumerable<UrlDescriptor> OptionUrls { get; set; } = null;
    }
}
