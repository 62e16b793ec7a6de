// Stand-in for the M2Mqtt client library (namespace uPLibrary.Networking.M2Mqtt), which no
// package serves here: a small MQTT 3.1.1 client over TCP with only the members that
// HsMessageClient and the whiteboard window call. No TLS, no keep-alive, clean sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);
        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        private string brokerHostName;
        private int brokerPort;
        private NetworkStream stream;
        private object writeLock = new object();
        private int messageId;
        // Subscriptions are kept so that a client that connects late still gets them.
        private List<string> topics = new List<string>();
        private List<byte> qosLevels = new List<byte>();
        // QoS 2 messages delivered and waiting for their PUBREL, so that a resent one is not delivered twice.
        private HashSet<int> receivedIds = new HashSet<int>();

        public bool IsConnected { get; private set; }

        /// <summary>
        /// secure and caCert are ignored and the connection is always plain TCP, whereas the M2Mqtt
        /// library opens a TLS connection when secure is true.
        /// </summary>
        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert)
        {
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
        }

        /// <summary>
        /// Throws when the broker can't be reached or refuses the connection.
        /// </summary>
        public void Connect(string clientId)
        {
            TcpClient tcpClient = new TcpClient(brokerHostName, brokerPort);
            NetworkStream newStream = tcpClient.GetStream();
            MemoryStream body = new MemoryStream();
            WriteString(body, "MQTT");
            // Protocol level 4 (3.1.1), clean session, no keep-alive.
            body.Write(new byte[] { 4, 0x02, 0, 0 }, 0, 4);
            WriteString(body, clientId);
            WritePacket(newStream, 0x10, body.ToArray());
            int type;
            byte[] connack = ReadPacket(newStream, out type);
            if (type != 0x20 || connack.Length < 2 || connack[1] != 0)
            {
                tcpClient.Close();
                throw new IOException("MQTT connection refused");
            }
            stream = newStream;
            IsConnected = true;
            Thread reader = new Thread(() => Read(newStream));
            reader.IsBackground = true;
            reader.Start();
            if (topics.Count > 0)
            {
                SendSubscribe(topics.ToArray(), qosLevels.ToArray());
            }
        }

        /// <summary>
        /// Publish returns nothing here, whereas M2Mqtt's Publish returns the id of the message it
        /// sends.
        /// </summary>
        public void Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            MemoryStream body = new MemoryStream();
            WriteString(body, topic);
            if (qosLevel > 0)
            {
                WriteId(body, NextId());
            }
            body.Write(message, 0, message.Length);
            Send(0x30 | (qosLevel << 1) | (retain ? 1 : 0), body.ToArray());
        }

        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            this.topics.AddRange(topics);
            this.qosLevels.AddRange(qosLevels);
            if (IsConnected)
            {
                SendSubscribe(topics, qosLevels);
            }
        }

        private void SendSubscribe(string[] topics, byte[] qosLevels)
        {
            MemoryStream body = new MemoryStream();
            WriteId(body, NextId());
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            Send(0x82, body.ToArray());
        }

        private void Read(NetworkStream readStream)
        {
            try
            {
                while (true)
                {
                    int type;
                    byte[] body = ReadPacket(readStream, out type);
                    switch (type >> 4)
                    {
                        case 3:
                            ReceivePublish(type, body);
                            break;
                        case 5:
                            // PUBREC: our QoS 2 message reached the broker; release it.
                            Send(0x62, new byte[] { body[0], body[1] });
                            break;
                        case 6:
                            // PUBREL: the broker released a QoS 2 message; complete it.
                            lock (receivedIds)
                            {
                                receivedIds.Remove((body[0] << 8) | body[1]);
                            }
                            Send(0x70, new byte[] { body[0], body[1] });
                            break;
                    }
                }
            }
            catch (Exception)
            {
                IsConnected = false;
            }
        }

        private void ReceivePublish(int type, byte[] body)
        {
            int qos = (type >> 1) & 3;
            int topicLength = (body[0] << 8) | body[1];
            int offset = 2 + topicLength;
            int id = 0;
            if (qos > 0)
            {
                id = (body[offset] << 8) | body[offset + 1];
                offset += 2;
            }
            byte[] message = new byte[body.Length - offset];
            Array.Copy(body, offset, message, 0, message.Length);
            bool deliver = true;
            if (qos == 1)
            {
                Send(0x40, new byte[] { body[offset - 2], body[offset - 1] });
            }
            else if (qos == 2)
            {
                lock (receivedIds)
                {
                    deliver = receivedIds.Add(id);
                }
                Send(0x50, new byte[] { body[offset - 2], body[offset - 1] });
            }
            if (deliver && MqttMsgPublishReceived != null)
            {
                MqttMsgPublishReceived(this, new MqttMsgPublishEventArgs(message));
            }
        }

        private int NextId()
        {
            // Packet ids run from 1 to 65535.
            return (int)((uint)Interlocked.Increment(ref messageId) % 65535) + 1;
        }

        private void Send(int type, byte[] body)
        {
            if (!IsConnected)
            {
                throw new IOException("MQTT client is not connected");
            }
            lock (writeLock)
            {
                WritePacket(stream, type, body);
            }
        }

        private static void WritePacket(Stream output, int type, byte[] body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte((byte)type);
            int length = body.Length;
            do
            {
                int digit = length % 128;
                length /= 128;
                packet.WriteByte((byte)(length > 0 ? digit | 0x80 : digit));
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            output.Write(packet.ToArray(), 0, (int)packet.Length);
        }

        private static byte[] ReadPacket(Stream input, out int type)
        {
            type = ReadByte(input);
            int length = 0, multiplier = 1, digit;
            do
            {
                digit = ReadByte(input);
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0);
            byte[] body = new byte[length];
            for (int read = 0; read < length; )
            {
                int n = input.Read(body, read, length - read);
                if (n <= 0)
                {
                    throw new IOException("MQTT connection closed");
                }
                read += n;
            }
            return body;
        }

        private static int ReadByte(Stream input)
        {
            int b = input.ReadByte();
            if (b < 0)
            {
                throw new IOException("MQTT connection closed");
            }
            return b;
        }

        private static void WriteString(Stream output, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            WriteId(output, bytes.Length);
            output.Write(bytes, 0, bytes.Length);
        }

        private static void WriteId(Stream output, int value)
        {
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgBase
    {
        public const byte QOS_LEVEL_EXACTLY_ONCE = 0x02;
    }

    public class MqttMsgPublishEventArgs : EventArgs
    {
        public byte[] Message { get; private set; }

        public MqttMsgPublishEventArgs(byte[] message)
        {
            Message = message;
        }
    }
}
