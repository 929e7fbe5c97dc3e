/*
 * Returns the first child element found among the given names, tried in order, or null if none
 * exists.
 */
using System.Linq;
using System.Xml.Linq;

namespace Ixdalin.OSSSO.Extensions
{
    public static class XmlExtensions
    {
        public static XElement ElementWithOptions(this XElement baseElement, params XName[] options)
        {
            return options.Select(baseElement.Element).Where(element => element != null).FirstOrDefault();
        }
    }
}
