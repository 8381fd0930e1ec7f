// Stand-in for the maker's utility library: running state of a forwarder.
namespace Belrabex.Utilities.Logging
{
    public enum State
    {
        NotRunning,
        Running
    }
}
