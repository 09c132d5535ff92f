using System.Runtime.Serialization;

namespace JalvaRia.Common
{
    /// <summary>
    /// The sign-in reply: the user's id (lcid), the tokens and the tenant.
    /// </summary>
    [DataContract]
    public class UserAuth
    {
        [DataMember]
        public string lcid;
        [DataMember]
        public string access_token;
        [DataMember]
        public string refresh_token;
        [DataMember]
        public string tenant_id;
    }
}
