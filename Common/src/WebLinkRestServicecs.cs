/*
 * Each group or stroke call becomes one HTTP request made by Request, which sends a GET when it is
 * given no body and otherwise uploads the body with the method named. Group calls pass the answer
 * to ToGroupInfo, which reads it as GroupInfo JSON, while the stroke calls hand the text back as
 * it is. GetInstance builds the single instance lazily under a lock, and the constructor reads the
 * base URL once from WelinkWhiteBoard.exe.config in the program's folder. Paths such as
 * groups/NAME are appended to that URL directly, so the setting has to end with a slash.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Common
{
    /// <summary>
    /// Client of the group web service, at the base URL in the setting webServiceUrl. A failed
    /// call is logged and answers null (or false), so callers check the result instead of
    /// catching.
    /// </summary>
    public class WebLinkRestServicecs
    {
        private static WebLinkRestServicecs instance;
        private static object instanceLock = new object();
        private string webServiceUrl;

        private WebLinkRestServicecs()
        {
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = GlobalConst.StartupPath + "WelinkWhiteBoard.exe.config";
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            // A missing setting makes .Value throw here, inside GetInstance, so the exception
            // reaches the caller instead of being logged.
            webServiceUrl = config.AppSettings.Settings["webServiceUrl"].Value;
        }

        public static WebLinkRestServicecs GetInstance()
        {
            // The lock keeps two threads from each building an instance, and a constructor that
            // throws leaves instance null, so the next call tries again.
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new WebLinkRestServicecs();
                }
                return instance;
            }
        }

        /// <summary>
        /// True once the service answers at all, whether or not the group exists.
        /// </summary>
        public bool WebConnectStatus(string groupName)
        {
            // Any answer counts, even the empty body for an unknown group; only a failed request
            // gives null, which becomes false here.
            return Request("GET", "groups/" + Uri.EscapeDataString(groupName), null) != null;
        }

        public GroupInfo GetSingleGroup(string name)
        {
            return ToGroupInfo(Request("GET", "groups/" + Uri.EscapeDataString(name), null));
        }

        public GroupInfo CreatNewGroup(string name, string code, string userId)
        {
            // The empty body, not null, makes Request upload with POST instead of downloading with
            // GET. Escaping keeps a slash or ampersand in a value from splitting the path or
            // query: a group named a/b is sent as groups/a%2Fb.
            return ToGroupInfo(Request("POST", "groups/" + Uri.EscapeDataString(name) + "?code=" + Uri.EscapeDataString(code) + "&userId=" + Uri.EscapeDataString(userId), ""));
        }

        public GroupInfo AddComUserToGroup(string name, string userId)
        {
            return ToGroupInfo(Request("POST", "groups/" + Uri.EscapeDataString(name) + "/users/" + Uri.EscapeDataString(userId), ""));
        }

        public GroupInfo DeleteUserFromGroups(string name, string userId)
        {
            return ToGroupInfo(Request("DELETE", "groups/" + Uri.EscapeDataString(name) + "/users/" + Uri.EscapeDataString(userId), ""));
        }

        public void DeleteSingleGroup(string name)
        {
            // The answer is dropped, so a failure shows only in SAGER.log.
            Request("DELETE", "groups/" + Uri.EscapeDataString(name), "");
        }

        public void UpdateChiefUserToGroup(string name, string chiefUserId)
        {
            Request("PUT", "groups/" + Uri.EscapeDataString(name) + "/chief/" + Uri.EscapeDataString(chiefUserId), "");
        }

        /// <summary>
        /// The saved drawing as Base64 text, "" when blank.
        /// </summary>
        public string GetStrokeInfoFromGroup(string code)
        {
            return Request("GET", "strokes/" + Uri.EscapeDataString(code), null);
        }

        public void UpdateStrokeInfoToGroup(string code, string userId, string strokeInfo)
        {
            // The drawing travels in the UTF-8 request body instead of the URL.
            Request("PUT", "strokes/" + Uri.EscapeDataString(code) + "/" + Uri.EscapeDataString(userId), strokeInfo);
        }

        private string Request(string method, string path, string body)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    // DownloadString always sends GET, so for a null body the method argument only
                    // appears in the log line.
                    if (body == null)
                    {
                        return client.DownloadString(webServiceUrl + path);
                    }
                    return client.UploadString(webServiceUrl + path, method, body);
                }
            }
            catch (Exception e)
            {
                // WebClient reports an HTTP error status as a WebException, so a bad status, like
                // an unreachable host, is logged with the method and path and becomes null.
                GlobalConst.SAGER_REC_LOG("WebLinkRestServicecs " + method + " " + path + " 错误：" + e.Message, GlobalConst.DebugLevelType.ERROR);
                return null;
            }
        }

        /// <summary>
        /// The service answers an empty body for a group that doesn't exist.
        /// </summary>
        private static GroupInfo ToGroupInfo(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // JSON that can't be parsed still throws here, because only Request catches
            // exceptions. Fields are matched by their DataMember names, as in
            // {"code":"c1","name":"room1",...}.
            return (GroupInfo)new DataContractJsonSerializer(typeof(GroupInfo)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        }
    }
}
