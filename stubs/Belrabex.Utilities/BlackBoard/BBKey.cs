// Stand-in for the maker's utility library: blackboard keys.
using Belrabex.Utilities.Licensing;

namespace Belrabex.Utilities.BlackBoard
{
    /// <summary>
    /// A blackboard key. Keys are equal when their names are equal.
    /// </summary>
    public abstract class BBKey
    {
        protected BBKey(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            var other = obj as BBKey;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    public class StringKey : BBKey
    {
        public StringKey(string name) : base(name)
        {
        }

        /// <summary>
        /// The key under which the given aspect of this policy key is kept.
        /// </summary>
        public BBKey PolicyAspect(Policy.PolicyAspect aspect)
        {
            return new StringKey(Name + "#" + aspect);
        }
    }

    /// <summary>
    /// A policy key: carries the type of its value by its default, and the licensed feature it is tied to.
    /// </summary>
    public class PolicyKey : StringKey
    {
        public PolicyKey(string name, object defaultValue, Features? feature = null) : base(name)
        {
            DefaultValue = defaultValue;
            Feature = feature;
        }

        public object DefaultValue { get; private set; }

        public Features? Feature { get; private set; }
    }

    public enum FeatureAspect
    {
        LICENSE
    }

    public class FeatureKey : BBKey
    {
        public FeatureKey(Features feature, FeatureAspect aspect) : base("Feature/" + feature + "/" + aspect)
        {
        }
    }
}
