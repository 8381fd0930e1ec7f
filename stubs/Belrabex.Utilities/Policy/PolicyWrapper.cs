// Stand-in for the maker's utility library: policy settings read from the blackboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belrabex.Utilities.BlackBoard;

namespace Belrabex.Utilities.Policy
{
    /// <summary>
    /// Hands out one setting per policy key, read from the given blackboard (the shared one when null).
    /// </summary>
    public class PolicyWrapper
    {
        private readonly IBlackBoardBackend _blackBoard;
        private readonly Dictionary<BBKey, object> _settings = new Dictionary<BBKey, object>();

        public PolicyWrapper(IBlackBoardBackend blackBoard)
        {
            _blackBoard = blackBoard ?? Belrabex.Utilities.BlackBoard.BlackBoard.Instance;
        }

        public IPolicySetting<T> Get<T>(BBKey key)
        {
            lock (_settings)
            {
                object setting;
                if (!_settings.TryGetValue(key, out setting))
                    _settings[key] = setting = new PolicySetting<T>(_blackBoard, key);
                return (IPolicySetting<T>) setting;
            }
        }
    }

    /// <summary>
    /// The value of a policy key: its Policy aspect, else its User aspect, else its Default aspect, else the key's default.
    /// </summary>
    internal class PolicySetting<T> : IPolicySettingAdmin<T>
    {
        private readonly IBlackBoardBackend _blackBoard;
        private readonly BBKey _key;
        private readonly BBKey[] _aspects;
        private readonly FeatureKey _featureKey;
        private readonly T _default;
        private readonly List<PolicyChangedEventHandler<T>> _handlers = new List<PolicyChangedEventHandler<T>>();
        private T _lastValue;
        private bool _lastAvailable;
        private bool _listening;
        private T _userValue;
        private bool _hasUserValue;

        public PolicySetting(IBlackBoardBackend blackBoard, BBKey key)
        {
            _blackBoard = blackBoard;
            _key = key;
            var stringKey = key as StringKey;
            _aspects = stringKey == null
                           ? new[] {key}
                           : new[] {stringKey.PolicyAspect(PolicyAspect.Policy), stringKey.PolicyAspect(PolicyAspect.User), stringKey.PolicyAspect(PolicyAspect.Default)};
            var policyKey = key as PolicyKey;
            if (policyKey != null)
            {
                if (policyKey.DefaultValue is T)
                    _default = (T) policyKey.DefaultValue;
                if (policyKey.Feature.HasValue)
                    _featureKey = new FeatureKey(policyKey.Feature.Value, FeatureAspect.LICENSE);
            }
        }

        public bool LicenseFeatureAvailable
        {
            get
            {
                if (_featureKey == null)
                    return true;
                bool available;
                return _blackBoard.TryGetValue(_featureKey, out available) && available;
            }
        }

        public T GetValue()
        {
            foreach (var aspect in _aspects)
            {
                T value;
                if (_blackBoard.TryGetValue(aspect, out value))
                    return value;
            }

            return _default;
        }

        public void Subscribe(PolicyChangedEventHandler<T> handler)
        {
            lock (_handlers)
            {
                if (!_listening)
                {
                    _listening = true;
                    _lastValue = GetValue();
                    _lastAvailable = LicenseFeatureAvailable;
                    foreach (var aspect in _aspects)
                        _blackBoard.Subscribe<object>(aspect, OnBlackBoardChanged);
                    if (_featureKey != null)
                        _blackBoard.Subscribe<object>(_featureKey, OnBlackBoardChanged);
                }

                _handlers.Add(handler);
            }

            handler(this, new PolicyChangedEventArgs<T>(this));
        }

        public void Unsubscribe(PolicyChangedEventHandler<T> handler)
        {
            lock (_handlers)
                _handlers.Remove(handler);
        }

        private void OnBlackBoardChanged(ChangeType changeType, object oldValue, object newValue)
        {
            List<PolicyChangedEventHandler<T>> handlers;
            lock (_handlers)
            {
                var value = GetValue();
                var available = LicenseFeatureAvailable;
                if (Equals(value, _lastValue) && available == _lastAvailable)
                    return;
                _lastValue = value;
                _lastAvailable = available;
                handlers = _handlers.ToList();
            }

            foreach (var handler in handlers)
                handler(this, new PolicyChangedEventArgs<T>(this));
        }

        public T Convert(string value)
        {
            return (T) PolicyValueConverter.Convert(typeof(T), value);
        }

        public T Convert(string[] values)
        {
            if (typeof(T) == typeof(ExceptionList))
                return (T) (object) new ExceptionList(values);
            return Convert(string.Join(",", values));
        }

        public void SetUserValue(T value)
        {
            _userValue = value;
            _hasUserValue = true;
        }

        public void Commit()
        {
            if (!_hasUserValue)
                return;
            _hasUserValue = false;
            var stringKey = _key as StringKey;
            _blackBoard.SetValue(stringKey != null ? stringKey.PolicyAspect(PolicyAspect.User) : _key, _userValue);
        }

        public string GetString(T value)
        {
            object boxed = value;
            if (boxed == null)
                return string.Empty;
            if (boxed is ExceptionList)
                return string.Join(",", (ExceptionList) boxed);
            if (boxed is TimeSpan)
                return ((TimeSpan) boxed).TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
            return System.Convert.ToString(boxed, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Turns the text of a policy value into a value of the setting's type.
    /// </summary>
    internal static class PolicyValueConverter
    {
        /// <summary>
        /// Text as it is for strings, a comma-separated list for <see cref="ExceptionList"/>, milliseconds or
        /// TimeSpan text for <see cref="TimeSpan"/>, invariant-culture text otherwise. Text that does not
        /// convert throws <see cref="InvalidCastException"/>.
        /// </summary>
        internal static object Convert(Type type, string value)
        {
            try
            {
                if (type == typeof(string))
                    return value;
                if (type == typeof(ExceptionList))
                    return new ExceptionList(value.Split(','));
                if (type == typeof(TimeSpan))
                {
                    double milliseconds;
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out milliseconds)
                               ? TimeSpan.FromMilliseconds(milliseconds)
                               : TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                }

                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (!(e is InvalidCastException))
            {
                throw new InvalidCastException(string.Format("'{0}' is no {1}", value, type.Name), e);
            }
        }
    }
}
