namespace Agent.Core.SystemStates
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Hardware class of the machine, from its installed memory.
    /// </summary>
    [DataContract]
    public enum SpecsCategory
    {
        [EnumMember]
        LOW,
        [EnumMember]
        MEDIUM,
        [EnumMember]
        HIGH
    }
}
