// Stand-in for the maker's utility library: the state manager.
using System;
using System.Collections.Generic;
using Belrabex.Utilities.BlackBoard;

namespace Belrabex.Utilities.State
{
    /// <summary>
    /// Combines blackboard conditions and named bool values into states and reports their changes.
    /// </summary>
    public class StateManager
    {
        public StateManager(bool initial)
        {
            throw new NotImplementedException("issue 7");
        }

        /// <summary>
        /// Adds a state that is true while all conditions hold; onChange gets the old value (null
        /// before the first evaluation) and the new one.
        /// </summary>
        public void AddState(List<BBKeyCondition> conditions, Action<bool?, bool> onChange)
        {
            throw new NotImplementedException("issue 7");
        }

        public void UpdateValue(string key, bool value)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
