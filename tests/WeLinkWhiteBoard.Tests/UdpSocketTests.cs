/*
 * These tests drive UdpSocket over loopback UDP from DesktopClient, a class fixture that binds
 * port 11001 once for the whole class, builds the UdpSocket and takes its first datagram, which
 * should be "hello". Each command is JSON sent to port 11025, and Command waits up to five seconds
 * for the reply on 11001. The tests cover the replies and events for meeting exit and host
 * hand-over, a packet that is not JSON going unanswered, close_server keeping SYLATRA.log from
 * growing, init_server binding again, and the order in which parse_msg matches names.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common;
using UdpSocketLib;
using Xunit;

namespace WeLinkWhiteBoard.Tests
{
    /// <summary>
    /// Plays the desktop client on 127.0.0.1:11001 for the one UdpSocket that the port allows.
    /// </summary>
    public class DesktopClient : IDisposable
    {
        /// <summary>
        /// A second socket bound to 11001 in the same process would fail, so the class shares this
        /// one through IClassFixture.
        /// </summary>
        public UdpClient desktop = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11001));
        public UdpSocket udpServer;
        public string hello;

        public DesktopClient()
        {
            // With this timeout, a reply that never comes makes Receive throw SocketException
            // after five seconds instead of hanging the test.
            desktop.Client.ReceiveTimeout = 5000;
            udpServer = new UdpSocket();
            hello = Receive();
        }

        public string Receive()
        {
            IPEndPoint from = null;
            return Encoding.UTF8.GetString(desktop.Receive(ref from));
        }

        public string Command(string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            desktop.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 11025));
            return Receive();
        }

        public void Dispose()
        {
            desktop.Close();
        }
    }

    public class UdpSocketTests : IClassFixture<DesktopClient>
    {
        private DesktopClient client;

        public UdpSocketTests(DesktopClient client)
        {
            this.client = client;
        }

        [Fact]
        public void MeetingExitWithClearExitsAndIsAcknowledged()
        {
            Assert.Equal("hello", client.hello);
            bool? clearStrokeFlag = null;
            // Kept in a variable so that it can be removed at the end, since the fixture's
            // UdpSocket outlives this test.
            UdpSocket.exitWeLink handler = flag => clearStrokeFlag = flag;
            client.udpServer.exitWeLinkEvent += handler;
            string reply = client.Command(@"{""sequence"":10012,""commandType"":10012,""commandTypeStr"":""meetingexit"",""detailMessage"":{""whiteboard"":""clear""}}");
            Assert.Equal(UdpMsg.meetingexit_ret, reply);
            Assert.True(clearStrokeFlag);

            client.Command(@"{""sequence"":10012,""commandType"":10012,""commandTypeStr"":""meetingexit"",""detailMessage"":{""whiteboard"":""no change""}}");
            Assert.False(clearStrokeFlag);

            // Without detailMessage the whiteboard is left as it is.
            clearStrokeFlag = null;
            Assert.Equal(UdpMsg.meetingexit_ret, client.Command(@"{""commandType"":10012,""commandTypeStr"":""meetingexit""}"));
            Assert.False(clearStrokeFlag);
            client.udpServer.exitWeLinkEvent -= handler;
        }

        [Fact]
        public void HostCommandsRaiseTheirEventsAndOtherCommandsAreRefused()
        {
            string applied = null, gaveUp = null;
            client.udpServer.applyForChiefUserEvent += userId => applied = userId;
            client.udpServer.giveUpChiefUserEvent += userId => gaveUp = userId;

            Assert.Equal(UdpMsg.applyforhost_ret, client.Command(@"{""commandType"":10013,""commandTypeStr"":""ApplyForHost"",""detailMessage"":{""member"":""alice""}}"));
            Assert.Equal("alice", applied);
            Assert.Equal(UdpMsg.giveuphost_ret, client.Command(@"{""commandType"":10013,""commandTypeStr"":""giveuphost"",""detailMessage"":{""member"":""bob""}}"));
            Assert.Equal("bob", gaveUp);
            Assert.Equal(UdpMsg.applyforhost_ret, client.Command(@"{""commandType"":10013,""commandTypeStr"":""applyforhost"",""detailMessage"":{""member"":""张三""}}"));
            Assert.Equal("张三", applied);
            // Without detailMessage the member arrives as an empty string, not null.
            Assert.Equal(UdpMsg.giveuphost_ret, client.Command(@"{""commandType"":10013,""commandTypeStr"":""giveuphost""}"));
            Assert.Equal("", gaveUp);

            // Text that is not JSON gets no reply, so the next reply is the unknown command's.
            byte[] notJson = Encoding.UTF8.GetBytes("not json");
            client.desktop.Send(notJson, notJson.Length, new IPEndPoint(IPAddress.Loopback, 11025));
            // Although commandTypeStr names meetingexit, the unknown commandType 10099 is enough
            // to get the refusal.
            Assert.Equal("bad msg for whiteboard", client.Command(@"{""commandType"":10099,""commandTypeStr"":""meetingexit""}"));
        }

        [Fact]
        public void ClosedServerStopsReceivingAndBindsAgain()
        {
            string log = GlobalConst.StartupPath + "SYLATRA.log";
            client.udpServer.close_server();
            // The 200 ms lets the close take effect. The length read after 300 ms more must be the
            // same, showing that nothing was received and logged in between.
            Thread.Sleep(200);
            long length = new FileInfo(log).Length;
            Thread.Sleep(300);
            Assert.Equal(length, new FileInfo(log).Length);

            // Binding again makes the server greet the desktop client with "hello", as it did at
            // construction.
            Assert.True(client.udpServer.init_server());
            Assert.Equal("hello", client.Receive());
        }

        [Fact]
        public void ParseMsgTakesTheFirstMatch()
        {
            // The first string names all three commands yet gives MEETINGEXIT, and the second
            // gives APPLYFORHOST rather than giveuphost. parse_msg therefore checks the names in a
            // fixed order, whatever their place in the text, and MeetingExit shows that case
            // doesn't matter.
            Assert.Equal(UdpMsg.MSGTYPE.MEETINGEXIT, UdpMsg.parse_msg("giveuphost applyforhost MeetingExit"));
            Assert.Equal(UdpMsg.MSGTYPE.APPLYFORHOST, UdpMsg.parse_msg("giveuphost ApplyForHost"));
            Assert.Equal(UdpMsg.MSGTYPE.OTHER, UdpMsg.parse_msg("hello"));
        }

        [Fact]
        public void GetLocalIPAnswersAnIPv4AddressOtherThanLoopback()
        {
            string ip = client.udpServer.GetLocalIP();
            // GetLocalIP may answer null, and in that case the test asserts nothing.
            if (ip != null)
            {
                IPAddress address = IPAddress.Parse(ip);
                Assert.Equal(AddressFamily.InterNetwork, address.AddressFamily);
                Assert.False(IPAddress.IsLoopback(address));
            }
        }
    }
}
