/*
 * Declares a void callback type that receives a PatchingProcess argument.
 */
namespace Agent.Core.Patching
{
    public delegate void OnCompleted(PatchingProcess process);
}
