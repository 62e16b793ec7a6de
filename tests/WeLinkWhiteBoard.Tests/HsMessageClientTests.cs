/*
 * These tests run HsMessageClient against a real mosquitto broker that Broker starts on a free
 * loopback port, so the mosquitto executable has to be on the PATH. One test checks that a record
 * added to one client's msgList reaches a second client subscribed to the same topic, and that no
 * second copy follows within half a second. The other checks that a client built before any broker
 * exists connects by itself within fifteen seconds of the broker starting.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WeLinkWhiteBoard.Tests
{
    /// <summary>
    /// A mosquitto broker on a free loopback port, for as long as the test uses it.
    /// </summary>
    public class Broker : IDisposable
    {
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, and the listener is stopped at once so
            // that mosquitto can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Process mosquitto;

        public Broker(int port)
        {
            mosquitto = Process.Start(new ProcessStartInfo("mosquitto", "-p " + port) { UseShellExecute = false });
            // Tries a TCP connect up to 50 times, 100 ms apart, so about five seconds. If
            // mosquitto never listens, the constructor still returns and the test fails later.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            mosquitto.Kill();
        }
    }

    public class HsMessageClientTests
    {
        [Fact]
        public void RecordQueuedOnOneClientArrivesAtTheOther()
        {
            int port = Broker.FreePort();
            using (new Broker(port))
            {
                HsMessageClient.HsMessageClient receiver = new HsMessageClient.HsMessageClient("127.0.0.1", port);
                BlockingCollection<string> received = new BlockingCollection<string>();
                receiver.MqttMsgPublishReceived += (sender, e) => received.Add(Encoding.UTF8.GetString(e.Message));
                receiver.subscribeTopic("group1");
                HsMessageClient.HsMessageClient publisher = new HsMessageClient.HsMessageClient("127.0.0.1", port);
                publisher.subscribeTopic("group1");
                // Gives both clients time to connect and subscribe before the record is queued.
                Thread.Sleep(300);

                string record = "010080" + "0035" + "0140" + "002" + "00:1A:2B:3C:4D:5E" + "1";
                // The test only adds the record to msgList under its lock and leaves the
                // publishing to the client, then checks the result through the receiver.
                lock (publisher.msgList)
                {
                    publisher.msgList.Add(record);
                }
                string message;
                Assert.True(received.TryTake(out message, 5000));
                Assert.Equal(record, message);
                Assert.False(received.TryTake(out message, 500));
            }
        }

        [Fact]
        public void ClientCreatedWithoutBrokerConnectsOnceItIsUp()
        {
            int port = Broker.FreePort();
            HsMessageClient.HsMessageClient client = new HsMessageClient.HsMessageClient("127.0.0.1", port);
            Assert.False(client.IsConnected);
            using (new Broker(port))
            {
                // Waits up to 150 × 100 ms, fifteen seconds, after the broker starts.
                for (int i = 0; i < 150 && !client.IsConnected; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(client.IsConnected);
            }
        }
    }
}
