/*
 * Parses an XML string and runs StripNamespace on the resulting document before returning it.
 */
using System.Xml.Linq;

namespace IDA.Extensions
{
   public static class StringExtensions
   {
       public static XDocument ParseXmlAndStripNamespace(this string xml)
       {
           var xDoc = XDocument.Parse(xml);
           xDoc.StripNamespace();

           return xDoc;
       }
   }
}
