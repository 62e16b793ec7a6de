/*
 * Hosts a shared whiteboard window: a fixed 1920x1080 ink control, a toolbar for colour, eraser
 * and clear, and the network work that puts this user into a named group. Half a second after
 * start-up a background thread connects the message client, whose messages writeEvent parses into
 * points queued on the ink control, and then joins or creates the group through the REST service.
 * Once joined, a refresh thread keeps the local chief flag in step with the server and, while this
 * user is chief, uploads the whole drawing about every five seconds. UDP commands can move the
 * chief role to or from this user or shut the program down, and closing leaves the group, deletes
 * it when it is empty, and ends the process.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using UdpSocketLib;
using Common;
using SolneLix;
using System.IO;
using System.Windows.Ink;
using HsMessageClient;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Configuration;
using System.Management;

namespace WeLinkWhiteBoard
{
    /// <summary>
    /// WelinkBoardWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WelinkBoardWindow : Window
    {
        /// <summary>
        /// Ink control owned by the window; its inner canvas holds the strokes that are saved to
        /// and loaded from the server, and its point list receives remote points.
        /// </summary>
        SolneLix.SolneLix inkC = new SolneLix.SolneLix();

        /// <summary>
        /// Guards only the write that clears GlobalConst.runThreadFlag at shutdown; the refresh
        /// loop reads the flag without taking it.
        /// </summary>
        private static object asyncLock = new object();

        /// <summary>
        /// Runs refreshInkCThreadProcess; it is started only after a group is created or joined
        /// successfully.
        /// </summary>
        private Thread refreshInkCThread;

        /// <summary>
        /// Last group reply from the server, overwritten by the join, by each refresh pass and by
        /// leaving; it can be null after a failed call.
        /// </summary>
        private GroupInfo groupInfo = new GroupInfo();

        /// <summary>
        /// Stays null until a join attempt begins. It is created before the server call, so after a
        /// failed join it exists with a null userId, which the UDP handlers and closeBtn_MouseDown
        /// both test for.
        /// </summary>
        private LocalGroupInfo localGroupInfo;

        private bool webServiceRunFlag = false;

        public WelinkBoardWindow()
        {
            InitializeComponent();
            // Init must follow InitializeComponent because it adds to inkCanvasGrid and sets the
            // toolbar images, which are created there.
            Init();
            // UDP listener whose events let another process end this program or move the chief
            // role to or from this user.
            UdpSocket udpServer = new UdpSocket();
            udpServer.exitWeLinkEvent += new UdpSocket.exitWeLink(ShutDownWeLink);
            udpServer.applyForChiefUserEvent += new UdpSocket.setToBeChiefUser(udpServer_applyForChiefUserEvent);
            udpServer.giveUpChiefUserEvent += new UdpSocket.setToBeChiefUser(udpServer_giveUpChiefUserEvent);
        }

        /// <summary>
        /// Clears the group's chief on the server by writing the marker INVALID_CHIEF_USER. The
        /// refresh loop then finds that chiefUserId no longer matches this user, turns the local
        /// flag off and stops uploading.
        /// </summary>
        private void udpServer_giveUpChiefUserEvent(String userId)
        {
            // A lead-user command is honoured only when its id matches this user, ignoring case.
            // Before the group is joined, localGroupInfo is null and the command is refused.
            if (localGroupInfo == null || string.IsNullOrEmpty(userId) || !userId.Equals(localGroupInfo.userId, System.StringComparison.InvariantCultureIgnoreCase))
            {
                GlobalConst.SAGER_REC_LOG("===udpServer_giveUpChiefUserEvent error, receive userId is invalid." + userId + " and local userId is " + localGroupInfo?.userId, GlobalConst.DebugLevelType.INFO);
                return;
            }
            WebLinkRestServicecs.GetInstance().UpdateChiefUserToGroup(localGroupInfo.name, "INVALID_CHIEF_USER");
            GlobalConst.SAGER_REC_LOG("===udpServer_giveUpChiefUserEvent succeed!", GlobalConst.DebugLevelType.INFO);
        }

        /// <summary>
        /// Makes this user the group's chief on the server. The local flag follows on the next
        /// refresh pass: a non-chief loop sleeps 0.5 s, so within about half a second isChiefUser
        /// turns true and the five-second uploads begin.
        /// </summary>
        private void udpServer_applyForChiefUserEvent(string userId)
        {
            if (localGroupInfo == null || string.IsNullOrEmpty(userId) || !userId.Equals(localGroupInfo.userId, System.StringComparison.InvariantCultureIgnoreCase))
            {
                GlobalConst.SAGER_REC_LOG("===udpServer_applyForChiefUserEvent error, receive userId is invalid." + userId + " and local userId is " + localGroupInfo?.userId, GlobalConst.DebugLevelType.INFO);
                return;
            }
            WebLinkRestServicecs.GetInstance().UpdateChiefUserToGroup(localGroupInfo.name, localGroupInfo.userId);
            GlobalConst.SAGER_REC_LOG("===udpServer_applyForChiefUserEvent succeed!", GlobalConst.DebugLevelType.INFO);
        }

        private void Init()
        {
            try
            {
                // The canvas has a fixed pixel size instead of following the window; registering
                // the name lets name lookups in the grid's scope find the control.
                inkC.Width = 1920;
                inkC.Height = 1080;
                inkCanvasGrid.RegisterName("WeLinkInkCanvas", inkC);
                inkCanvasGrid.Children.Add(inkC);

                // The MAC is read before networking starts so writeEvent can drop messages
                // carrying this machine's own address; if no adapter qualifies the value is null,
                // no slice equals it, and nothing is dropped.
                GlobalConst.Mac = getLocalMac();
                // Must be true before the refresh loop starts, since that loop ends as soon as it
                // reads false.
                GlobalConst.runThreadFlag = true;

                // White starts in its selected image and the eraser in its unselected one. A
                // failed image load throws before the timer is created, so no network setup runs
                // at all.
                whiteBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\白色（选中）.png"));
                redBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\红色.png"));
                eraserBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\橡皮擦.png"));
                ClearAllBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\清除.png"));

                // One-shot timer: the tick stops it at once, so network setup starts a single
                // time, about 0.5 s after the window is built.
                DispatcherTimer timer = new DispatcherTimer();
                timer.Tick += new EventHandler(timer_Tick);
                timer.Interval = TimeSpan.FromSeconds(0.5);
                timer.Start();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = (DispatcherTimer)sender;
            timer.Stop();
            // A background thread keeps blocking network calls off the UI thread and does not keep
            // the process alive on exit.
            new Thread(new ThreadStart(InitNetService)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Without a group name nothing connects and no group is joined. If hsConnect throws, for
        /// example on a missing key or a non-numeric port, the join thread is never started.
        /// </summary>
        private void InitNetService()
        {
            try
            {
                GlobalConst.SAGER_REC_LOG("Group name :" + GlobalConst.GroupName, GlobalConst.DebugLevelType.INFO);
                if (!string.IsNullOrEmpty(GlobalConst.GroupName))
                {
                    hsConnect();
                    // The join runs on its own thread because it can wait without limit for the
                    // server to answer.
                    new Thread(new ThreadStart(WebServiceConn)) { IsBackground = true }.Start();
                }
            }
            catch (System.Exception ex)
            {
                GlobalConst.SAGER_REC_LOG("InitNetService error : " + ex.Message, GlobalConst.DebugLevelType.INFO);
            }
        }

        /// <summary>
        /// web service conn

        /// </summary>
        private void WebServiceConn()
        {

            //判断服务器是否可连接
            bool webConnStatus = WebLinkRestServicecs.GetInstance().WebConnectStatus(GlobalConst.GroupName);
            // The poll never gives up, and each retry is followed by a 5 s sleep: if the first
            // check fails and the second succeeds, the group step starts about 5 s after that
            // success.
            while (!webConnStatus)
            {
                webConnStatus = WebLinkRestServicecs.GetInstance().WebConnectStatus(GlobalConst.GroupName);
                Thread.Sleep(5000);
            }


            try
            {
                // Three outcomes: no group means create it with this user as chief; a group that
                // already lists this user means stop with no refresh thread; otherwise join as an
                // ordinary user and load the saved drawing.
                GroupInfo existingGroupInfo = WebLinkRestServicecs.GetInstance().GetSingleGroup(GlobalConst.GroupName);

                if (existingGroupInfo == null)
                {
                    GlobalConst.SAGER_REC_LOG("User name :" + GlobalConst.UserName, GlobalConst.DebugLevelType.INFO);
                    localGroupInfo = new LocalGroupInfo();
                    // Both the first and second arguments are the group name.
                    groupInfo = WebLinkRestServicecs.GetInstance().CreatNewGroup(GlobalConst.GroupName, GlobalConst.GroupName, GlobalConst.UserName);
                    if (groupInfo != null)
                    {
                        localGroupInfo.code = groupInfo.code;
                        localGroupInfo.name = groupInfo.name;
                        localGroupInfo.userId = GlobalConst.UserName;
                        // The creator is marked chief locally; each refresh pass re-derives the
                        // flag from the server's chiefUserId whenever the group fetch succeeds.
                        localGroupInfo.isChiefUser = true;

                    }
                    else
                    {
                        GlobalConst.SAGER_REC_LOG("webService error, cannot creat new group to server!", GlobalConst.DebugLevelType.INFO);
                        return;
                    }
                }
                else
                {
                    string userIdList = existingGroupInfo.userIdList;
                    localGroupInfo = new LocalGroupInfo();

                    // The user ids in the comma-separated list are matched whole. A user already in
                    // the list is not joined again, and no refresh thread starts.
                    if (!string.IsNullOrEmpty(userIdList) && Array.IndexOf(userIdList.Split(",".ToCharArray()), GlobalConst.UserName) >= 0)
                    {
                        GlobalConst.SAGER_REC_LOG("create group error! The user has already existed!", GlobalConst.DebugLevelType.INFO);
                        return;
                    }
                    else
                    {
                        GlobalConst.SAGER_REC_LOG("User name :" + GlobalConst.UserName, GlobalConst.DebugLevelType.INFO);
                        groupInfo = WebLinkRestServicecs.GetInstance().AddComUserToGroup(GlobalConst.GroupName, GlobalConst.UserName);
                        if (groupInfo != null)
                        {
                            localGroupInfo.code = groupInfo.code;
                            localGroupInfo.name = groupInfo.name;
                            localGroupInfo.userId = GlobalConst.UserName;
                            localGroupInfo.isChiefUser = false;


                            // The saved drawing arrives as Base64 of a serialized stroke stream
                            // and passes through webLink.hbf in the startup folder, which
                            // FileMode.Create empties first.
                            string resInkCStrokeInfo = WebLinkRestServicecs.GetInstance().GetStrokeInfoFromGroup(localGroupInfo.code);
                            byte[] argBufs = new byte[0];
                            var fs = System.IO.File.Open(GlobalConst.StartupPath + "webLink.hbf", FileMode.Create);
                            if (!string.IsNullOrEmpty(resInkCStrokeInfo))
                            {
                                // An empty reply leaves zero bytes, so fs.Length is 0 and nothing
                                // is loaded. A reply that is not valid Base64 throws
                                // FormatException, which is logged below, and no refresh thread
                                // starts.
                                argBufs = System.Convert.FromBase64String(resInkCStrokeInfo);
                            }
                            fs.Write(argBufs, 0, argBufs.Length);
                            // Rewinding lets StrokeCollection read from the start of the bytes
                            // just written.
                            fs.Seek(0, SeekOrigin.Begin);
                            if (fs.Length > 0)
                            {
                                // The canvas belongs to the UI thread, so the load goes through
                                // Dispatcher.Invoke; Add appends the saved strokes to any already
                                // on the canvas.
                                Dispatcher.Invoke(() =>
                                {
                                    inkC.inkC.Strokes.Add(new StrokeCollection(fs));
                                });
                            }
                            fs.Close();

                        }
                        else
                        {
                            GlobalConst.SAGER_REC_LOG("webService error, cannot creat new user to group!", GlobalConst.DebugLevelType.INFO);
                            return;
                        }

                    }

                }
                // Reached only when a create or join succeeded; every failure path above returns
                // or throws first.
                webServiceRunFlag = true;
                refreshInkCThread = new Thread(new ParameterizedThreadStart(refreshInkCThreadProcess));
                refreshInkCThread.IsBackground = true;
                refreshInkCThread.Start();
            }
            catch (System.Exception ex)
            {
                GlobalConst.SAGER_REC_LOG("WebServiceConn error : " + ex.Message, GlobalConst.DebugLevelType.INFO);
            }
        }

        /// <summary>
        /// Loops until runThreadFlag is false. Each pass refreshes the chief flag from the server;
        /// a chief then serializes the canvas into webLink.hbf, Base64-encodes it and uploads it,
        /// then sleeps 5 s, while a non-chief only sleeps 0.5 s.
        /// </summary>
        private void refreshInkCThreadProcess(object obj)
        {
            byte[] locInkCInfos = new byte[0];

            // Each pass opens webLink.hbf inside this folder, so it must exist before the loop.
            if (!System.IO.Directory.Exists(GlobalConst.StartupPath))
            {
                System.IO.Directory.CreateDirectory(GlobalConst.StartupPath);
            }

            while (GlobalConst.runThreadFlag)
            {
                // If the fetch returns null the previous chief flag is kept. The match is ordinal
                // and case-sensitive, unlike the case-insensitive check in the UDP handlers.
                groupInfo = WebLinkRestServicecs.GetInstance().GetSingleGroup(GlobalConst.GroupName);
                if (groupInfo != null)
                {
                    if (localGroupInfo.userId == groupInfo.chiefUserId)
                    {
                        localGroupInfo.isChiefUser = true;
                    }
                    else
                    {
                        localGroupInfo.isChiefUser = false;
                    }
                }


                string resInkCStrokeInfo = "";
                // Opened every pass with FileMode.Create, so the file is emptied before any save;
                // a non-chief pass just opens and closes it.
                var fs = System.IO.File.Open(GlobalConst.StartupPath + "webLink.hbf", FileMode.Create);
                fs.Seek(0, SeekOrigin.Begin);

                // Only the chief uploads. This loop never downloads strokes, so other users get
                // the saved drawing only when they join, and live points only through writeEvent.
                if (localGroupInfo.isChiefUser)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Saving runs on the UI thread that owns the canvas; Invoke waits for it
                        // to finish, so the read that follows sees the whole stream.
                        inkC.inkC.Strokes.Save(fs);
                    });
                    BinaryReader br = new BinaryReader(fs);
                    br.BaseStream.Seek(0, SeekOrigin.Begin);
                    locInkCInfos = br.ReadBytes((int)br.BaseStream.Length);
                    resInkCStrokeInfo = System.Convert.ToBase64String(locInkCInfos);
                    // The full drawing is sent each time, not a difference, so the server copy
                    // trails the chief's canvas by about five seconds plus the call time.
                    WebLinkRestServicecs.GetInstance().UpdateStrokeInfoToGroup(localGroupInfo.code, localGroupInfo.userId, resInkCStrokeInfo);
                    fs.Close();
                    Thread.Sleep(5000);
                }
                else
                {
                    // A non-chief polls ten times as often as the chief uploads, so a change of
                    // chief is noticed within about half a second.
                    Thread.Sleep(500);

                }
                fs.Close();
            }
        }

        /// <summary>
        /// Runs a WMI query over every adapter configuration and keeps the MAC of the last one, in
        /// enumeration order, whose IPEnabled reads "True"; returns null if none does.
        /// </summary>
        public String getLocalMac()
        {
            String result = null;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = searcher.Get();
            foreach (System.Management.ManagementObject mo in moc)
            {
                if (mo["IPEnabled"].ToString() == "True")
                    result = mo["MacAddress"].ToString();
            }
            return result;
        }

        /// <summary>
        /// Reads the broker address from WelinkWhiteBoard.exe.config beside the executable and,
        /// when the address, port and group name are all non-empty, subscribes to the group name as
        /// topic. A missing key makes the settings indexer return null, so reading .Value throws to
        /// the caller.
        /// </summary>
        private void hsConnect()
        {
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = System.Windows.Forms.Application.StartupPath + "\\WelinkWhiteBoard.exe.config";
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            AppSettingsSection appSection = config.AppSettings;
            // serviceIp and servicePort are read from the app config next to the executable.
            // Convert.ToInt32 throws on a non-numeric port, and the caller logs that exception.
            string serviceIp = appSection.Settings["serviceIp"].Value;
            string servicePort = appSection.Settings["servicePort"].Value;
            string topic = GlobalConst.GroupName;

            GlobalConst.SAGER_REC_LOG("===Connect to service IP " + serviceIp + " service Port" + servicePort, GlobalConst.DebugLevelType.INFO);
            GlobalConst.SAGER_REC_LOG("===Connect Topic  " + topic, GlobalConst.DebugLevelType.INFO);

            if (!string.IsNullOrEmpty(serviceIp) && !string.IsNullOrEmpty(servicePort) && !string.IsNullOrEmpty(topic))
            {
                int port = Convert.ToInt32(servicePort);
                // The client is kept in a static field of SolneLix rather than on this window;
                // each successful call replaces any earlier client.
                SolneLix.SolneLix.hsMessageClient = new HsMessageClient.HsMessageClient(serviceIp, port);
                // Using the group name as topic means only members of the same group exchange
                // points.
                SolneLix.SolneLix.hsMessageClient.subscribeTopic(topic);
                SolneLix.SolneLix.hsMessageClient.MqttMsgPublishReceived += new MqttClient.MqttMsgPublishEventHandler(Hs_MqttMsgPublishReceived);
                GlobalConst.SAGER_REC_LOG("===Connect succeeded!", GlobalConst.DebugLevelType.INFO);
            }
            else
            {
                GlobalConst.SAGER_REC_LOG("===Connect failed!", GlobalConst.DebugLevelType.INFO);
            }
        }

        /// <summary>
        /// The payload is decoded as UTF-8 text; writeEvent does all the checking.
        /// </summary>
        private void Hs_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            string message = System.Text.Encoding.UTF8.GetString(e.Message);
            writeEvent(message);
        }

        /// <summary>
        /// Parses one fixed-width point message and queues it: 6-digit device id, 4-digit x,
        /// 4-digit y, 3-digit action, a 17-character MAC, one colour digit, and optionally a
        /// 4-digit touch width and 4-digit height. Malformed messages are dropped silently.
        /// </summary>
        private void writeEvent(string str)
        {
            // 35 characters is the shortest message, ending at the colour digit at index 34.
            if (str == null || str.Length < 35)
            {
                return;
            }
            // A message whose address field equals this machine's MAC is dropped, so this machine
            // does not replay points carrying its own address.
            if (str.Substring(17, 17) == GlobalConst.Mac)
            {
                return;
            }
            int deviceId, pointX, pointY, colorCode;
            // Example: a 35-character message starting "000001" "0120" "0340" "001", then 17
            // address characters and "2", gives device 1, point (120, 340), action Down and colour
            // Red.
            if (!int.TryParse(str.Substring(0, 6), out deviceId)
                || !int.TryParse(str.Substring(6, 4), out pointX)
                || !int.TryParse(str.Substring(10, 4), out pointY)
                || !int.TryParse(str.Substring(34, 1), out colorCode))
            {
                return;
            }
            int touchWidth = 0, touchHeight = 0;
            // Only a length of exactly 43 adds a touch size; lengths from 36 to 42 or above 43
            // ignore the extra characters and set no touch size.
            if (str.Length == 43)
            {
                if (!int.TryParse(str.Substring(35, 4), out touchWidth)
                    || !int.TryParse(str.Substring(39, 4), out touchHeight))
                {
                    return;
                }
            }
            PointItem pointItem = new PointItem();
            pointItem.DeviceId = deviceId;
            pointItem.point = new System.Windows.Point(pointX, pointY);
            pointItem.Mac = str.Substring(17, 17);
            // An action code other than 001 to 004 leaves CmdAction at its default, but the point
            // is still queued.
            if (str.Substring(14, 3) == "001")
            {
                pointItem.CmdAction = PointItem.CommandAction.Down;
            }
            else if (str.Substring(14, 3) == "002")
            {
                pointItem.CmdAction = PointItem.CommandAction.Move;
            }
            else if (str.Substring(14, 3) == "003")
            {
                pointItem.CmdAction = PointItem.CommandAction.Up;
            }
            else if (str.Substring(14, 3) == "004")
            {
                pointItem.CmdAction = PointItem.CommandAction.Erase;
            }

            // Colour digit 1 maps to white and 2 to red, as SolneLix writes them. Other digits
            // leave Color at its default rather than rejecting the point.
            switch (colorCode)
            {
                case 1:
                    pointItem.Color = GlobalConst.ColorEnum.White;
                    break;
                case 2:
                    pointItem.Color = GlobalConst.ColorEnum.Red;
                    break;
                default:
                    break;
            }

            if (str.Length == 43)
            {
                pointItem.touchSize = new SolneLix.TouchSize(touchWidth, touchHeight);
            }

            // The point is added under a lock on the list itself, so any code reading it under the
            // same lock sees whole items.
            lock (inkC.pointList)
            {
                inkC.pointList.Add(pointItem);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Environment.Exit ends the whole process, background threads included, which is why
            // closeBtn_MouseDown can call this with null arguments.
            System.Environment.Exit(0);
        }

        #region 工具栏按钮事件
        /// <summary>
        /// 红色按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void redBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // eraserBtn.Tag records the mode: "画笔" while erasing, "橡皮" while drawing. Picking a
            // colour while erasing also switches back to drawing.
            GlobalConst.Color = GlobalConst.ColorEnum.Red;
            redBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\红色（选中）.png"));
            whiteBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\白色.png"));
            if (eraserBtn.Tag.ToString() == "画笔")
            {
                GlobalConst.editMode = GlobalConst.EditMode.Draw;
                inkC.eraserRect.Visibility = System.Windows.Visibility.Collapsed;
                eraserBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\橡皮擦.png"));
                eraserBtn.Tag = "橡皮";
            }
        }

        /// <summary>
        /// 白色按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void whiteBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mirror of redBtn_MouseDown with white selected and red shown unselected.
            GlobalConst.Color = GlobalConst.ColorEnum.White;
            whiteBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\白色（选中）.png"));
            redBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\红色.png"));
            if (eraserBtn.Tag.ToString() == "画笔")
            {
                GlobalConst.editMode = GlobalConst.EditMode.Draw;
                inkC.eraserRect.Visibility = System.Windows.Visibility.Collapsed;
                eraserBtn.Source = new BitmapImage(new System.Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\橡皮擦.png"));
                eraserBtn.Tag = "橡皮";
            }
        }

        /// <summary>
        /// 橡皮擦按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void eraserBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles on the Tag value: entering eraser mode shows the eraser rectangle and shows
            // both colours unselected; leaving it hides the rectangle and returns to drawing.
            if (eraserBtn.Tag.ToString() == "橡皮")
            {
                GlobalConst.editMode = GlobalConst.EditMode.Eraser;
                redBtn.Source = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\红色.png"));
                whiteBtn.Source = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\白色.png"));
                eraserBtn.Source = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\橡皮擦（选中）.png"));
                inkC.eraserRect.Visibility = System.Windows.Visibility.Visible;
                eraserBtn.Tag = "画笔";
            }
            else
            {
                GlobalConst.editMode = GlobalConst.EditMode.Draw;
                inkC.eraserRect.Visibility = System.Windows.Visibility.Collapsed;
                redBtn.Source = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\红色.png"));
                whiteBtn.Source = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\白色（选中）.png"));
                eraserBtn.Source = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + "\\Img\\橡皮擦.png"));
                // Leaving the eraser always resets the colour to white, whichever colour was
                // chosen before.
                GlobalConst.Color = GlobalConst.ColorEnum.White;
                eraserBtn.Tag = "橡皮";
            }
        }
        #endregion

        /// <summary>
        /// 关闭应用程序
        /// </summary>
        /// <param name="clearStrokeFlag">是否清除白板数据</param>
        private void ShutDownWeLink(bool clearStrokeFlag)
        {
            // When clearStrokeFlag is set, the saved drawing is blanked on the server before this
            // user leaves the group.
            if (clearStrokeFlag)
            {
                if (localGroupInfo != null && localGroupInfo.userId != null)
                {
                    WebLinkRestServicecs.GetInstance().UpdateStrokeInfoToGroup(localGroupInfo.code, localGroupInfo.userId, "");
                }
            }
            // closeBtn_MouseDown ignores its arguments, so nulls are accepted; it does not return,
            // because it ends the process.
            closeBtn_MouseDown(null, null);
        }

        /// <summary>
        /// Removes this user from the group, deletes the group if the server reports it empty,
        /// stops the refresh loop and exits. Server failures are only logged and never stop the
        /// shutdown.
        /// </summary>
        private void closeBtn_MouseDown(object sender, MouseButtonEventArgs e)  //关闭小程序WelinkBoard.exe
        {
            // A join that failed leaves localGroupInfo without a userId, and there is no group to
            // leave.
            if (localGroupInfo != null && localGroupInfo.userId != null)
            {
                groupInfo = WebLinkRestServicecs.GetInstance().DeleteUserFromGroups(localGroupInfo.name, localGroupInfo.userId);
                if (groupInfo != null)
                {
                    if (!string.IsNullOrEmpty(groupInfo.userIdList))
                    {
                        GlobalConst.SAGER_REC_LOG("===Current userid list is " + groupInfo.userIdList, GlobalConst.DebugLevelType.INFO);
                        string[] userIdList = groupInfo.userIdList.Split(",".ToCharArray());
                        // The server signals that the last user has left by returning
                        // EMPTY_USER_LIST as the first entry; deleting the group then means the
                        // next user to start creates a fresh group and becomes chief.
                        if (!string.IsNullOrEmpty(userIdList[0]) && userIdList[0].Equals("EMPTY_USER_LIST", System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            WebLinkRestServicecs.GetInstance().DeleteSingleGroup(localGroupInfo.name);
                        }
                    }
                    else
                    {
                        GlobalConst.SAGER_REC_LOG("===DeleteUserFromGroups error : groupInfo.userIdList is null or empty.", GlobalConst.DebugLevelType.INFO);
                    }
                }
                else
                {
                    GlobalConst.SAGER_REC_LOG("===DeleteUserFromGroups error : groupInfo is null.", GlobalConst.DebugLevelType.INFO);
                }
            }
            GlobalConst.SAGER_REC_LOG("===========================WelinkBoard is shutting down now!===========================", GlobalConst.DebugLevelType.INFO);

            // The flag is cleared before the exit; the refresh loop stops at its next check if it
            // is still running.
            lock (asyncLock)
            {
                GlobalConst.runThreadFlag = false;
            }
            Window_Closed(null, null);
        }

        /// <summary>
        /// Joins or creates the group like WebServiceConn, but connects the message client itself,
        /// does not wait for the server to be reachable, and runs entirely on the calling thread.
        /// </summary>
        private void webService()
        {
           
            try
            {
                GlobalConst.SAGER_REC_LOG("Group name :" + GlobalConst.GroupName, GlobalConst.DebugLevelType.INFO);
                if (!string.IsNullOrEmpty(GlobalConst.GroupName))
                {
                    hsConnect();

                    GroupInfo existingGroupInfo = WebLinkRestServicecs.GetInstance().GetSingleGroup(GlobalConst.GroupName);
                    if (existingGroupInfo == null)
                    {
                        GlobalConst.SAGER_REC_LOG("User name :" + GlobalConst.UserName, GlobalConst.DebugLevelType.INFO);
                        localGroupInfo = new LocalGroupInfo();
                        groupInfo = WebLinkRestServicecs.GetInstance().CreatNewGroup(GlobalConst.GroupName, GlobalConst.GroupName, GlobalConst.UserName);
                        if (groupInfo != null)
                        {
                            localGroupInfo.code = groupInfo.code;
                            localGroupInfo.name = groupInfo.name;
                            localGroupInfo.userId = GlobalConst.UserName;
                            localGroupInfo.isChiefUser = true;
                        }
                        else
                        {
                            GlobalConst.SAGER_REC_LOG("webService error, cannot creat new group to server!", GlobalConst.DebugLevelType.INFO);
                            return;
                        }
                    }
                    else
                    {
                        string userIdList = existingGroupInfo.userIdList;
                        localGroupInfo = new LocalGroupInfo();

                        if (!string.IsNullOrEmpty(userIdList) && Array.IndexOf(userIdList.Split(",".ToCharArray()), GlobalConst.UserName) >= 0)
                        {
                            GlobalConst.SAGER_REC_LOG("create group error! The user has already existed!", GlobalConst.DebugLevelType.INFO);
                            return;
                        }
                        else
                        {
                            GlobalConst.SAGER_REC_LOG("User name :" + GlobalConst.UserName, GlobalConst.DebugLevelType.INFO);
                            groupInfo = WebLinkRestServicecs.GetInstance().AddComUserToGroup(GlobalConst.GroupName, GlobalConst.UserName);
                            if (groupInfo != null)
                            {
                                localGroupInfo.code = groupInfo.code;
                                localGroupInfo.name = groupInfo.name;
                                localGroupInfo.userId = GlobalConst.UserName;
                                localGroupInfo.isChiefUser = false;


                                string resInkCStrokeInfo = WebLinkRestServicecs.GetInstance().GetStrokeInfoFromGroup(localGroupInfo.code);
                                byte[] argBufs = new byte[0];
                                var fs = System.IO.File.Open(GlobalConst.StartupPath + "webLink.hbf", FileMode.Create);
                                if (!string.IsNullOrEmpty(resInkCStrokeInfo))
                                {
                                    argBufs = System.Convert.FromBase64String(resInkCStrokeInfo);
                                }
                                fs.Write(argBufs, 0, argBufs.Length);
                                fs.Seek(0, SeekOrigin.Begin);
                                if (fs.Length > 0)
                                {
                                    Dispatcher.Invoke(() =>
                                    {
                                        // Unlike WebServiceConn, this replaces the canvas strokes
                                        // with the saved drawing instead of adding to them.
                                        inkC.inkC.Strokes = new StrokeCollection(fs);
                                    });
                                }
                                fs.Close();

                            }
                            else
                            {
                                GlobalConst.SAGER_REC_LOG("webService error, cannot creat new user to group!", GlobalConst.DebugLevelType.INFO);
                                return;
                            }

                        }

                    }
                    webServiceRunFlag = true;
                    refreshInkCThread = new Thread(new ParameterizedThreadStart(refreshInkCThreadProcess));
                    refreshInkCThread.IsBackground = true;
                    refreshInkCThread.Start();
                }

            }
            catch (System.Exception ex)
            {
                GlobalConst.SAGER_REC_LOG("webService error : " + ex.Message, GlobalConst.DebugLevelType.INFO);
            }
        }

        /// <summary>
        /// 清除白板事件触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearAll_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Both the main and the temporary canvas are cleared, only locally; the server
                // copy changes only when the chief's next upload sends the emptied canvas.
                inkC.inkC.Strokes.Clear();
                inkC.tempInkC.Strokes.Clear();
            }
            catch (System.Exception ex)
            {
                GlobalConst.SAGER_REC_LOG("ClearAll_MouseDown error : " + ex.Message, GlobalConst.DebugLevelType.INFO);
            }
        }

        
        

    }

}
