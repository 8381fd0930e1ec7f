/*
 * An empty marker interface; it declares no members for implementers.
 */
namespace Agent.Core.Configuration
{
    public interface IConfigXmlCatalog
    {
    }
}
