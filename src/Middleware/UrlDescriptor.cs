/*
 * Name and URL pair listed in ConfigObject.OptionUrls.
 */
namespace GalbeLor.Helper.Middleware
{
    public class UrlDescriptor
    {
        public string Url { get; set; }
        public string Name { get; set; }
    }
}
