namespace Agent.Core.Logging
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Kind of event a log entry records. Stored by member name or number, so renaming or
    /// reordering members breaks existing data.
    /// </summary>
    [DataContract]
    public enum LogEventType
    {
        [EnumMember]
        ANY,
        [EnumMember]
        SCANNER,
        [EnumMember]
        BANKERS_DETECTED,
        [EnumMember]
        PATCHER,
        [EnumMember]
        UPDATER,
        [EnumMember]
        SYSTEM,
        [EnumMember]
        UNKNOWN
    }
}
