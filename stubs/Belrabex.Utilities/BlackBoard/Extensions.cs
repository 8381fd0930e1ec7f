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
            throw new NotImplementedException("issue 7");
        }

        /// <summary>
        /// True while the key's value is false.
        /// </summary>
        public static BBKeyCondition Not(this BBKey key)
        {
            throw new NotImplementedException("issue 7");
        }

        public static BBKeyCondition Explicit(this BBKeyCondition condition)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
