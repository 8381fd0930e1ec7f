namespace Agent.Core.SecDNS
{
    using System;

    /// <summary>
    /// Raised when the DNS settings could not be applied through WMI.
    /// </summary>
    public class SetWmiDnsFailed : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetWmiDnsFailed"/> class.
        /// </summary>
        public SetWmiDnsFailed()
            : base(WSECDNSAgent.Resource.SetWmiDnsFailed)
        {
        }
    }
}
