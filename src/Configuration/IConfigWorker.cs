/*
 * Contract exposing only a read-only AgentId string to its callers.
 */
namespace Agent.Core.Configuration
{
    public interface IConfigWorker
    {
        string AgentId { get; }
    }
}
