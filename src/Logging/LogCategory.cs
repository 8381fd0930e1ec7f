namespace Agent.Core.Logging
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Category of a log entry. Stored by member name or number, so renaming or reordering members
    /// breaks existing data.
    /// </summary>
    [DataContract]
    public enum LogCategory
    {
        [EnumMember]
        ANY,
        [EnumMember]
        USER,
        [EnumMember]
        USER_STATS,
        [EnumMember]
        SYSTEM,
        [EnumMember]
        UNKNOWN
    }
}
