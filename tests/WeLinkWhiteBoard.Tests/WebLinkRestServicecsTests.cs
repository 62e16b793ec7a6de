/*
 * Starts the WebLinkServer stub under mono at the URL taken from the same config file the service
 * reads. It then runs one group's life through WebLinkRestServicecs: looking up a missing group,
 * creating it, adding a user, saving and reading strokes, changing the chief, members leaving, and
 * deletion. The second test expects false and null when the service can't be reached.
 */
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using Common;
using Xunit;

namespace WeLinkWhiteBoard.Tests
{
    public class WebLinkRestServicecsTests
    {
        [Fact]
        public void GroupSessionRunsThroughTheService()
        {
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = GlobalConst.StartupPath + "WelinkWhiteBoard.exe.config";
            string url = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None).AppSettings.Settings["webServiceUrl"].Value;
            Process server = Process.Start(new ProcessStartInfo("mono", GlobalConst.StartupPath + "WebLinkServer.exe " + url) { UseShellExecute = false });
            try
            {
                WebLinkRestServicecs service = WebLinkRestServicecs.GetInstance();
                // Polls up to 100 times, 100 ms apart, until the server answers; WebConnectStatus
                // is already true while room1 doesn't exist.
                for (int i = 0; i < 100 && !service.WebConnectStatus("room1"); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Null(service.GetSingleGroup("room1"));

                GroupInfo group = service.CreatNewGroup("room1", "room1", "A");
                Assert.Equal("A", group.chiefUserId);
                Assert.Equal("A", group.userIdList);
                // Users are listed in the order they joined, separated by commas.
                Assert.Equal("A,B", service.AddComUserToGroup("room1", "B").userIdList);

                service.UpdateStrokeInfoToGroup(group.code, "A", "AAECAw==");
                Assert.Equal("AAECAw==", service.GetStrokeInfoFromGroup(group.code));
                service.UpdateChiefUserToGroup("room1", "B");
                Assert.Equal("B", service.GetSingleGroup("room1").chiefUserId);
                // The chief id is stored as given, even one that names no member.
                service.UpdateChiefUserToGroup("room1", "INVALID_CHIEF_USER");
                Assert.Equal("INVALID_CHIEF_USER", service.GetSingleGroup("room1").chiefUserId);

                Assert.Equal("A", service.DeleteUserFromGroups("room1", "B").userIdList);
                // After the last user leaves, the group still exists with userIdList set to
                // EMPTY_USER_LIST, until DeleteSingleGroup removes it.
                Assert.Equal("EMPTY_USER_LIST", service.DeleteUserFromGroups("room1", "A").userIdList);
                service.DeleteSingleGroup("room1");
                Assert.Null(service.GetSingleGroup("room1"));
            }
            finally
            {
                // Killed in finally so that a failed assertion doesn't leave the server running
                // and holding the URL's port.
                server.Kill();
            }
        }

        [Fact]
        public void WithoutServerTheCallsAnswerFalseAndNull()
        {
            Assert.False(WebLinkRestServicecs.GetInstance().WebConnectStatus("room1"));
            Assert.Null(WebLinkRestServicecs.GetInstance().GetSingleGroup("room1"));
        }
    }
}
