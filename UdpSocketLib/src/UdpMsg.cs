/*
 * Holds the fixed JSON replies that UdpSocket sends after handling a command, plus a keyword
 * classifier that maps raw message text to a command kind and logs the result.
 */
using System;
using System.Linq;
using Common;

namespace UdpSocketLib
{
    public class UdpMsg
    {
        public enum MSGTYPE
        {
            MEETINGEXIT = 0,            //会议结束
            APPLYFORHOST,                   //微纯客户端申请主控成功；
            GIVEUPHOST,                     //微纯客户端放弃主控成功；
            OTHER
        };

        /// <summary>
        /// Each reply echoes the request's commandType: 10012 for exit, and 10013 for both host
        /// changes. So applyforhost_ret and giveuphost_ret differ only in commandTypeStr, and
        /// detailMessage is sent as an empty string rather than an object.
        /// </summary>
        public static string meetingexit_ret = @"{ ""sequence"": 10012, ""status"": ""received"",""commandType"": 10012, ""commandTypeStr"": ""meetingexit"", ""detailMessage"": """"}";
        public static string applyforhost_ret = @"{ ""sequence"": 10013, ""status"": ""received"",""commandType"": 10013, ""commandTypeStr"": ""applyforhost"", ""detailMessage"": """"}";
        public static string giveuphost_ret = @"{ ""sequence"": 10013, ""status"": ""received"",""commandType"": 10013, ""commandTypeStr"": ""giveuphost"", ""detailMessage"": """"}";

        public static MSGTYPE parse_msg(string msg)
        {
            // Matching ignores case and looks for the keyword anywhere in the text. The checks run
            // in order, so text containing both "meetingexit" and "giveuphost" is classed
            // MEETINGEXIT. A null argument throws here.
            msg = msg.ToLower();
            MSGTYPE msgtype;
            if (msg.Contains("meetingexit"))
            {
                msgtype = MSGTYPE.MEETINGEXIT;
            }
            else if (msg.Contains("applyforhost"))
            {
                msgtype = MSGTYPE.APPLYFORHOST;
            }
            else if (msg.Contains("giveuphost"))
            {
                msgtype = MSGTYPE.GIVEUPHOST;
            }
            else
            {
                msgtype = MSGTYPE.OTHER;
            }
            // The enum name is logged, for example "APPLYFORHOST", or "OTHER" when no keyword
            // matched.
            GlobalConst.SYLATRA_REC_LOG(msgtype.ToString());
            return msgtype;

        }
    }
}
