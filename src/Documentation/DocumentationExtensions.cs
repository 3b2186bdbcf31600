using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;

namespace GalbeLor.Helper.Documentation
{
    /// <summary>
    /// Reads the XML documentation file that is written beside an assembly.
    /// </summary>
    public static class DocumentationExtensions
    {
        private static readonly ConcurrentDictionary<Assembly, XDocument> Documents = new();

        /// <summary>
        /// The trimmed summary of the property; null where there is none.
        /// </summary>
        public static string GetSummary(this PropertyInfo property)
        {
            var document = Documents.GetOrAdd(property.DeclaringType!.Assembly, assembly =>
            {
                var path = Path.ChangeExtension(assembly.Location, ".xml");
                return File.Exists(path) ? XDocument.Load(path) : null;
            });
            var name = $"P:{property.DeclaringType.FullName!.Replace('+', '.')}.{property.Name}";
            return document?.Descendants("member").FirstOrDefault(m => (string)m.Attribute("name") == name)
                ?.Element("summary")?.Value.Trim();
        }
    }
}
