// Stand-in for the maker's utility library: XML (de)serialisation.
using System;

namespace Belrabex.Utilities
{
    public static class XMLSerialize
    {
        public static T FromXMLToObject<T>(string xml)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
