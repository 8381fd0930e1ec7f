/*
 * Declares four void callback types; only one carries a value, an int percentage.
 */
namespace Agent.Core.Scanning
{
    public delegate void OnCancelled();

    public delegate void OnCompleted();

    public delegate void OnProgressChanged(int progressPercentage);

    public delegate void OnStarted();
}
