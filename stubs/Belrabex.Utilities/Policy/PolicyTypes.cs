// Stand-in for the maker's utility library: policy settings and their change events.
using System;
using System.Collections.Generic;

namespace Belrabex.Utilities.Policy
{
    public enum PolicyAspect
    {
        Default,
        User,
        Policy
    }

    /// <summary>
    /// Names of software that patching leaves alone.
    /// </summary>
    public class ExceptionList : List<string>
    {
        public ExceptionList()
        {
        }

        public ExceptionList(IEnumerable<string> names) : base(names)
        {
        }
    }

    public delegate void PolicyChangedEventHandler<T>(object sender, PolicyChangedEventArgs<T> e);

    public class PolicyChangedEventArgs<T> : EventArgs
    {
        public PolicyChangedEventArgs(IPolicySetting<T> policySetting)
        {
            PolicySetting = policySetting;
        }

        public IPolicySetting<T> PolicySetting { get; private set; }
    }

    public interface IPolicySetting<T>
    {
        bool LicenseFeatureAvailable { get; }

        T GetValue();

        void Subscribe(PolicyChangedEventHandler<T> handler);

        void Unsubscribe(PolicyChangedEventHandler<T> handler);
    }

    public interface IPolicySettingAdmin<T> : IPolicySetting<T>
    {
        T Convert(string value);

        T Convert(string[] values);

        void SetUserValue(T value);

        void Commit();

        string GetString(T value);
    }
}
