// Stand-in for the maker's utility library: a condition on a blackboard key.
namespace Belrabex.Utilities.BlackBoard
{
    /// <summary>
    /// A condition on a blackboard key, as built by Extensions.AsCondition / Not / Explicit.
    /// </summary>
    public class BBKeyCondition
    {
    }
}
