/*
 * Declares four void callback types; two take a SystemState and one follows the
 * sender-plus-arguments event pattern.
 */
namespace Agent.Core.SystemStates
{
    public delegate void InstalledSoftwareStateChangedEventHandler(object sender, InstalledSoftwareStateChangedEventHandlerArgs e);

    public delegate void OnLastScanDateChanged();

    public delegate void OnSoftwareStateChanged(SystemState state);

    public delegate void OnSystemStateChanged(SystemState state);
}
