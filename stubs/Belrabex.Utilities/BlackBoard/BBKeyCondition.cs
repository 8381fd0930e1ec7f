// Stand-in for the maker's utility library: a condition on a blackboard key.
using System.Collections.Generic;

namespace Belrabex.Utilities.BlackBoard
{
    /// <summary>
    /// A condition on a blackboard key, as built by Extensions.AsCondition / Not / Explicit: it holds while
    /// the key's bool value equals the expected one. A key with no value yet counts as the state manager's
    /// initial value, unless the condition is explicit: then it does not hold until a value is set.
    /// </summary>
    public class BBKeyCondition
    {
        internal BBKeyCondition(string name, bool expected, bool explicitOnly)
        {
            Name = name;
            Expected = expected;
            ExplicitOnly = explicitOnly;
        }

        internal string Name { get; private set; }

        internal bool Expected { get; private set; }

        internal bool ExplicitOnly { get; private set; }

        internal bool Holds(IDictionary<string, bool> values, bool initial)
        {
            bool value;
            if (!values.TryGetValue(Name, out value))
            {
                if (ExplicitOnly)
                {
                    return false;
                }
                value = initial;
            }
            return value == Expected;
        }

        public override string ToString()
        {
            return (ExplicitOnly ? "explicit " : string.Empty) + Name + " is " + Expected;
        }
    }
}
