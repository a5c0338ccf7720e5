/*
 * Data contract for four connection arguments, serialized as port, serverIp, clientId and
 * clientType; each is marked required, so DataContract deserialization fails when any is missing.
 */
using System.Runtime.Serialization;

namespace MultipleMarkPowerPointAddIn
{
    [DataContract]
    public class ArgumentsInfo
    {
        [DataMember(Name = "port", IsRequired = true)]
        public int Port { get; set; }

        [DataMember(Name = "serverIp", IsRequired = true)]
        public string ServerIp { get; set; }

        [DataMember(Name = "clientId", IsRequired = true)]
        public string ClientId { get; set; }

        [DataMember(Name = "clientType", IsRequired = true)]
        public string ClientType { get; set; }
    }
}
