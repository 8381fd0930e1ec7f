/*
 * Defines a data contract carrying CorpID, AgentID and a SystemState; each property is marked
 * DataMember, so DataContractSerializer serializes all three.
 */
using System.ServiceModel;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Agent.Core.SystemStates;

namespace Agent.Core.Logging
{
    [DataContract]
    public class Ping
    {
        [DataMember]
        public string CorpID { get; set; }

        [DataMember]
        public string AgentID { get; set; }

        [DataMember]
        public SystemState State { get; set; }

    }
}
