using System.Runtime.Serialization;

namespace Common
{
    /// <summary>
    /// A group as the group web service holds it. userIdList is the comma-separated user ids, or
    /// "EMPTY_USER_LIST" once the last user has left.
    /// </summary>
    [DataContract]
    public class GroupInfo
    {
        [DataMember]
        public string code;
        [DataMember]
        public string name;
        [DataMember]
        public string userIdList;
        [DataMember]
        public string chiefUserId;
    }
}
