/*
 * An MQTT client that connects when constructed and publishes UTF-8 text at exactly-once QoS to a
 * single topic. If the first connect throws, a background thread keeps retrying until the base
 * client reports connected. Callers add strings to the public msgList. After subscribeTopic runs,
 * a second background thread empties that list under its lock and publishes each entry until
 * GlobalConst.runThreadFlag becomes false. Publish errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using uPLibrary.Networking.M2Mqtt;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;
using Common;

namespace HsMessageClient
{
    public class HsMessageClient : MqttClient
    {
        public List<string> msgList = new List<string>();
        string serviceIp = "203.0.113.10";
        int servicePort = 1883;
        string topic = "WeLinkTest";
        string clientId = Guid.NewGuid().ToString();
        /// <summary>
        /// The base client is created with secure set to false and no certificate; a failed connect
        /// is logged and handed to the retry thread, so construction itself does not throw.
        /// </summary>
        public HsMessageClient(string ip, int port) : base(ip, port, false, null)
        {
            try
            {
                serviceIp = ip;
                servicePort = port;
                this.Connect(clientId);
            }
            catch (Exception e)
            {
                GlobalConst.SAGER_REC_LOG("MqttClient连接服务器错误：" + e.ToString(), GlobalConst.DebugLevelType.ERROR);
                Thread th = new Thread(new ThreadStart(ConnectServer));
                th.IsBackground = true;
                th.Start();
            }
        }

        void ConnectServer()
        {
            // Each failed attempt logs the exception and waits 5000 ms before trying again with
            // the same clientId.
            while (!this.IsConnected)
            {
                try
                {
                    this.Connect(clientId);
                }
                catch (Exception e)
                {
                    GlobalConst.SAGER_REC_LOG("MqttClient连接服务器错误：" + e.ToString(), GlobalConst.DebugLevelType.ERROR);
                    Thread.Sleep(5000);
                }
            }
        }

        public void sendMessage(string txt)
        {
            try
            {
                this.Publish(topic, Encoding.UTF8.GetBytes(txt), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
            }
            catch (Exception e)
            {
                GlobalConst.SAGER_REC_LOG("MqttClient Publish错误：" + e.ToString(), GlobalConst.DebugLevelType.ERROR);
            }
        }

        public void subscribeTopic(string topic)
        {
            // The subscribed topic also becomes the publish topic, so sendMessage always targets
            // the most recently subscribed topic.
            this.topic = topic;
            this.Subscribe(new string[] { topic }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
            Thread th = new Thread(new ThreadStart(sendMessageFunc));
            th.IsBackground = true;

            th.Start();
        }

        void sendMessageFunc()
        {
            while (GlobalConst.runThreadFlag)
            {
                if (msgList.Count > 0)
                {
                    List<string> localList;
                    lock (msgList)
                    {
                        // Copying and clearing inside the lock keeps it held only for the copy,
                        // not during the network sends below.
                        localList = new List<string>(msgList.ToArray());
                        msgList.Clear();
                    }
                    foreach (String str in localList)
                    {
                        sendMessage(str);
                    }
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
