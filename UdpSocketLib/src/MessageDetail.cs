/*
 * Holds the nested detailMessage object of a received command. member is passed to the host-change
 * events, and a whiteboard value of exactly "clear" on an exit command makes process_exit_msg
 * raise exitWeLinkEvent with true.
 */
using System.Runtime.Serialization;

namespace UdpSocketLib
{
    [DataContract]
    public class MessageDetail
    {
        private string mMember = string.Empty;      //发送者。（App需要根据commandType过滤消息，如果是Handshaking消息或者Member不是AppA，则忽略该消息。
        [DataMember]
        public string member { get { return mMember; } set { mMember = value; } }
        private string mWhiteboard = string.Empty;    //白板名称和对应的数据。其中data： “no change”代表无改变，“clear”代表着该用户已清除全部白板内容。
        [DataMember]
        public string whiteboard { get { return mWhiteboard; } set { mWhiteboard = value; } }
        public void printMessageDetail()
        {
            // Each field is logged only when it has non-whitespace text, so an empty detail object
            // writes nothing.
            if (!string.IsNullOrWhiteSpace(member))
            {
                Common.GlobalConst.SYLATRA_REC_LOG("Member: " + mMember);
            }
            if (!string.IsNullOrWhiteSpace(whiteboard))
            {
                Common.GlobalConst.SYLATRA_REC_LOG("Whiteboard: " + mWhiteboard);
            }
        }
    }
}
