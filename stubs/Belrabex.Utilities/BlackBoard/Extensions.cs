// Stand-in for the maker's utility library: building conditions on blackboard keys.
using System;

namespace Belrabex.Utilities.BlackBoard
{
    public static class Extensions
    {
        /// <summary>
        /// True while the key's value is true.
        /// </summary>
        public static BBKeyCondition AsCondition(this BBKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            return new BBKeyCondition(key.ToString(), true, false);
        }

        /// <summary>
        /// True while the key's value is false.
        /// </summary>
        public static BBKeyCondition Not(this BBKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            return new BBKeyCondition(key.ToString(), false, false);
        }

        /// <summary>
        /// The same condition, but false until the key's value has actually been set.
        /// </summary>
        public static BBKeyCondition Explicit(this BBKeyCondition condition)
        {
            if (condition == null)
            {
                throw new ArgumentNullException("condition");
            }
            return new BBKeyCondition(condition.Name, condition.Expected, true);
        }
    }
}
