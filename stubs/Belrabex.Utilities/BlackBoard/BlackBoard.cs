// Stand-in for the maker's utility library: the process-wide blackboard.
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace Belrabex.Utilities.BlackBoard
{
    public enum ChangeType
    {
        Added,
        Changed,
        Removed
    }

    public delegate void BlackboardSubscriptionChanged<T>(ChangeType changeType, T oldValue, T newValue);

    public interface IBlackBoardBackend
    {
        void SetValue<T>(BBKey key, T value);

        void Subscribe<T>(BBKey key, BlackboardSubscriptionChanged<T> handler);

        void SeedAndSubscribe<T>(BBKey key, T seedValue, BlackboardSubscriptionChanged<T> handler);

        bool TryGetValue<T>(BBKey key, out T value);
    }

    public interface IBlackBoard : IBlackBoardBackend
    {
        void Unsubscribe<T>(BlackboardSubscriptionChanged<T> handler);
    }

    /// <summary>
    /// Values by key; subscribers of a key are called with (change, old, new) when its value changes.
    /// </summary>
    public class BlackBoard : IBlackBoard
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BlackBoard));
        private static readonly BlackBoard _instance = new BlackBoard();

        private readonly object _lock = new object();
        private readonly Dictionary<BBKey, object> _values = new Dictionary<BBKey, object>();
        private readonly List<KeyValuePair<BBKey, Delegate>> _subscribers = new List<KeyValuePair<BBKey, Delegate>>();

        public static BlackBoard Instance
        {
            get { return _instance; }
        }

        public void SetValue<T>(BBKey key, T value)
        {
            object old;
            bool had;
            List<Delegate> handlers;
            lock (_lock)
            {
                had = _values.TryGetValue(key, out old);
                if (had && Equals(old, value))
                    return;
                _values[key] = value;
                handlers = _subscribers.Where(s => s.Key.Equals(key)).Select(s => s.Value).ToList();
            }

            var changeType = had ? ChangeType.Changed : ChangeType.Added;
            foreach (var handler in handlers)
            {
                try
                {
                    var typed = handler as BlackboardSubscriptionChanged<T>;
                    if (typed != null)
                        typed(changeType, old is T ? (T) old : default(T), value);
                    else
                        handler.DynamicInvoke(changeType, old, value);
                }
                catch (Exception e)
                {
                    Logger.Error("Blackboard subscriber of " + key + " failed", e);
                }
            }
        }

        public void Subscribe<T>(BBKey key, BlackboardSubscriptionChanged<T> handler)
        {
            lock (_lock)
                _subscribers.Add(new KeyValuePair<BBKey, Delegate>(key, handler));
        }

        public void SeedAndSubscribe<T>(BBKey key, T seedValue, BlackboardSubscriptionChanged<T> handler)
        {
            bool seeded;
            lock (_lock)
                seeded = _values.ContainsKey(key);
            if (!seeded)
                SetValue(key, seedValue);
            Subscribe(key, handler);
        }

        public void Unsubscribe<T>(BlackboardSubscriptionChanged<T> handler)
        {
            lock (_lock)
                _subscribers.RemoveAll(s => s.Value.Equals(handler));
        }

        public bool TryGetValue<T>(BBKey key, out T value)
        {
            object stored;
            lock (_lock)
            {
                if (_values.TryGetValue(key, out stored) && stored is T)
                {
                    value = (T) stored;
                    return true;
                }
            }

            value = default(T);
            return false;
        }
    }
}
