/*
 * Defines the JSON command that the UDP receiver decodes with DataContractJsonSerializer,
 * including a nested MessageDetail. The DataMember attributes sit on the lower-case properties, so
 * those property names are the JSON keys. After decoding, process_msg branches on commandType and
 * commandTypeStr, and printMsg logs the decoded fields.
 */
using System.Runtime.Serialization;

namespace UdpSocketLib
{
    [DataContract]
    public class JsonMessage
    {
        private int mSequence;
        [DataMember]
        public int sequence { get { return mSequence; } set { mSequence = value; } }
        private string mStatus = string.Empty;
        [DataMember]
        public string status { get { return mStatus; } set { mStatus = value; } }
        private string mSourceApp = string.Empty;
        [DataMember]
        public string sourceApp { get { return mSourceApp; } set { mSourceApp = value; } }
        private int mCommandType;
        [DataMember]
        public int commandType { get { return mCommandType; } set { mCommandType = value; } }
        private string mCommandTypeStr = string.Empty;
        [DataMember]
        public string commandTypeStr { get { return mCommandTypeStr; } set { mCommandTypeStr = value; } }

        /// <summary>
        /// The initializer covers objects built in code. For deserialized objects, the field is set
        /// again in OnDeserializing before any JSON keys are applied.
        /// </summary>
        private MessageDetail mDetailMessage=new MessageDetail() ;
        [DataMember]
        public MessageDetail detailMessage { get { return mDetailMessage; } set { mDetailMessage = value; } }

        /// <summary>
        /// The serializer skips field initializers, so the fields that the command handlers read
        /// without a null check get their initial values here when a JSON key is absent.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            mCommandTypeStr = string.Empty;
            mDetailMessage = new MessageDetail();
        }
        public void printMsg()
        {
              Common.GlobalConst.SYLATRA_REC_LOG("Sequence: " + sequence);
              // status and sourceApp are logged only when they hold non-whitespace text. sequence,
              // commandType and commandTypeStr are always logged, even when they are 0 or empty.
              if (!string.IsNullOrWhiteSpace(status))
              {
                  Common.GlobalConst.SYLATRA_REC_LOG("Status: " + status);
              }
              if (!string.IsNullOrWhiteSpace(sourceApp))
              {
                  Common.GlobalConst.SYLATRA_REC_LOG("SourceApp: " + sourceApp);
              }
              Common.GlobalConst.SYLATRA_REC_LOG("CommandType: " + commandType);
              Common.GlobalConst.SYLATRA_REC_LOG("CommandTypeStr: " + commandTypeStr);
              // Logging of the nested object's fields is delegated, so they follow this object's
              // lines.
              mDetailMessage.printMessageDetail();
        }
    }

}
