// Stand-in for the maker's utility library: a policy file and how it is put on the blackboard.
using System;
using System.Collections.Generic;
using Belrabex.Utilities.BlackBoard;

namespace Belrabex.Utilities.Policy
{
    public class Policy
    {
        public static Policy FromBytes(byte[] data, object unknown)
        {
            throw new NotImplementedException("issue 4");
        }

        public void Apply(IBlackBoard blackBoard, List<string> userGroups)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
