/*
 * Rewrites a parsed XML document in place so every element and attribute keeps only its local name
 * and namespace declarations are dropped. Callers can then query by plain names.
 */
using System.Collections;
using System.Xml.Linq;
using System.Linq;

namespace IDA.Parser
{
    public static class XDocumentExtensions
    {
        public static void StripNamespace(this XDocument document)
        {
            if (document.Root == null)
                return;

            foreach (var element in document.Root.DescendantsAndSelf())
            {
                element.Name = element.Name.LocalName;
                element.ReplaceAttributes(GetAttributes(element));
            }
        }

        private static IEnumerable GetAttributes(XElement xElement)
        {
            return xElement.Attributes().Where(x => !x.IsNamespaceDeclaration).Select(x => new XAttribute(x.Name.LocalName, x.Value));
        }
    }
}
