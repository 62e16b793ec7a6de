using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.Timers;
using System.Runtime.Serialization.Json;
using Common;

namespace UdpSocketLib
{
    public class UdpSocket
    {
        public UdpClient udpClient;                       //用于UDP发送和接收的实例。
        public delegate void exitWeLink(bool clearStrokeFlag);
        [field: NonSerialized]
        public event exitWeLink exitWeLinkEvent;
        public delegate void setToBeChiefUser(string userId);
        [field: NonSerialized]
        public event setToBeChiefUser applyForChiefUserEvent;
        [field: NonSerialized]
        public event setToBeChiefUser giveUpChiefUserEvent;
        public IPEndPoint locatePoint;                      //用于存储本地监听端点
        /// <summary>
        /// Both ends use the loopback address, so datagrams are exchanged only with processes on
        /// this machine.
        /// </summary>
        private const int localPort = 11025;                //UDP 客户端端口
        private const int remotePort = 11001;               //Desktop端udp客户端口，为固定值

        /// <summary>
        /// Binding happens at construction. If it fails, the failure is only logged: the object is
        /// still created, with udpClient null and no receive thread.
        /// </summary>
        public UdpSocket()
        {
            init_server();
        }
        //初始化连接 
        public bool init_server()
        {
            // A second call while a client exists does nothing and returns true, so only one
            // receive thread runs per client. After close_server nulls the field, a call binds
            // again and starts a new thread.
            if (udpClient != null)
            {
                return true;
            }
            try
            {
                //端口=server 端口
                locatePoint = new IPEndPoint(IPAddress.Loopback, localPort);
                udpClient = new UdpClient(locatePoint);
                // The greeting goes out before the receive thread starts; a reply arriving in
                // between waits in the socket's buffer and is read by the first Receive.
                send("hello");
                // Event handlers therefore run on this thread, not on the thread that created the
                // socket.
                Thread pThread = new Thread(new ThreadStart(receive));
                //将其标记为后台线程，方便关闭
                pThread.IsBackground = true;
                pThread.Start();
                GlobalConst.SYLATRA_REC_LOG("创建Udp连接成功！");
                return true;
            }
            catch (Exception )
            {
                // Reached when, for example, port 11025 is already bound. If the UdpClient
                // constructor threw, udpClient stays null and later sends only log errors.
                GlobalConst.SYLATRA_REC_LOG("error: 创建Udp连接失败！");
                return false;
            }
        }

        //关闭连接
        public void close_server()
        {
            if (udpClient != null)
            {
                udpClient.Close();
                GlobalConst.SYLATRA_REC_LOG("Udp连接关闭！");
            }
            // Clearing the field both ends the receive loop and lets init_server create a fresh
            // client later.
            udpClient = null;

        }


