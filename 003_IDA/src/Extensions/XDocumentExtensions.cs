/*
 * Removes XML namespaces in place, so elements and attributes can be found by local name alone.
 */
using System.Linq;
using System.Xml.Linq;

namespace IDA.Extensions
{
    public static class XDocumentExtensions
    {
        public static void StripNamespace(this XDocument document)
        {
            if (document.Root == null) return;

            foreach (var e in document.Root.DescendantsAndSelf())
            {
                e.Name = e.Name.LocalName;
                e.ReplaceAttributes(GetAttributes(e));
            }
        }

        private static System.Collections.IEnumerable GetAttributes(XElement xElement)
        {
            // Namespace declarations such as xmlns are dropped; every other attribute is rebuilt
            // with its local name and its original value.
            return xElement.Attributes()
                .Where(x => !x.IsNamespaceDeclaration).Select(
                    x => new XAttribute(x.Name.LocalName, x.Value));
        }
    }
}
