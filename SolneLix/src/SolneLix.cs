/*
 * Turns mouse and touch input on a WPF Grid into ink strokes drawn on two stacked InkCanvas
 * layers, and queues each input event as a fixed-width text message on the shared hsMessageClient
 * when one is set. The input handlers do no drawing: they record PointItem entries (down, move, up
 * or erase) into pointList under a lock. A background thread drains that list in batches and
 * replays them on the dispatcher through touchDownPoint, touchMovePoint, touchUpPoint and
 * eraseByPointFunc. While a device draws, short preview strokes collect on tempInkC; on lift, one
 * finished stroke built from all collected points goes to inkC and the previews are removed.
 * Per-device drawing state lives in dictionaries keyed by device id plus Mac, and a 100 ms timer
 * makes up a lift for any device silent for 300 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SolneLix
{
    /// <summary>
    /// Grid whose Dispatcher is the one of the thread that builds it; the draw thread started in
    /// the constructor sends all drawing work to that dispatcher.
    /// </summary>
    public class SolneLix : Grid {
        /// <summary>
        /// Scale factor used for the eraser size, the timer interval and the finished stroke width.
        /// At 1.0 the eraser is 62 by 84, the timer ticks every 100 ms and widths are unchanged.
        /// </summary>
        private const Double ratio = 1.0f;
        /// <summary>
        /// Watchdog that makes up lifts for silent devices. A down starts it, and it is stopped
        /// once no device is tracked.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer ResetParaAfterOverTimer;

        /// <summary>
        /// Shares the live object, so a new Width takes effect for strokes built afterwards. Only
        /// its Width is read when strokes are made; stroke colours come from each point's Color.
        /// </summary>
        public DrawingAttributes DefaultDrawingAttributes
        {
            get { return defaultDrawingAttributes; }
            set { defaultDrawingAttributes = value; }
        }

        /// <summary>
        /// Work queue between the input handlers, which add items under lock(pointList), and
        /// drawThread, which swaps out the whole list under the same lock. Items are replayed in
        /// the order they were added.
        /// </summary>
        public List<PointItem> pointList = new List<PointItem>();
        /// <summary>
        /// Scratch value that holds the previous point of the device being moved in touchMovePoint;
        /// it has meaning only during that call.
        /// </summary>
        private Point point0 = new Point(0, 0);
        /// <summary>
        /// Fixed DeviceId given to every mouse PointItem. The tick handler compares against it to
        /// pick the mouse lift path and to skip the mouse while its left button is held.
        /// </summary>
        private int mouseId = 10080;//鼠标id
        private Point prePoint = new Point(0, 0);//上一个点
        /// <summary>
        /// This and the other string-keyed dictionaries use DeviceId.ToString() + Mac as key, so
        /// the same id from two Macs keeps separate strokes.
        /// </summary>
        public Dictionary<string, Point> currDevDict = new Dictionary<string, Point>();//存放当前设备对应的当前笔画点
        /// <summary>
        /// The stroke that further move points are appended to. touchMovePoint swaps it for a fresh
        /// segment once it passes 13 points, and a move is drawn only while an entry exists here.
        /// </summary>
        public Dictionary<string, MyStroke> currStrokeDict = new Dictionary<string, MyStroke>();//存放当前设备的笔画
        /// <summary>
        /// Filled only when the down point carries a touch size. Its TouchPointList gathers every
        /// touch size of the gesture, and touchUpPoint builds the finished stroke from it.
        /// </summary>
        public Dictionary<string, MyStroke> currTouchPoint = new Dictionary<string, MyStroke>();//当前的笔画列表
        /// <summary>
        /// Every point of the gesture, down point included; touchUpPoint builds the finished stroke
        /// from these.
        /// </summary>
        public Dictionary<string, StylusPointCollection> currPointDict = new Dictionary<string, StylusPointCollection>();//存放当前设备的笔画点
        /// <summary>
        /// Preview strokes drawn on tempInkC for the device, removed from tempInkC together on
        /// lift.
        /// </summary>
        public Dictionary<string, StrokeCollection> tempStrokeDict = new Dictionary<string, StrokeCollection>();//存放当前设备临时画图集合
        public InkCanvas inkC = new InkCanvas();//存放最后画图集合
        /// <summary>
        /// Added after inkC, so previews draw above the finished ink.
        /// </summary>
        public InkCanvas tempInkC = new InkCanvas();//存放临时画图集合
        /// <summary>
        /// Collapsed until something sets its Visibility; EraserPosition only moves it.
        /// </summary>
        public Rectangle eraserRect = new Rectangle();
        /// <summary>
        /// Set to MAX on down and to Original on each processed move; the value is passed to each
        /// new segment stroke.
        /// </summary>
        public Dictionary<string, MyStroke.USESTROKETYPE> currStrokeTypeDict = new Dictionary<string, MyStroke.USESTROKETYPE>();//存放当前设备上一个点使用的笔画类型
        /// <summary>
        /// Divisor for widths in the original style: with the default width 3, 3 / 1.5 gives 2.
        /// </summary>
        private double widthPercentage = 1.5;

        /// <summary>
        /// Time of the last down or move per raw DeviceId, without the Mac, in milliseconds
        /// (DateTime ticks / 10000). The tick handler reads it to find silent devices.
        /// </summary>
        private Dictionary<int, Int64> LastMoveTimeDevDict = new Dictionary<int, Int64>();
        /// <summary>
        /// Last down or move PointItem per DeviceId, reused as the lift point when the tick handler
        /// makes up a lift.
        /// </summary>
        private Dictionary<int, PointItem> LastMoveItemDevDict = new Dictionary<int, PointItem>();

        /// <summary>
        /// Static, so one outgoing message list serves all instances. While it is null, input is
        /// still drawn locally but nothing is queued for sending.
        /// </summary>
        public static HsMessageClient.HsMessageClient hsMessageClient = null;
        private DrawingAttributes defaultDrawingAttributes = new DrawingAttributes();

        public SolneLix()
        {
            // 添加inkC
            this.Children.Add(inkC);
            //添加tempInkC
            this.Children.Add(tempInkC);

            eraserRect.Width = 62 * ratio;
            eraserRect.Height = 84 * ratio;
            eraserRect.Fill = Brushes.White;
            eraserRect.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            eraserRect.VerticalAlignment = VerticalAlignment.Top;
            eraserRect.Visibility = Visibility.Collapsed;
            // Added last, so the eraser block lies above both ink layers.
            this.Children.Add(eraserRect);

            InitInkCanvas();

            // Background thread, so it does not keep the process alive; it loops while
            // Common.GlobalConst.runThreadFlag is true.
            Thread drawThreadx = new Thread(new ThreadStart(drawThread));
            drawThreadx.IsBackground = true;
            drawThreadx.Start();

            // Preview (tunnelling) events reach this Grid before its child canvases, so input is
            // caught here whatever lies under the pointer.
            this.PreviewMouseDown += SolneLix_MouseDown;
            this.PreviewMouseUp += SolneLix_MouseUp;
            this.PreviewMouseMove += SolneLix_MouseMove;
            this.PreviewTouchDown += inkCanvas_TouchDown;
            this.PreviewTouchUp += inkCanvas_PreviewTouchUp;
            this.PreviewTouchMove += inkCanvas_PreviewTouchMove;

            ResetParaAfterOverTimer = new System.Windows.Threading.DispatcherTimer();
            ResetParaAfterOverTimer.Tick += ResetParaAfterOverTimer_Tick;
            // 100 * (1 / ratio) ms, which is 100 ms at ratio 1. The timer is started by a down,
            // not here.
            ResetParaAfterOverTimer.Interval = TimeSpan.FromMilliseconds(100 * (1f / ratio));
        }

        /// <summary>
        /// The margin centres the block on the input point, as the erase rectangle used elsewhere
        /// is. The block is left-aligned and top-aligned in the Grid.
        /// </summary>
        public void EraserPosition(double x, double y) {
            // For the 62 by 84 block at (100, 100) the margin is (69, 58).
            eraserRect.Margin = new Thickness(x - eraserRect.Width / 2, y - eraserRect.Height / 2, 0, 0);
        }

        /// <summary>
        /// Pairs a stroke with the pieces that replace it, so replacements can be applied after the
        /// scan ends.
        /// </summary>
        struct ReplacStruct
        {
            public Stroke stroke;
            public StrokeCollection sc;
        }

        // 按擦除点擦除笔画
        private void eraseByPointFunc(PointItem item) {
            StrokeCollection tempList = new StrokeCollection();

            // Called from drawThread inside Dispatcher.Invoke, so it already runs on the UI thread
            // and these nested Invoke calls run inline. tempList refers to the same collection as
            // inkC.Strokes.
            this.Dispatcher.Invoke(new Action(() =>
            {
                tempList = inkC.Strokes;
            }));

            List<ReplacStruct> replacList = new List<ReplacStruct>();

            try
            {
                for (int index = tempList.Count - 1; index >= 0; index--)
                {
                    Stroke stroke = tempList[index];

                    // The erase rectangle is centred on the point: an eraseSize of 20 by 20 at
                    // (50, 50) covers (40, 40) to (60, 60).
                    Point point = new Point(item.point.X - item.eraseSize.Width/2, item.point.Y - item.eraseSize.Height/2);
                    StrokeCollection strokeCollection = stroke.GetEraseResult(new Rect(point, item.eraseSize));

                    // Zero pieces means the stroke lay wholly inside the rectangle and is removed.
                    // More than one means it was cut apart. Either case is recorded for
                    // replacement.
                    if (strokeCollection.Count > 1 || strokeCollection.Count == 0)
                    {
                        ReplacStruct rs = new ReplacStruct();
                        rs.stroke = stroke;
                        rs.sc = strokeCollection;

                        replacList.Add(rs);
                    }
                    else {
                        // A single piece with fewer points means an end was trimmed. An equal
                        // count means the rectangle missed the stroke, and the stroke is left as
                        // is.
                        if (strokeCollection[0].StylusPoints.Count < stroke.StylusPoints.Count)
                        {
                            ReplacStruct rs = new ReplacStruct();
                            rs.stroke = stroke;
                            rs.sc = strokeCollection;

                            replacList.Add(rs);
                        }
                    }
                }

                // Replacing after the loop keeps inkC.Strokes unchanged while it is being indexed.
                // Replace with an empty collection removes the stroke.
                if (replacList.Count > 0)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        foreach (ReplacStruct rs in replacList)
                        {
                            if (rs.stroke != null)
                            {
                                inkC.Strokes.Replace(rs.stroke, rs.sc);
                            }
                        }
                    }));
                }
            }
            catch (Exception)
            {
            }
        }
        private void SolneLix_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves with the left button up are ignored, so hovering neither draws nor sends.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                PointItem item = new PointItem();
                item.DeviceId = mouseId;
                item.Mac = Common.GlobalConst.Mac;
                item.point = e.GetPosition(this);

                if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
                {
                    item.CmdAction = PointItem.CommandAction.Erase;
                    // Eraser mode sends Erase for moves as well as downs, so dragging erases along
                    // the path.
                    EraserPosition(item.point.X, item.point.Y);
                }
                else { 
                    item.CmdAction = PointItem.CommandAction.Move;
                }

                //更新最后一次手势时间
                if (LastMoveTimeDevDict.ContainsKey(mouseId))
                {
                    LastMoveTimeDevDict[mouseId] = DateTime.Now.Ticks / 10000;
                }
                else
                {
                    LastMoveTimeDevDict.Add(mouseId, DateTime.Now.Ticks / 10000);
                }

                //更新最后一次手势点
                if (LastMoveItemDevDict.ContainsKey(mouseId))
                {
                    LastMoveItemDevDict[mouseId] = item;
                }
                else
                {
                    LastMoveItemDevDict.Add(mouseId, item);
                }

                // Message layout: DeviceId as 6 digits, then X and Y as 4 digits each (cut to
                // int), a 3-digit action code (001 down, 002 move, 003 up, 004 erase), the Mac,
                // then 1 for white or 2 for red; other colours append nothing. A white mouse move
                // at (123.7, 45.2) starts "010080" "0123" "0045" "002". Values above 9999 or below
                // zero give longer fields.
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("{0:D6}", item.DeviceId));
                sb.Append(string.Format("{0:D4}", (int)item.point.X));
                sb.Append(string.Format("{0:D4}", (int)item.point.Y));

                if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
                {
                    sb.Append("004");
                }
                else
                {
                    sb.Append("002");
                }
                sb.Append(Common.GlobalConst.Mac);

                switch (Common.GlobalConst.Color)
                {
                    case Common.GlobalConst.ColorEnum.White: sb.Append("1"); break;
                    case Common.GlobalConst.ColorEnum.Red: sb.Append("2"); break;
                }

                // Colour is captured per point, so a later colour change does not recolour points
                // already queued.
                item.Color = Common.GlobalConst.Color;

                // When no client is set, nothing is queued for sending, but drawing below still
                // happens.
                if (hsMessageClient != null)
                {
                    lock (hsMessageClient.msgList)
                    {
                        hsMessageClient.msgList.Add(sb.ToString());
                    }
                }

                // Queued for drawThread; this handler does not draw.
                lock (pointList)
                {
                    pointList.Add(item);
                }
            }
        }
        private void SolneLix_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Runs for any mouse button. The lift goes through ManualUp, which also clears the
            // watchdog entries for the mouse.
            PointItem item = new PointItem();
            item.DeviceId = mouseId;
            item.Mac = Common.GlobalConst.Mac;
            item.point = e.GetPosition(this);

            ManualUp(item, false);
        }
        private void SolneLix_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The watchdog runs only while some device is down; ManualUp and the tick handler stop
            // it once none remain.
            if (!ResetParaAfterOverTimer.IsEnabled)
            {
                ResetParaAfterOverTimer.Start();
            }

            PointItem item = new PointItem();
            item.Mac = Common.GlobalConst.Mac;
            item.DeviceId = mouseId;
            item.point = e.GetPosition(this);

            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                item.CmdAction = PointItem.CommandAction.Erase;
                EraserPosition(item.point.X, item.point.Y);
            }
            else
            {
                item.CmdAction = PointItem.CommandAction.Down;
            }

            //更新最后一次手势时间
            if (LastMoveTimeDevDict.ContainsKey(mouseId))
            {
                LastMoveTimeDevDict.Remove(mouseId);
            }
            // A down restarts the entry and replaces any entry left by a gesture that never
            // lifted.
            LastMoveTimeDevDict.Add(mouseId, DateTime.Now.Ticks / 10000);

            //更新最后一次手势点
            if (LastMoveItemDevDict.ContainsKey(mouseId))
            {
                LastMoveItemDevDict.Remove(mouseId);
            }
            LastMoveItemDevDict.Add(mouseId, item);

            // Same layout as in the move handler, with action code 001 for a down.
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0:D6}", item.DeviceId));
            sb.Append(string.Format("{0:D4}", (int)item.point.X));
            sb.Append(string.Format("{0:D4}", (int)item.point.Y));

            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                sb.Append("004");
            }
            else
            {
                sb.Append("001");
            }
            sb.Append(Common.GlobalConst.Mac);

            switch (Common.GlobalConst.Color)
            {
                case Common.GlobalConst.ColorEnum.White: sb.Append("1"); break;
                case Common.GlobalConst.ColorEnum.Red: sb.Append("2"); break;
            }

            item.Color = Common.GlobalConst.Color;

            if (hsMessageClient != null)
            {
                lock (hsMessageClient.msgList)
                {
                    hsMessageClient.msgList.Add(sb.ToString());
                }
            }

            lock (pointList)
            {
                pointList.Add(item);
            }
        }

        private void inkCanvas_TouchDown(object sender, TouchEventArgs e)
        {
            // Handled touch is not promoted to mouse events, which would draw and send it twice.
            e.Handled = true;
            if (!ResetParaAfterOverTimer.IsEnabled)
            {
                ResetParaAfterOverTimer.Start();
            }

            PointItem item = new PointItem();
            item.Mac = Common.GlobalConst.Mac;
            // The touch size is the contact size reported for this touch point. It is appended to
            // the message as two extra 4-digit fields.
            TouchPoint tp = e.GetTouchPoint(this);
            item.Device = PointItem.InputDevice.Touch;
            // Each finger's TouchDevice has its own Id, so fingers touching at once keep separate
            // strokes.
            item.DeviceId = e.TouchDevice.Id;
            item.touchSize = new TouchSize(tp.Size.Width, tp.Size.Height);
            item.point = tp.Position;

            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                item.CmdAction = PointItem.CommandAction.Erase;
                EraserPosition(item.point.X, item.point.Y);
            }
            else
            {
                item.CmdAction = PointItem.CommandAction.Down;
            }

            //更新最后一次手势时间
            if (LastMoveTimeDevDict.ContainsKey(e.TouchDevice.Id))
            {
                LastMoveTimeDevDict.Remove(e.TouchDevice.Id);
            }
            LastMoveTimeDevDict.Add(e.TouchDevice.Id, DateTime.Now.Ticks / 10000);

            //更新最后一次手势点
            if (LastMoveItemDevDict.ContainsKey(e.TouchDevice.Id))
            {
                LastMoveItemDevDict.Remove(e.TouchDevice.Id);
            }
            LastMoveItemDevDict.Add(e.TouchDevice.Id, item);

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0:D6}", item.DeviceId));
            sb.Append(string.Format("{0:D4}", (int)item.point.X));
            sb.Append(string.Format("{0:D4}", (int)item.point.Y));

            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                sb.Append("004");
            }
            else
            {
                sb.Append("001");
            }
            sb.Append(Common.GlobalConst.Mac);

            switch (Common.GlobalConst.Color)
            {
                case Common.GlobalConst.ColorEnum.White: sb.Append("1"); break;
                case Common.GlobalConst.ColorEnum.Red: sb.Append("2"); break;
            }
            // Touch messages carry width and height after the colour digit; a 12.6 by 9.1 contact
            // adds "0012" "0009".
            sb.Append(string.Format("{0:D4}", (int)item.touchSize.Width));
            sb.Append(string.Format("{0:D4}", (int)item.touchSize.Height));
             
            item.Color = Common.GlobalConst.Color;

            if (hsMessageClient != null)
            {
                lock (hsMessageClient.msgList)
                {
                    hsMessageClient.msgList.Add(sb.ToString());
                }
            }

            lock (pointList)
            {
                pointList.Add(item);
            }
        }

        private void inkCanvas_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            // Handled here too, so no promoted mouse move draws the same point a second time.
            e.Handled = true;
            PointItem item = new PointItem();
            item.Mac = Common.GlobalConst.Mac;
            TouchPoint tp = e.GetTouchPoint(this);
            item.Device = PointItem.InputDevice.Touch;
            item.DeviceId = e.TouchDevice.Id;
            item.touchSize = new TouchSize(tp.Size.Width, tp.Size.Height);
            item.point = tp.Position;

            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                item.CmdAction = PointItem.CommandAction.Erase;
                // The eraser block follows the finger while erasing.
                EraserPosition(item.point.X, item.point.Y);
            }
            else { 
                item.CmdAction = PointItem.CommandAction.Move;
            }

            //更新最后一次手势时间
            if (LastMoveTimeDevDict.ContainsKey(e.TouchDevice.Id))
            {
                LastMoveTimeDevDict[e.TouchDevice.Id] = DateTime.Now.Ticks / 10000;
            }
            else
            {
                LastMoveTimeDevDict.Add(e.TouchDevice.Id, DateTime.Now.Ticks / 10000);
            }

            //更新最后一次手势点
            if (LastMoveItemDevDict.ContainsKey(e.TouchDevice.Id))
            {
                LastMoveItemDevDict[e.TouchDevice.Id] = item;
            }
            else
            {
                LastMoveItemDevDict.Add(e.TouchDevice.Id, item);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0:D6}", item.DeviceId));
            sb.Append(string.Format("{0:D4}", (int)item.point.X));
            sb.Append(string.Format("{0:D4}", (int)item.point.Y));

            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                sb.Append("004");
            }
            else
            {
                sb.Append("002");
            }
            sb.Append(Common.GlobalConst.Mac);

            switch (Common.GlobalConst.Color)
            {
                case Common.GlobalConst.ColorEnum.White: sb.Append("1"); break;
                case Common.GlobalConst.ColorEnum.Red: sb.Append("2"); break;
            }
            sb.Append(string.Format("{0:D4}", (int)item.touchSize.Width));
            sb.Append(string.Format("{0:D4}", (int)item.touchSize.Height));

            item.Color = Common.GlobalConst.Color;

            if (hsMessageClient != null)
            {
                lock (hsMessageClient.msgList)
                {
                    hsMessageClient.msgList.Add(sb.ToString());
                }
            }
 
            lock (pointList)
            {
                pointList.Add(item);
            }

        }

        private void inkCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            PointItem item = new PointItem();
            item.Mac = Common.GlobalConst.Mac;
            TouchPoint tp = e.GetTouchPoint(this);
            item.touchSize = new TouchSize(tp.Size.Width, tp.Size.Height);
            // ManualUp with touch set appends touchSize to the message, so touchSize is filled
            // before the call.
            item.point = e.GetTouchPoint(this).Position;
            item.DeviceId = e.TouchDevice.Id;

            ManualUp(item, true);
        }

        private void InitInkCanvas()
        {
            // EditingMode None stops both canvases from collecting ink themselves; every stroke on
            // them is added by code.
            inkC.EditingMode = System.Windows.Controls.InkCanvasEditingMode.None;
            tempInkC.EditingMode = System.Windows.Controls.InkCanvasEditingMode.None;

            // A null background keeps each canvas transparent, so inkC shows through tempInkC.
            inkC.Background = null;
            tempInkC.Background = null;

            // The colour set here is not read when strokes are built. Width 3 drives every stroke
            // width computed below.
            defaultDrawingAttributes.Color = System.Windows.Media.Colors.White;
            defaultDrawingAttributes.Width = 3;
            defaultDrawingAttributes.Height = 3;
        }

        private void drawThread()
        {
            while (Common.GlobalConst.runThreadFlag)
            {
                // When the list is empty the thread sleeps 3 ms and checks again.
                if (pointList.Count > 0)
                {
                    List<PointItem> tempList;
                    lock (pointList)
                    {//锁住，把临时列表复制出来，清空
                        // Taking the items out under the lock keeps the handlers blocked only for
                        // the copy, not for the drawing.
                        tempList = new List<PointItem>(pointList.ToArray());
                        pointList.Clear();
                    }
                    // Invoke is synchronous, so the next batch is not taken until this one is
                    // drawn, and in this class the stroke dictionaries are touched only on the UI
                    // thread.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        foreach (PointItem item in tempList)
                        {
                            // Items are applied in queue order; an item with any other action is
                            // skipped.
                            if (item.CmdAction == PointItem.CommandAction.Down)
                            {
                                touchDownPoint(item);
                            }
                            else if (item.CmdAction == PointItem.CommandAction.Move)
                            {
                                touchMovePoint(item);
                            }
                            else if (item.CmdAction == PointItem.CommandAction.Up)
                            {
                                touchUpPoint(item);
                            }
                            else if (item.CmdAction == PointItem.CommandAction.Erase)
                            {
                                eraseByPointFunc(item);
                            }
                        }
                    }));
                }
                else
                {
                    System.Threading.Thread.Sleep(3);//降低cpu占用率
                }
            }
        }

        private void touchDownPoint(PointItem item)
        {
            //如果当前设备已经有笔画了，那么清除
            if (currDevDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
            {
                currDevDict.Remove(item.DeviceId.ToString() + item.Mac);
            }
            //如果当前设备已经有笔画点了，那么清除
            if (currPointDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
            {
                currPointDict.Remove(item.DeviceId.ToString() + item.Mac);
            }
            //如果当前设备已经有临时画图集合了，那么清除
            if (tempStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
            {
                tempStrokeDict.Remove(item.DeviceId.ToString() + item.Mac);
            }
            //开始新的
            currDevDict.Add(item.DeviceId.ToString() + item.Mac, item.point);
            // The down point becomes the first entry of the full point list and also the single
            // point of the first preview stroke.
            currPointDict.Add(item.DeviceId.ToString() + item.Mac, new StylusPointCollection());
            currPointDict[item.DeviceId.ToString() + item.Mac].Add(new StylusPoint(item.point.X, item.point.Y));
            tempStrokeDict.Add(item.DeviceId.ToString() + item.Mac, new StrokeCollection());
            if (currStrokeTypeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
            {
                currStrokeTypeDict.Remove(item.DeviceId.ToString() + item.Mac);
            }
            // MAX marks a stroke with no move yet; the first move switches it to Original.
            currStrokeTypeDict.Add(item.DeviceId.ToString() + item.Mac, MyStroke.USESTROKETYPE.MAX);

            StylusPointCollection spc1 = new StylusPointCollection();
            spc1.Add(new StylusPoint(currDevDict[item.DeviceId.ToString() + item.Mac].X, currDevDict[item.DeviceId.ToString() + item.Mac].Y));
            MyStroke stroke1 = null;
            // Items with a touch size keep it in the stroke's TouchPointList. Items without one,
            // such as those the mouse handlers build, use the plain constructor.
            if (item.touchSize != null)
            {
                List<TouchSize> touchSizeList = new List<TouchSize>();
                touchSizeList.Add(new TouchSize(item.touchSize.Width, item.touchSize.Height));
                stroke1 = new MyStroke(spc1, touchSizeList, StrokeType.Normal);
            }
            else
            {
                stroke1 = new MyStroke(spc1, StrokeType.Normal);
            }
            // Preview nib: with width 3 this gives 3 / 15 * 7 = 1.4 wide by 3 high. The -45 degree
            // tip rotation below slants the ellipse.
            stroke1.DrawingAttributes.Width = defaultDrawingAttributes.Width / 15 * 7;
            stroke1.DrawingAttributes.Height = defaultDrawingAttributes.Width;

            // Any colour other than Red draws white.
            switch (item.Color)
            {
                case Common.GlobalConst.ColorEnum.White:
                default:
                    stroke1.DrawingAttributes.Color = System.Windows.Media.Colors.White;
                    break;
                case Common.GlobalConst.ColorEnum.Red:
                    stroke1.DrawingAttributes.Color = System.Windows.Media.Colors.Red;
                    break;
            }

            stroke1.DrawingAttributes.StylusTip = StylusTip.Ellipse;//设置圆形（默认为方形）
            stroke1.DrawingAttributes.IgnorePressure = true;//忽略压力=使用固定笔迹值
            Matrix matrix = new System.Windows.Media.Matrix();
            matrix.Rotate(-45);
            stroke1.DrawingAttributes.StylusTipTransform = matrix;

            // Already on the UI thread by way of drawThread, so this runs inline.
            tempInkC.Dispatcher.Invoke(new Action(() =>
            {
                tempInkC.Strokes.Add(stroke1);

                // Remove then add replaces a stroke left by a down that never lifted.
                if (currStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    currStrokeDict.Remove(item.DeviceId.ToString() + item.Mac);
                }
                if (!currStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    currStrokeDict.Add(item.DeviceId.ToString() + item.Mac, stroke1);
                }

                if (currTouchPoint.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    currTouchPoint.Remove(item.DeviceId.ToString() + item.Mac);
                }

                // Only items with a touch size get an entry here; touchMovePoint reads this map
                // only for items that carry a touch size.
                if (!currTouchPoint.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    if (item.touchSize != null)
                    {
                        List<TouchSize> touchSizeList = new List<TouchSize>();
                        touchSizeList.Add(new TouchSize(item.touchSize.Width, item.touchSize.Height));
                        MyStroke stroke = new MyStroke(spc1, touchSizeList, StrokeType.Normal);
                        currTouchPoint.Add(item.DeviceId.ToString() + item.Mac, stroke);
                    }
                }
                // Recorded so that touchUpPoint can remove every preview of this gesture at once.
                tempStrokeDict[item.DeviceId.ToString() + item.Mac].Add(stroke1);
            }));
        }

        private void touchMovePoint(PointItem item)
        {
            // A move is drawn only after a down has set the current stroke. Moves without one, or
            // after a lift, are dropped.
            if (currStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
            {
                // Missing entries are recreated so that the lookups below do not throw.
                if (!currDevDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    currDevDict.Add(item.DeviceId.ToString() + item.Mac, item.point);
                }

                if (!currPointDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    currPointDict.Add(item.DeviceId.ToString() + item.Mac, new StylusPointCollection());
                }

                if (!tempStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    tempStrokeDict.Add(item.DeviceId.ToString() + item.Mac, new StrokeCollection());
                }

                // point0 becomes the previous point and the stored point becomes this one, even
                // when this move is skipped below.
                point0 = currDevDict[item.DeviceId.ToString() + item.Mac];
                currDevDict[item.DeviceId.ToString() + item.Mac] = item.point;
                // A move of exactly one unit up or down in Y with no change in X is skipped. From
                // (10, 20), a move to (10, 21) adds nothing, while (10, 22) or (11, 21) is drawn.
                if (Math.Abs(point0.X - currDevDict[item.DeviceId.ToString() + item.Mac].X) == 0 && Math.Abs(point0.Y - currDevDict[item.DeviceId.ToString() + item.Mac].Y) == 1)
                {
                    return;
                }
                //添加到点列
                if (currPointDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    // Full-resolution point list for the finished stroke, kept apart from the
                    // preview segments below.
                    currPointDict[item.DeviceId.ToString() + item.Mac].Add(new StylusPoint(item.point.X, item.point.Y));
                }
                if (!currStrokeTypeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                {
                    currStrokeTypeDict.Add(item.DeviceId.ToString() + item.Mac, MyStroke.USESTROKETYPE.MAX);
                }
                // The touch size goes both to the current preview stroke, whose list supplies the
                // previous size when a segment starts, and to the gesture-wide list used on lift.
                if (item.touchSize != null)
                {
                    TouchSize touchSize = new TouchSize(item.touchSize.Width, item.touchSize.Height);
                    currStrokeDict[item.DeviceId.ToString() + item.Mac].TouchPointList.Add(touchSize);
                    currTouchPoint[item.DeviceId.ToString() + item.Mac].TouchPointList.Add(touchSize);
                }
                // Set on every processed move, so the Original check below always holds and each
                // growing stroke switches to the original style.
                currStrokeTypeDict[item.DeviceId.ToString() + item.Mac] = MyStroke.USESTROKETYPE.Original;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // A preview stroke grows to 14 points, then the next move starts a new
                    // one-point segment. After the down and 13 moves, stroke1 has 14 points, so
                    // move 14 appends a 15th and builds tempStroke from the last two points.
                    // tempStroke then becomes the stroke that the next 13 moves extend.
                    if (currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints.Count > 13)
                    {
                        currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints.Add((new StylusPoint(item.point.X, item.point.Y)));

                        // count indexes the point just added and count - 1 the one before it; both
                        // points are passed as useList to the new segment.
                        int count = currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints.Count() - 1;
                        System.Windows.Point[] useList = new Point[2];
                        useList[0].X = currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints[count].X;
                        useList[1].X = currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints[count - 1].X;
                        useList[0].Y = currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints[count].Y;
                        useList[1].Y = currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints[count - 1].Y;
                        StylusPointCollection tempStpc = new StylusPointCollection();
                        tempStpc.Add(new StylusPoint(item.point.X, item.point.Y));

                        MyStroke tempStroke;
                        if (item.touchSize != null)
                        {
                            TouchSize touchSize = new TouchSize(item.touchSize.Width, item.touchSize.Height);
                            // The previous touch size is read from the old stroke's TouchPointList
                            // at index count - 1.
                            tempStroke = new MyStroke(tempStpc, touchSize,
                                currStrokeDict[item.DeviceId.ToString() + item.Mac].TouchPointList[count - 1], useList, StrokeType.Normal, currStrokeTypeDict[item.DeviceId.ToString() + item.Mac]);
                        }
                        else
                        {
                            tempStroke = new MyStroke(tempStpc, useList, StrokeType.Normal, currStrokeTypeDict[item.DeviceId.ToString() + item.Mac]);
                        }
                        tempStroke.DrawingAttributes.Width = defaultDrawingAttributes.Width / 15 * 7;
                        tempStroke.DrawingAttributes.Height = defaultDrawingAttributes.Width;

                        switch(item.Color)
                        {
                            case Common.GlobalConst.ColorEnum.White:
                            default:
                            tempStroke.DrawingAttributes.Color = System.Windows.Media.Colors.White;
                            break;
                            case Common.GlobalConst.ColorEnum.Red:
                                tempStroke.DrawingAttributes.Color = System.Windows.Media.Colors.Red;
                                break;
                        }
                        tempStroke.DrawingAttributes.StylusTip = StylusTip.Ellipse;
                        tempStroke.DrawingAttributes.IgnorePressure = true;

                        Matrix matrix = new System.Windows.Media.Matrix();
                        matrix.Rotate(-45);
                        tempStroke.DrawingAttributes.StylusTipTransform = matrix;

                        // The new segment becomes the current stroke; the old one stays on
                        // tempInkC as part of the preview.
                        if (currStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                        {
                            currStrokeDict.Remove(item.DeviceId.ToString() + item.Mac);
                        }
                        if (!currStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                        {
                            currStrokeDict.Add(item.DeviceId.ToString() + item.Mac, tempStroke);
                        }
                        tempStrokeDict[item.DeviceId.ToString() + item.Mac].Add(tempStroke);
                        tempInkC.Strokes.Add(tempStroke);
                    }
                    else
                    {
                        // With width 3 the growing stroke is drawn 3 / 1.5 = 2 wide and flagged to
                        // use the original style.
                        if (currStrokeTypeDict[item.DeviceId.ToString() + item.Mac] == MyStroke.USESTROKETYPE.Original)
                        {
                            currStrokeDict[item.DeviceId.ToString() + item.Mac].useOriginalFlag = true;
                            currStrokeDict[item.DeviceId.ToString() + item.Mac].DrawingAttributes.Width = defaultDrawingAttributes.Width / widthPercentage;
                        }
                        currStrokeDict[item.DeviceId.ToString() + item.Mac].StylusPoints.Add(new StylusPoint(item.point.X, item.point.Y));
                    }
                }));
            }
        }

        private void touchUpPoint(PointItem item)
        {
            // A lift with no earlier down finds no point list and does nothing further.
            if (currDevDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
            {
                currDevDict.Remove(item.DeviceId.ToString() + item.Mac);
            }
            if (currPointDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
            {
                if (currPointDict[item.DeviceId.ToString() + item.Mac].Count > 0)
                {//必须有点，才放原件
                    MyStroke stroke;
                    // Touch gestures build the finished stroke with the gesture-wide touch sizes;
                    // other gestures use points alone. Both constructors get width 3 / 1.5 / ratio
                    // = 2 and height 3.
                    if (currStrokeDict[item.DeviceId.ToString() + item.Mac].TouchPointList.Count > 0)
                    {
                        stroke = new MyStroke(currPointDict[item.DeviceId.ToString() + item.Mac],
                            currTouchPoint[item.DeviceId.ToString() + item.Mac].TouchPointList,
                            defaultDrawingAttributes.Width / widthPercentage / ratio, defaultDrawingAttributes.Width, StrokeType.Normal, true);
                    }
                    else
                    {
                        stroke = new MyStroke(currPointDict[item.DeviceId.ToString() + item.Mac],
                            defaultDrawingAttributes.Width / widthPercentage / ratio, defaultDrawingAttributes.Width, StrokeType.Normal, true);
                    }


                    stroke.DrawingAttributes.StylusTip = StylusTip.Ellipse;
                    // Width is then set to 3 / 15 * 10 = 2 and height to 3, whatever the
                    // constructor used.
                    stroke.DrawingAttributes.Width = defaultDrawingAttributes.Width / 15 * 10;
                    stroke.DrawingAttributes.Height = defaultDrawingAttributes.Width;
                    switch (item.Color)
                    {
                        case Common.GlobalConst.ColorEnum.White:
                        default:
                            stroke.DrawingAttributes.Color = System.Windows.Media.Colors.White;
                            break;
                        case Common.GlobalConst.ColorEnum.Red:
                            stroke.DrawingAttributes.Color = System.Windows.Media.Colors.Red;
                            break;
                    }
                    stroke.DrawingAttributes.StylusTip = StylusTip.Ellipse;
                    stroke.DrawingAttributes.IgnorePressure = true;

                    Matrix matrix = new System.Windows.Media.Matrix();
                    matrix.Rotate(-45);
                    stroke.DrawingAttributes.StylusTipTransform = matrix;

                    // The finished stroke goes onto inkC before the previews are taken off
                    // tempInkC.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        inkC.Strokes.Add(stroke);
                        if (tempStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac) && tempInkC.Strokes.Count > 0)
                        {
                            try
                            {
                                tempInkC.Strokes.Remove(tempStrokeDict[item.DeviceId.ToString() + item.Mac]);
                                // Clearing the list means none of these previews remain tracked
                                // for the device's next down.
                                tempStrokeDict[item.DeviceId.ToString() + item.Mac].Clear();
                            }
                            catch (Exception )
                            {
                            }
                        }
                        if (currStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                        {
                            currStrokeDict.Remove(item.DeviceId.ToString() + item.Mac);
                        }
                        if (currTouchPoint.ContainsKey(item.DeviceId.ToString() + item.Mac))
                        {
                            currTouchPoint.Remove(item.DeviceId.ToString() + item.Mac);
                        }

                    }));
                    // State is dropped only when the gesture had points; touchDownPoint creates it
                    // again on the next down.
                    if (currPointDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                    {
                        currPointDict.Remove(item.DeviceId.ToString() + item.Mac);
                    }
                    if (tempStrokeDict.ContainsKey(item.DeviceId.ToString() + item.Mac))
                    {
                        tempStrokeDict.Remove(item.DeviceId.ToString() + item.Mac);
                    }
                }
            }
        }

        private void ManualUp(PointItem item, Boolean touch)
        {
            // Shared path for real lifts and for lifts made up by the tick handler. It first stops
            // watchdog tracking for the device.
            if (LastMoveTimeDevDict.ContainsKey(item.DeviceId))
            {
                LastMoveTimeDevDict.Remove(item.DeviceId);
            }
            if (LastMoveItemDevDict.ContainsKey(item.DeviceId))
            {
                LastMoveItemDevDict.Remove(item.DeviceId);
            }

            // Mouse and touches share this map, so one finger still down keeps the timer running.
            if (LastMoveTimeDevDict.Count == 0)
            {
                ResetParaAfterOverTimer.Stop();
            }

            // In eraser mode the lift is one more Erase at the lift point, so no stroke is
            // finished.
            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                item.CmdAction = PointItem.CommandAction.Erase;
                EraserPosition(item.point.X, item.point.Y);
            }
            else {
                item.CmdAction = PointItem.CommandAction.Up;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0:D6}", item.DeviceId));
            sb.Append(string.Format("{0:D4}", (int)item.point.X));
            sb.Append(string.Format("{0:D4}", (int)item.point.Y));

            if (Common.GlobalConst.editMode == Common.GlobalConst.EditMode.Eraser)
            {
                sb.Append("004");
            }
            else
            {
                sb.Append("003");
            }
            sb.Append(Common.GlobalConst.Mac);

            switch (Common.GlobalConst.Color)
            {
                case Common.GlobalConst.ColorEnum.White:
                    sb.Append("1");
                    break;
                case Common.GlobalConst.ColorEnum.Red:
                    sb.Append("2");
                    break;
            }

            // Touch lifts append touchSize, so any PointItem passed with touch set must carry one.
            if (touch)
            {
                sb.Append(string.Format("{0:D4}", (int)item.touchSize.Width));
                sb.Append(string.Format("{0:D4}", (int)item.touchSize.Height));
            }

            item.Color = Common.GlobalConst.Color;

            if (hsMessageClient != null)
            {
                lock (hsMessageClient.msgList)
                {
                    hsMessageClient.msgList.Add(sb.ToString());
                }
            }

            lock (pointList)
            {
                // The item passed in is queued as is. From the tick handler it is the stored last
                // item, whose action was rewritten just above.
                pointList.Add(item);
            }
        }

        /// <summary>
        /// Makes up a lift for every device whose last down or move is 300 ms or more old. For
        /// example, a move at 1000 ms with a tick at 1320 ms triggers a lift at the last known
        /// point. The mouse is not lifted while its left button is still held.
        /// </summary>
        private void ResetParaAfterOverTimer_Tick(object sender, EventArgs e)
        {

            //超时计算
            Int64 CurTime = DateTime.Now.Ticks / 10000;
            Dictionary<int, long> tempList;//创建副本防止报错
            lock (LastMoveTimeDevDict)
            {
                if (LastMoveTimeDevDict.Count > 0)
                {//复制一份集合超时的
                    // ManualUp removes entries from LastMoveTimeDevDict during the loop, so the
                    // loop walks a copy.
                    tempList = new Dictionary<int, Int64>(LastMoveTimeDevDict);
                }
                else { 
                    // Nothing is left to watch, so the timer stays stopped until the next down.
                    ResetParaAfterOverTimer.Stop();
                    return;//字典为空，还停止个啥，直接等下一次就可
                }
                //超时处理
                foreach (KeyValuePair<Int32, Int64> kvp in tempList)
                {
                    // A device is lifted only after 300 ms of silence. With 100 ms ticks, the lift
                    // comes between 300 and about 400 ms after its last event.
                    if (CurTime - kvp.Value < 300 || (kvp.Key == mouseId && Mouse.LeftButton == MouseButtonState.Pressed))
                    {//时间小于此时间就跳过，时间为经验时间，不好估计。
                        continue;
                    }
                    if (LastMoveItemDevDict.ContainsKey(kvp.Key))
                    {//取到最后一次点，处理抬笔
                        // Lifts for the mouse id go out without a touch size. Every other id is
                        // handled as touch, so its stored item must carry touchSize.
                        if (LastMoveItemDevDict[kvp.Key].DeviceId == mouseId)
                        {
                            ManualUp(LastMoveItemDevDict[kvp.Key], false);
                        }
                        else
                        {
                            ManualUp(LastMoveItemDevDict[kvp.Key], true);
                        }
                        
                        // The made-up lift is written to the log at key-operation level.
                        Common.GlobalConst.SAGER_REC_LOG("手动up", Common.GlobalConst.DebugLevelType.KEYOPERATION);
                    }
                }
            }
        }
    }
}