        /// <summary>
        /// 接收数据
        /// </summary>
        public void receive()
        {

            Byte[] result;
            // IPEndPoint类的初始化，项目中用于存储访问端的IP地址和端口号
            IPEndPoint remotePoint = new IPEndPoint(IPAddress.Any, 0);
            // The loop stops when the shared flag is cleared or close_server drops the client.
            // Closing the client makes Receive throw, which is caught and logged.
            while (GlobalConst.runThreadFlag && udpClient != null)
            {
                // Each datagram is handled inside its own try, so a decode failure or a handler
                // exception is logged and the loop goes on. process_msg runs synchronously, so the
                // next datagram is read only after the handlers and the reply have finished.
                try
                {
                    //接收数据
                    result = udpClient.Receive(ref remotePoint);
                    //对数据进行处理
                    if (result != null)
                    {
                        //将接收到的字节数据解析为utf-8字符串
                        string msg = Encoding.UTF8.GetString(result, 0, result.Length);
                        //写入日志
                        GlobalConst.SYLATRA_REC_LOG("来自" + remotePoint.ToString() + ": " + msg);
                        process_msg(msg);

                    }
                }
                catch (Exception ex)
                {
                    GlobalConst.SYLATRA_REC_LOG("接收Udp消息失败" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="str"></param>
        public void send(string str)
        {
            //为空则直接返回

            if (string.IsNullOrWhiteSpace(str))
            {
                // Null, empty or whitespace-only text sends nothing and logs nothing.
                return;
            }
            //将str字符解析为utf-8字节
            Byte[] result = Encoding.UTF8.GetBytes(str);
            try
            {
                //本机Desktop端地址
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Loopback, remotePort);
                udpClient.Send(result, result.Length, remoteEndPoint);
                //写入日志
                GlobalConst.SYLATRA_REC_LOG("发送" + remoteEndPoint.ToString() + ": " + str);
            }
            catch (Exception )
            {
                GlobalConst.SYLATRA_REC_LOG("error: 发送Udp消息失败！");
            }

        }

        //查找可用的非回环、非虚拟机网卡，返回其第一个IPv4地址（InterNetwork）
        public string GetLocalIP()
        {
            // Interfaces are visited in the order the system reports them, and the first
            // qualifying IPv4 address returns at once. The virtual-machine filter is a
            // case-insensitive substring test on the description, and null means nothing
            // qualified.
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    if (item.OperationalStatus == OperationalStatus.Up)
                    {
                        if (!item.Description.ToLower().Contains("vmware") && !item.Description.ToLower().Contains("virtualbox"))
                        {
                            foreach (UnicastIPAddressInformation unicastIPAddressInformation in item.GetIPProperties().UnicastAddresses.ToArray())
                            {
                                if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    return unicastIPAddressInformation.Address.ToString();
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }


        public void process_msg(string msg)
        {
            // Stays null when decoding throws, for example on the plain text "hello". The method
            // then returns after logging and sends no reply.
            JsonMessage completedMessage=null;
            try
            {
                //将json数据转化为JsonMessage对象
                // Encoded back to UTF-8, as receive decoded it, so non-ASCII text stays intact.
                System.IO.MemoryStream mStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(msg));
                // JSON keys that are absent leave their fields unset: commandType is then 0, which
                // falls to the default branch.
                completedMessage = (JsonMessage)new DataContractJsonSerializer(typeof(JsonMessage)).ReadObject(mStream);
                completedMessage.printMsg();
            }
            catch (Exception ex)
            {
           
                GlobalConst.SYLATRA_REC_LOG("解析json数据失败！" + ex);
            }
            if (completedMessage == null)
            {
                return;
            }
            // Example:
            // {"commandType":10013,"commandTypeStr":"GiveUpHost","detailMessage":{"member":"u1"}}
            // lowercases to "giveuphost". It raises giveUpChiefUserEvent with "u1", then sends
            // giveuphost_ret.
            switch (completedMessage.commandType)
            {
                case 10012:
                    process_exit_msg(completedMessage);
                    break;
                // Within 10013, an unrecognised commandTypeStr gets no reply and raises no event.
                case 10013:
                    if (completedMessage.commandTypeStr.ToLower() == "applyforhost")
                    {
                        if ( applyForChiefUserEvent!= null)
                        {
                            // The handler runs before the reply is sent. If it throws, the reply
                            // is skipped and the exception is logged by the catch in receive.
                            applyForChiefUserEvent(completedMessage.detailMessage.member);
                        }
                        send(UdpMsg.applyforhost_ret);
                    }
                    else if (completedMessage.commandTypeStr.ToLower() == "giveuphost")
                    {
                        if (giveUpChiefUserEvent != null)
                        {
                            giveUpChiefUserEvent(completedMessage.detailMessage.member);
                        }
                        send(UdpMsg.giveuphost_ret);
                    }
                    break;
                default:
                    GlobalConst.SYLATRA_REC_LOG("无效信息");
                    
                    // Any other commandType, including 0 from a missing key, gets this plain-text
                    // reply instead of JSON.
                    send("bad msg for whiteboard");
                    break;
            }
        }

        private void process_exit_msg(JsonMessage jmsg)
        {
            bool clearStrokeFlag = false;
            // The comparison is exact and case-sensitive, so "Clear" or a missing whiteboard value
            // gives false.
            if (jmsg.detailMessage.whiteboard == "clear")
            {
                clearStrokeFlag = true;
            }

            // As in the host-change branches, subscribers are notified before the reply is sent.
            if (exitWeLinkEvent != null)
            {
                exitWeLinkEvent(clearStrokeFlag);
            }
            //返回退出信息
            send(UdpMsg.meetingexit_ret);

        }

    }
}
