// Stand-in for the maker's utility library: the state manager.
using System;
using System.Collections.Generic;
using System.Linq;
using Belrabex.Utilities.BlackBoard;
using log4net;

namespace Belrabex.Utilities.State
{
    /// <summary>
    /// Combines blackboard conditions and named bool values into states and reports their changes.
    /// </summary>
    public class StateManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(StateManager));

        private readonly object _lock = new object();
        private readonly bool _initial;
        private readonly Dictionary<string, bool> _values = new Dictionary<string, bool>();
        private readonly List<TrackedState> _states = new List<TrackedState>();

        /// <param name="initial">the value of a name that has not been updated yet</param>
        public StateManager(bool initial)
        {
            _initial = initial;
        }

        /// <summary>
        /// Adds a state that is true while all conditions hold; onChange gets the old value (null
        /// before the first evaluation) and the new one.
        /// </summary>
        public void AddState(List<BBKeyCondition> conditions, Action<bool?, bool> onChange)
        {
            if (onChange == null)
            {
                throw new ArgumentNullException("onChange");
            }
            var state = new TrackedState(new List<BBKeyCondition>(conditions ?? new List<BBKeyCondition>()), onChange);
            bool current;
            lock (_lock)
            {
                current = state.Evaluate(_values, _initial);
                state.Value = current;
                _states.Add(state);
            }
            Notify(state, null, current);
        }

        public void UpdateValue(string key, bool value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            var changes = new List<Tuple<TrackedState, bool?, bool>>();
            lock (_lock)
            {
                _values[key] = value;
                foreach (var state in _states.Where(s => s.Mentions(key)))
                {
                    bool current = state.Evaluate(_values, _initial);
                    if (state.Value != current)
                    {
                        changes.Add(Tuple.Create(state, state.Value, current));
                        state.Value = current;
                    }
                }
            }
            foreach (var change in changes)
            {
                Notify(change.Item1, change.Item2, change.Item3);
            }
        }

        private static void Notify(TrackedState state, bool? old, bool current)
        {
            try
            {
                state.OnChange(old, current);
            }
            catch (Exception e)
            {
                Logger.Error("State change handler failed (" + state + ")", e);
            }
        }

        /// <summary>
        /// A state: its conditions (all must hold), its handler and its last reported value.
        /// </summary>
        private class TrackedState
        {
            private readonly List<BBKeyCondition> _conditions;

            public TrackedState(List<BBKeyCondition> conditions, Action<bool?, bool> onChange)
            {
                _conditions = conditions;
                OnChange = onChange;
            }

            public Action<bool?, bool> OnChange { get; private set; }

            public bool? Value { get; set; }

            public bool Mentions(string key)
            {
                return _conditions.Any(c => c.Name == key);
            }

            public bool Evaluate(IDictionary<string, bool> values, bool initial)
            {
                return _conditions.All(c => c.Holds(values, initial));
            }

            public override string ToString()
            {
                return string.Join(" and ", _conditions);
            }
        }
    }
}
