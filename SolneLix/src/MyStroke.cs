/*
 * Renders ink strokes either as a filled outline or as a smoothed centre line. For the outline,
 * addPoints turns each stylus segment into one offset point on each side of its end point. It
 * pushes one side onto the front of tempPoints and the other onto the back, so reading the list in
 * order walks down one edge and back up the other. FormPath turns that list into one closed figure
 * of quadratic Bezier segments in pg, and DrawCore fills it. Touch variants size the offsets from
 * TouchPointList entries, which must line up by index with StylusPoints; the others use
 * DrawingAttributes.Width, and LastPoint, LastAngle and the direction flags carry state from one
 * addPoints call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace SolneLix
{
    /// <summary>
    /// DrawCore picks outline or centre-line rendering from currStrokeType and useOriginalFlag,
    /// while the constructors decide whether offsets are built up front or left to the first
    /// render.
    /// </summary>
    public class MyStroke : Stroke
    {
        public double PointDistance;

        /// <summary>
        /// Filled makes the lastPoints constructors prepend lastPoints[1] as the first stylus
        /// point, joining the new stroke onto that point; Original leaves the points as passed.
        /// </summary>
        public enum USESTROKETYPE : int
        {
            Original = 0,
            Filled = 1,
            MAX = 2
        }

        /// <summary>
        /// DrawCore draws the filled outline only when this holds the enum's zero value and
        /// useOriginalFlag is false; any other combination gives the centre-line rendering.
        /// </summary>
        public StrokeType currStrokeType;
        public Color currStrokeColor;

        /// <summary>
        /// Divisor for touch contact sizes, shared by every stroke since it is static: a contact 18
        /// wide gives an offset of 18 / 18 = 1 in addPoints and a dot radius of 2 in DrawCore.
        /// </summary>
        public static int ratio = 18;

        /// <summary>
        /// Returns two points mirrored through P2, each Distance1 away from it. It takes the point
        /// B on the line from P2 toward P1 at that distance and rotates it about P2 by half the
        /// angle P1-P2-P3, with the turning sense from calculateClockWise. Width and height act as
        /// the semi-axes of an ellipse whose radius across the P1-P2 direction gives the base
        /// distance. The local ratio declared inside hides the static field of the same name.
        /// </summary>
        public Point[] calculateXYDdistance(Point P1, Point P2, Point P3, double width, double height)
        {
            // Only magnitudes are kept here; which side each result lands on is decided later by
            // the rotation sense.
            double deltaX = Math.Abs(P1.X - P2.X);
            double deltaY = Math.Abs(P1.Y - P2.Y);
            double Distance, Distance1;
            // When deltaY is zero this becomes infinity (or NaN when deltaX is also zero), so the
            // formulas below divide by its square, and a zero deltaX is checked separately.
            double ratio = deltaX / deltaY;
            // Distance1, set below, scales Distance by how the segment length L compares with the
            // diagonal sqrt(width² + height²): with width 3 and height 4 (diagonal 5), L = 10
            // gives 1 + 10 / 25 = 1.4 times Distance, L = 2.5 gives 1 - 2.5 / 25 = 0.9 times, and
            // L exactly 5 leaves it unchanged.
            double deltaX_result, deltaY_result;
            Point p0 = new Point();
            Point p1 = new Point();
            Point[] resultP = new Point[2];
            Point B = new Point();
            // With ratio zero, 1 / (ratio * ratio) is infinite in the general formula, so this
            // case takes a fixed distance instead.
            if (deltaX == 0.0)
            {
                Distance = 2 * width;//直接返回按width算的distance，避免Distance=0的情况，否则会出现正切值不正确。
            }
            else
            {
                // Simplifies to width * height / sqrt(width² cos² + height² sin²) of the segment
                // angle, the ellipse radius measured across the segment. Example: width 4, height
                // 2 and a horizontal segment make ratio infinite and 1 / (ratio * ratio) zero, so
                // Distance = 8 * sqrt(1 / 16) = 2, the height.
                Distance = (width * height) * Math.Sqrt((1 / (ratio * ratio) + 1) / (width * width + height * height / (ratio * ratio)));//根据方向生成正切点
            }

            //根据点的密集度调整点的偏移量
            if (Math.Sqrt((deltaX * deltaX + deltaY * deltaY) / (width * width + height * height)) > 1.0)
                Distance1 = (1 + (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) / (Math.Sqrt(width * width + height * height) + 20))) * Distance;
            else if (Math.Sqrt((deltaX * deltaX + deltaY * deltaY) / (width * width + height * height)) < 1.0)
                Distance1 = (1 - (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) / (Math.Sqrt(width * width + height * height) + 20))) * Distance;
            else
                Distance1 = Distance;

            //根据插值方向计算插值的X和Y轴坐标，为的是后面计算法向量
            deltaX_result = Distance1 / Math.Sqrt(1 + ratio * ratio);
            // Together with the line above this splits Distance1 along the two axes so that
            // sqrt(deltaX_result² + deltaY_result²) equals Distance1, which puts B on the line
            // from P2 toward P1 at exactly that distance from P2.
            deltaY_result = Distance1 / Math.Sqrt(1 / (ratio * ratio) + 1);

            //这两个点是为了计算法向量的
            B.X = (P2.X + (P1.X - P2.X) * (Math.Sqrt(deltaX_result * deltaX_result + deltaY_result * deltaY_result)) / ((Math.Sqrt((P2.X - P1.X) * (P2.X - P1.X) + (P2.Y - P1.Y) * (P2.Y - P1.Y)))));
            B.Y = ((P2.Y + (P1.Y - P2.Y) * (Math.Sqrt(deltaX_result * deltaX_result + deltaY_result * deltaY_result)) / ((Math.Sqrt((P2.X - P1.X) * (P2.X - P1.X) + (P2.Y - P1.Y) * (P2.Y - P1.Y))))));
            // a, b and c feed the law of cosines below; a repeated point makes a or b zero and the
            // cosine NaN.
            double   a = Math.Sqrt((P1.X - P2.X) * (P1.X - P2.X) + (P1.Y - P2.Y) * (P1.Y - P2.Y)); //P1P2线段长度
            double   b = Math.Sqrt((P3.X - P2.X) * (P3.X - P2.X) + (P3.Y - P2.Y) * (P3.Y - P2.Y)); //P2P3线段长度
            double   c = Math.Sqrt((P1.X - P3.X) * (P1.X - P3.X) + (P1.Y - P3.Y) * (P1.Y - P3.Y)); //P1P3线段长度
            //计算P1P2线段和P2P3线段之间的夹角的COS值
            double PP2P1_Cosvalue = (a * a + b * b - c * c) / (2 * a * b);
            //arccos函数计算角度
            double PP2P1_angle = Math.Acos(PP2P1_Cosvalue);
            //提取角P12P3的一半角度的COS和SIN值
            double localcos = Math.Cos(PP2P1_angle / 2);
            // Half-angle cosine and sine drive a plane rotation of B about P2 by half the angle at
            // P2.
            double localsin = Math.Sin(PP2P1_angle / 2);
            //calculateClockWise是计算P1P2P3旋转顺序的
            bool clockwise = calculateClockWise(P1, P2, P3);
            //calculateClockWise用来判断顺时针还是逆时针方向
            if (clockwise == true)
            {
                // Rotation of the vector from P2 to B, with its Y part taken as P2 - B; the other
                // branch swaps the signs so it turns the opposite way.
                p0.X = P2.X + (B.X - P2.X) * localcos + (P2.Y - B.Y) * localsin;
                p0.Y = P2.Y + ((B.X - P2.X) * localsin - (P2.Y - B.Y) * localcos);
            }
            else
            {
                p0.X = P2.X + ((B.X - P2.X) * localcos - (P2.Y - B.Y) * localsin);
                p0.Y = (P2.Y - (B.X - P2.X) * localsin - (P2.Y - B.Y) * localcos);
            }
            // p1 is p0 reflected through P2, so the pair sits on opposite sides of P2 at equal
            // distance.
            p1.X = 2 * P2.X - p0.X;//计算加减后的P2点的X值
            p1.Y = 2 * P2.Y - p0.Y;//计算加减后的P2点的Y值
            resultP[0] = p0;//取出数组中的法向量
            resultP[1] = p1;//取出数组中的法向量
            return resultP;
        }

        /// <summary>
        /// Returns true for four ordered layouts, each with P2 extreme on one axis against both
        /// neighbours while the other axis runs monotonically through P1, P2, P3. Example: P1 (0,
        /// 0), P2 (5, 5), P3 (10, 0) match the first test. Every other layout returns false.
        /// </summary>
        private bool calculateClockWise(Point P1, Point P2, Point P3)
        {
            double P1x = P1.X;
            double P2x = P2.X;
            double P3x = P3.X;
            double P1y = P1.Y;
            double P2y = P2.Y;
            double P3y = P3.Y;
            if ((P2y >= P1y && P2y >= P3y && P3x >= P2x && P2x >= P1x) || 
                 (P1x >= P2x && P3x >= P2x && P3y >= P2y && P2y >= P1y) || 
                 (P1y >= P2y && P3y >= P2y && P1x >= P2x && P2x >= P3x) || 
                 (P2x >= P1x && P2x >= P3x && P1y >= P2y && P2y >= P3y))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// LastPoint[0]: 最后一个点， LastPoint[1]: 倒数第二个点
        /// </summary>
        public Point[] LastPoint = new Point[2];
        /// <summary>
        /// 最后一笔倾斜角
        /// </summary>
        public double LastAngle = (0xffffffff);
        /// <summary>
        /// 0: 正方向， 1: 反方向
        /// 值方向和坐标轴方向相同时，值为0，不同时为1。
        /// </summary>
        public int LastDirX = 0;
        /// <summary>
        /// 0: 正方向， 1: 反方向
        /// </summary>
        public int LastDirY = 1;
        /// <summary>
        ///如果StylusPoints已经拥有多于1的点数，则每次会计算本次点的上下两个插值点，并在合适的时候存储到临时点集中。
        ///如果本参数为false，指插值点不计算，不会生成临时点集，为true指插值点计算，生成临时点集。此参数由外部调用方设置
        ///主要是在释放鼠标时，要求不再加点的情况下设置为false.更直接的理解就是，释放鼠标时设置为false, 非释放鼠标时设置为true
        /// </summary>
        public bool AddPointFlag = true;
        /// <summary>
        /// 原StylusPoints的点数小于等于1时，此参数为true
        /// </summary>
        private bool AddOnePointFlag = false;
        /// <summary>
        /// 插值计算过程中产生的，存放插值点的集合
        /// </summary>
        public List<Point> tempPoints = new List<Point>();
        /// <summary>
        /// 触摸点集合
        /// </summary>
        public List<TouchSize> TouchPointList = new List<TouchSize>();
        public double[] PointAngle = new double[2];
        /// <summary>
        /// 记录插值点坐标的集合
        /// </summary>
        private PathGeometry pg = new PathGeometry();
        /// <summary>
        /// 第一次产生临时点集时插值第一个点的标志，为true时需要插值
        /// </summary>
        public bool InsertFirstPointFlag = false;
        /// <summary>
        /// None of the constructors sets this false, so DrawCore keeps the centre-line rendering
        /// until a caller clears it.
        /// </summary>
        public bool useOriginalFlag = true;
        /// <summary>
        /// 目前禁用，不再初始化
        /// </summary>
        private Pen pen = null;
        /// <summary>
        /// Cursor for FormPath's walk over tempPoints; each FormPath call resets it to 0 before
        /// use.
        /// </summary>
        private int currIdx = 0;

        /// <summary>
        /// Builds the whole outline at construction from the given points and width;
        /// addLastPointFlag also adds the narrowed end made by AddTheLastPoint.
        /// </summary>
        public MyStroke(StylusPointCollection pts, double width, double height, StrokeType strokeType, bool addLastPointFlag) : base(pts)
        {
            StylusPoints = pts;
            DrawingAttributes.Width = width;
            DrawingAttributes.Height = height;
            currStrokeType = strokeType;
            // Needs at least two points and a width of at least 1. Otherwise AddPointFlag false
            // and AddOnePointFlag true leave the offsets to FormPath calls from DrawCore, which
            // draws a dot when only one point exists.
            if ((StylusPoints.Count() > 1) && (width >= 1.0))
            {
                // Makes the first addPoints call also add the start offsets; addPoints clears the
                // flag again.
                InsertFirstPointFlag = true;
                // Kept true so FormPath below does not append the final offsets a second time.
                AddPointFlag = true;
                Point lastPoint = (Point) StylusPoints[0];
                for (int i = 1; i < StylusPoints.Count(); i++)
                {
                    addPoints((Point)StylusPoints[i], lastPoint, ref tempPoints);
                    lastPoint = (Point)StylusPoints[i];
                }
                if (addLastPointFlag)
                {
                    // Must follow the loop because it relies on LastAngle and the direction flags
                    // left by the final addPoints call. FormPath's reCalculateTempoints keeps
                    // tempPoints, and so this narrowed end, only with more than three stylus
                    // points whose first offsets are still present.
                    AddTheLastPoint();
                }
                // Both arguments are the last stylus point here; with AddPointFlag true FormPath
                // skips its own addPoints and only builds pg.
                FormPath(LastPoint[0], lastPoint);
            }
            else
            {
                AddPointFlag = false;
                AddOnePointFlag = true;
            }
        }

        /// <summary>
        /// Touch variant: tpList gives each stylus point's contact size and is read at the same
        /// indices, so it must have at least as many entries as pts.
        /// </summary>
        public MyStroke(StylusPointCollection pts, List<TouchSize> tpList, double width, double height, StrokeType strokeType, bool addLastPointFlag)
            : base(pts)
        {
            Point prePoint1=new Point(), currPoint=new Point();
            StylusPoints = pts;
            DrawingAttributes.Width =width;
            DrawingAttributes.Height = height;
            currStrokeType = strokeType;
            TouchPointList = tpList;
            if ((StylusPoints.Count() > 1) && (width >= 1.0))
            {
                InsertFirstPointFlag = true;
                AddPointFlag = true;
                Point preStylusPoint = (Point)StylusPoints[0];
                for (int i = 1; i < StylusPoints.Count(); i++)
                {
                    currPoint = (Point)StylusPoints[i];
                    preStylusPoint = (Point)StylusPoints[i - 1];
                    // prePoint1 stays at the origin for the first segment; addPoints reads it only
                    // once three stylus points and four offsets exist.
                    if (i >= 2)
                        prePoint1 = (Point)StylusPoints[i - 2];
                    addPoints(tpList[i], tpList[i - 1], currPoint, preStylusPoint, prePoint1, ref tempPoints);
                }
                // preStylusPoint holds the second-to-last stylus point after the loop. With
                // AddPointFlag true this call appends nothing, and reCalculateTempoints takes its
                // touch branch because TouchPointList is filled.
                FormPath(LastPoint[0], preStylusPoint);
            }
            else
            {
                AddPointFlag = false;
                AddOnePointFlag = true;
            }
        }

        /// <summary>
        /// Leaves tempPoints empty and AddPointFlag false, so any outline is built later in
        /// DrawCore from the last two points.
        /// </summary>
        public MyStroke(StylusPointCollection pts, StrokeType strokeType): base(pts)
        {
            StylusPoints = pts;
            AddPointFlag = false;
            currStrokeType = strokeType;
            useOriginalFlag = true;
        }

        /// <summary>
        /// Touch counterpart of the constructor above: offsets are built later in DrawCore, sized
        /// from touchPointList.
        /// </summary>
        public MyStroke(StylusPointCollection pts, List<TouchSize> touchPointList, StrokeType strokeType)
            : base(pts)
        {
            StylusPoints = pts;
            TouchPointList = touchPointList;
            AddPointFlag = false;
            currStrokeType = strokeType;
        }

        /// <summary>
        /// With Filled, lastPoints[1] becomes the new first stylus point, so lastPoints needs two
        /// entries; currStrokeType is set only in that branch and otherwise keeps its default.
        /// </summary>
        public MyStroke(StylusPointCollection pts, Point[] lastPoints, StrokeType strokeType, USESTROKETYPE usestrokeType) : base(pts)
        {
            StylusPoints = pts;
            if (usestrokeType == USESTROKETYPE.Filled)
            {
                StylusPoint p = new StylusPoint();
                p.X = lastPoints[1].X;
                p.Y = lastPoints[1].Y;
                currStrokeType = strokeType;
                StylusPoints.Insert(0, p);
            }
            AddPointFlag = false;
        }

        /// <summary>
        /// tp becomes the first TouchPointList entry, and with Filled lastTp is put before it, so
        /// contact sizes stay aligned by index with the stylus point inserted at the front.
        /// </summary>
        public MyStroke(StylusPointCollection pts, TouchSize tp, TouchSize lastTp, Point[] lastPoints, StrokeType strokeType, USESTROKETYPE usestrokeType)
            : base(pts)
        {
            StylusPoints = pts;
            TouchPointList.Add(tp);
            if (usestrokeType == USESTROKETYPE.Filled)
            {
                TouchPointList.Insert(0, lastTp);
                StylusPoint p = new StylusPoint();
                p.X = lastPoints[1].X;
                p.Y = lastPoints[1].Y;
                currStrokeType = strokeType;
                StylusPoints.Insert(0, p);
            }
            AddPointFlag = false;
        }

        /// <summary>
        /// Replaces the newest pair of offsets, the first and last entries of tempPoints, with
        /// points halfway toward a tip one full width past LastPoint[0] along LastAngle, narrowing
        /// the end. Example: width 10 and a rightward horizontal last segment ending at (100, 50)
        /// leave First (100, 55) and Last (100, 45); the tip is (110, 50), so (105, 52.5) goes to
        /// the front and (105, 47.5) to the back. With two or fewer entries nothing changes.
        /// </summary>
        public void AddTheLastPoint()
        {
            if (tempPoints.Count() <= 2)
                return;
            Point First = tempPoints.First();
            Point Last = tempPoints.Last();
            tempPoints.Remove(tempPoints.First());
            tempPoints.Remove(tempPoints.Last());
            Point p = new Point();
            Point Insertp = new Point(), Addp = new Point();

            // Only the Point overload of addPoints sets LastAngle and the direction flags, so the
            // tip follows the last segment built with that overload.
            double deltaX = DrawingAttributes.Width * Math.Cos(LastAngle);
            double deltaY = DrawingAttributes.Width * Math.Sin(LastAngle);
            // LastDirX and LastDirY restore the signs that calculateAngle drops: 1 means the last
            // segment ran toward smaller X or smaller Y.
            if (LastDirX == 0)
            {
                p.X = LastPoint[0].X + deltaX;
            }
            else
            {
                p.X = LastPoint[0].X - deltaX;
            }
            if (LastDirY == 0)
            {
                p.Y = LastPoint[0].Y + deltaY;
            }
            else
            {
                p.Y = LastPoint[0].Y - deltaY;
            }

            Insertp.X = (p.X + First.X) / 2;            
            Addp.X = (p.X + Last.X) / 2;
            Insertp.Y = (p.Y + First.Y) / 2;
            Addp.Y = (p.Y + Last.Y) / 2;

            tempPoints.Insert(0, Insertp);
            tempPoints.Add(Addp);
        }

        /// <summary>
        /// Makes sure tempPoints covers the whole stroke before FormPath draws it. With more than
        /// three stylus points it rebuilds the first two segments into a scratch list and keeps
        /// tempPoints if those entries are already in it; otherwise, and always with three or fewer
        /// points, tempPoints is cleared and rebuilt from every segment. The touch overload is used
        /// whenever TouchPointList has entries.
        /// </summary>
        private void reCalculateTempoints()
        {
            if (StylusPoints.Count > 3)
            {
                // Set so the scratch pass also produces the start offsets that the comparison
                // below looks for.
                InsertFirstPointFlag = true;
                List<Point> pList = new List<Point>();
                // addPoints also moves LastPoint, LastAngle and the direction flags, so the
                // comparison pass below gives them back afterwards.
                Point[] lastPointBak = (Point[])LastPoint.Clone();
                double lastAngleBak = LastAngle;
                int lastDirXBak = LastDirX, lastDirYBak = LastDirY;
                if (TouchPointList.Count > 0)
                {
                    Point prePoint1 = new Point();
                    Point prePoint = new Point(), currPoint = new Point();
                    // Only segments 1 and 2, enough to produce the three entries compared below.
                    for (int i = 1; i < 3; i++)
                    {
                        currPoint = (Point)StylusPoints[i];
                        prePoint = (Point)StylusPoints[i - 1];
                        if (i >= 2)
                            prePoint1 = (Point)StylusPoints[i - 2];
                        addPoints(TouchPointList[i], TouchPointList[i - 1], currPoint, prePoint, prePoint1, ref pList);
                    }
                }
                else
                {
                    Point lastPoint = (Point)StylusPoints[0];
                    for (int i = 1; i < 3; i++)
                    {
                        addPoints((Point)StylusPoints[i], lastPoint, ref pList);
                        lastPoint = (Point)StylusPoints[i];
                    }
                }
                // Puts back the tracking state saved above, so it still describes the stroke's
                // real last segment.
                LastPoint = lastPointBak;
                LastAngle = lastAngleBak;
                LastDirX = lastDirXBak;
                LastDirY = lastDirYBak;
                // For the first two segments pList holds 2 start points plus 2 per segment, so its
                // first three entries are compared. A shorter tempPoints, such as the last offsets
                // alone, lacks them and is rebuilt.
                if (pList.Count > 2)
                {
                    if (!(tempPoints.Contains(pList[0]) && tempPoints.Contains(pList[1]) && tempPoints.Contains(pList[2])))
                    {
                        tempPoints.Clear();
                        // The full rebuild also needs the start offsets, and the scratch pass has
                        // already cleared the flag, so it is raised again.
                        InsertFirstPointFlag = true;
                        if (TouchPointList.Count > 0)
                        {
                            Point prePoint1 = new Point();
                            Point prePoint = new Point(), currPoint = new Point();
                            int sCount = StylusPoints.Count();
                            for (int i = 1; i < sCount; i++)
                            {
                               currPoint = (Point)StylusPoints[i];
                               prePoint = (Point)StylusPoints[i - 1];
                               if (i >= 2)
                                    prePoint1 = (Point)StylusPoints[i - 2];
                                addPoints(TouchPointList[i], TouchPointList[i - 1], currPoint, prePoint, prePoint1, ref tempPoints);
                            }
                        }
                        else
                        {
                            Point lastPoint = (Point)StylusPoints[0];
                            for (int i = 1; i < StylusPoints.Count(); i++)
                            {
                                addPoints((Point)StylusPoints[i], lastPoint, ref  tempPoints);
                                lastPoint = (Point)StylusPoints[i];
                            }
                        }
                    }
                }

            }
            else
            {
                // With three or fewer points tempPoints is always rebuilt, so entries added by
                // AddTheLastPoint or an earlier FormPath call are replaced.
                InsertFirstPointFlag = true;
                tempPoints.Clear();
                if (TouchPointList.Count > 0)
                {
                    Point currPoint = new Point(),prePoint = new Point(),prePoint1 = new Point();
                    int sCount = StylusPoints.Count();
                    for (int i = 1; i < sCount; i++)
                    {
                        currPoint = (Point)StylusPoints[i];
                        prePoint = (Point)StylusPoints[i-1];
                        if (i >= 2)
                            prePoint1 = (Point)StylusPoints[i - 2];
                        addPoints(TouchPointList[i], TouchPointList[i - 1], currPoint, prePoint, prePoint1, ref tempPoints);
                    }
                }
                else
                {
                    Point lastPoint = (Point)StylusPoints[0];
                    for (int i = 1; i < StylusPoints.Count(); i++)
                    {
                        addPoints((Point)StylusPoints[i], lastPoint, ref  tempPoints);
                        lastPoint = (Point)StylusPoints[i];
                    }
                }
            }
        }

        /// <summary>
        /// Angle of the segment to the X axis in 0 to pi/2; direction signs are handled by the
        /// caller. A vertical segment gives pi/2, and two equal points give 0.
        /// </summary>
        private double calculateAngle(Point last, Point next)
        {
            return Math.Atan2(Math.Abs(last.Y - next.Y), Math.Abs(last.X - next.X));
        }

        /// <summary>
        /// With AddPointFlag left true and tempPoints empty, DrawCore's outline branch finds
        /// nothing to build until offsets are added through addPoints.
        /// </summary>
        public MyStroke(StylusPointCollection pts) : base(pts)
        {
            StylusPoints = pts;
        }

        /// <summary>
        /// Same as the constructor above, with one contact size recorded for the single touch
        /// overload lookups.
        /// </summary>
        public MyStroke(StylusPointCollection pts, TouchSize touchPoint) : base(pts)
        {
            StylusPoints = pts;
            TouchPointList.Add(touchPoint);
        }

        

        /// <summary>
        /// Touch-sized outline rebuild; when points are not being added live, the newest sample's
        /// offsets are appended first, once.
        /// </summary>
        private void FormPath(TouchSize currTouchPoint, TouchSize preTouchPoint, Point currPoint, Point prePoint, Point prePoint1)
        {
            // Skipped when the same last point is rendered again with offsets present, so repeated
            // DrawCore calls do not stack duplicate pairs; a false return for a single stylus
            // point leaves pg as it was.
            if (!AddPointFlag && (LastPoint[0] != currPoint || tempPoints.Count == 0))
            {
                if (!(addPoints(currTouchPoint, preTouchPoint, currPoint, prePoint, prePoint1, ref tempPoints)))
                    return;
            }

            currIdx = 0;
            PathFigure pf = new PathFigure();
            // Empty tempPoints leaves pg untouched, so DrawCore draws the previous figure or
            // nothing.
            if (currIdx < tempPoints.Count())
            {
                // Runs before tempCount is read because it may clear and refill tempPoints.
                reCalculateTempoints();
                int tempCount = tempPoints.Count();
                Point lastPoint = tempPoints[currIdx];
                currIdx++;
                pf.StartPoint = lastPoint;
                Point middlePoint = lastPoint;
                while (currIdx < tempCount)
                {
                    Point currPoint1 = tempPoints[currIdx];
                    currIdx++;
                    double deltaX = Math.Abs(currPoint1.X - middlePoint.X);
                    double deltaY = Math.Abs(currPoint1.Y - middlePoint.Y);
                    // Points within 3 units on both axes of the last kept point are dropped; the
                    // Point overload of FormPath keeps every point.
                    if ((deltaX < 3) && (deltaY < 3))
                    continue;
                    // Midpoint smoothing: each curve has the last kept point as control and ends
                    // halfway to the next one. Example: A (0, 0), B (10, 0), C (10, 10) give
                    // curves ending at (5, 0) and (10, 5), and the closing curve, with C as
                    // control, runs back to A.
                    pf.Segments.Add(new QuadraticBezierSegment(middlePoint, new Point((middlePoint.X + currPoint1.X) / 2, (middlePoint.Y + currPoint1.Y) / 2), true));
                    middlePoint = currPoint1;
                }
                //最后一段重绘曲线
                pf.Segments.Add(new QuadraticBezierSegment(middlePoint, lastPoint, true));
                // pg holds just this one figure; Nonzero keeps areas that the outline wraps twice
                // in the same sense filled, where EvenOdd would leave them empty.
                pg.Figures.Clear();
                pg.FillRule = FillRule.Nonzero;
                pg.Figures.Add(pf);
            }
        }

        /// <summary>
        /// 插值函数单参数版本
        /// </summary>
        /// <param name="p">插值的前点,目前是StylusPoints的最后一个点</param>
        /// <param name="pointList">存储过渡点坐标的临时变量</param>
        public bool addPoints(Point p, Point prePoint, ref List<Point> pointList)
        {
            // A single stylus point has no segment, so nothing is added and false tells FormPath
            // to stop.
            if (StylusPoints.Count == 1)  return false;

            // Offsets reach half the drawing width to each side. Example: width 10 and a downward
            // segment from (0, 0) to (0, 10) give angle pi/2, deltaXAxis 5 and deltaYAxis about 0,
            // so outP is (-5, 10) and inP (5, 10).
            double width = DrawingAttributes.Width / 2;
            Point outP = new Point();
            Point inP = new Point();
            double angle = calculateAngle(prePoint, p);

            // Sine goes to X and cosine to Y so that the offset stands perpendicular to the
            // segment; the branches below only choose signs.
            double deltaXAxis = width * Math.Sin(angle);
            double deltaYAxis = width * Math.Cos(angle);

            // The four branches cover the movement quadrants, with equal coordinates counted on
            // the else side.
            if (prePoint.X > p.X)
            {
                LastDirX = 1;
                if (prePoint.Y > p.Y)
                {
                    LastDirY = 1;
                    outP.X = p.X + deltaXAxis;
                    inP.X = p.X - deltaXAxis;
                    outP.Y = p.Y - deltaYAxis;
                    inP.Y = p.Y + deltaYAxis;
                }
                else
                {
                    LastDirY = 0;
                    outP.X = p.X - deltaXAxis;
                    inP.X = p.X + deltaXAxis;
                    outP.Y = p.Y - deltaYAxis;
                    inP.Y = p.Y + deltaYAxis;
                }
            }
            else
            {
                LastDirX = 0;
                if (prePoint.Y > p.Y)
                {
                    LastDirY = 1;
                    outP.X = p.X + deltaXAxis;
                    inP.X = p.X - deltaXAxis;
                    outP.Y = p.Y + deltaYAxis;
                    inP.Y = p.Y - deltaYAxis;
                }
                else
                {
                    LastDirY = 0;
                    outP.X = p.X - deltaXAxis;
                    inP.X = p.X + deltaXAxis;
                    outP.Y = p.Y + deltaYAxis;
                    inP.Y = p.Y - deltaYAxis;
                }
            }
            // The start offsets are the end offsets moved back by the segment vector, the same
            // perpendicular placed at prePoint. With exactly two stylus points this runs on every
            // call regardless of the flag.
            if (StylusPoints.Count == 2 || InsertFirstPointFlag == true)
            {
                //额外处理滑动开始点
                pointList.Insert(0, new Point(outP.X + prePoint.X - p.X, outP.Y + prePoint.Y - p.Y));
                pointList.Add(new Point(inP.X + prePoint.X - p.X, inP.Y + prePoint.Y - p.Y));
                InsertFirstPointFlag = false;
            }

            //真正的插值点是p点的内外插值另外补偿滑动开始点coordinateModify
            pointList.Insert(0, outP);
            pointList.Add(inP);

            LastAngle = angle;// 反向保存角度的作用是，当鼠标释放时，可以使用该角度计算出终点位置，以此改善due的值。
            //保存前两个插值点，释放鼠标时，可以使用它来和终点， 倒数第二个插值点进行对比。
            LastPoint[1] = LastPoint[0];
            LastPoint[0] = p;
            return true;
        }

        /// <summary>
        /// Touch overload: offsets are fixed axis steps sized from the contact, not perpendicular
        /// to the segment. Width is capped at 30 and height at 70 before dividing by ratio, so a 45
        /// x 20 contact gives 30 / 18 ≈ 1.67 and 20 / 18 ≈ 1.11. Unlike the Point overload it
        /// leaves LastAngle and the direction flags unchanged.
        /// </summary>
        public bool addPoints(TouchSize currTouchPoint, TouchSize preTouchPoint, Point currPoint, Point prePoint, Point prePoint1, ref List<Point> pointList)
        {
            if (StylusPoints.Count == 1) return false;
            double preW, preH, currW, currH;
            if (preTouchPoint.Width > 30)
                preW = 30.0 / ratio;
            else
                preW = preTouchPoint.Width / ratio;
            if (preTouchPoint.Height > 70)
                preH = 70.0 / ratio;
            else
                preH = preTouchPoint.Height / ratio;
            if (currTouchPoint.Width > 30)
                currW = 30.0 / ratio;
            else
                currW = currTouchPoint.Width / ratio;
            if (currTouchPoint.Height > 70)
                currH = 70.0 / ratio;
            else
                currH = currTouchPoint.Height / ratio;

            int n = StylusPoints.Count;
            int m = pointList.Count;
            // The join adjustment needs a previous segment (three stylus points) and two offset
            // pairs in the list, whose newest pair belongs to prePoint.
            if (n >= 3 && m >= 4)
            {
                int preDir = GetDirection(prePoint1, prePoint);
                int currDir = GetDirection(prePoint, currPoint);
                //上面两点in,out的点交换修改了，这里需要用到，不能删除下面三行代码
                if (preDir != currDir)
                {
                    // Drops prePoint's own offsets, the list's front and back, so they can be
                    // replaced by a blend of both directions.
                    pointList.RemoveAt(0);
                    pointList.RemoveAt(pointList.Count - 1);
                    Point preP2 = new Point(), preP1 = new Point(),currP2 = new Point(), currP1 = new Point();
                    // Case numbers follow the sign patterns of the four branches further down,
                    // with P2 on the out side and P1 on the in side; both switches place offsets
                    // around prePoint with its own size.
                    switch (preDir)
                    {
                        case 1:
                            preP2.X = prePoint.X + preW;
                            preP1.X = prePoint.X - preW;
                            preP2.Y = prePoint.Y - preH;
                            preP1.Y = prePoint.Y + preH;
                            break;
                        case 2:
                            preP2.X = prePoint.X - preW;
                            preP1.X = prePoint.X + preW;
                            preP2.Y = prePoint.Y - preH;
                            preP1.Y = prePoint.Y + preH;
                            break;
                        case 3:
                            preP2.X = prePoint.X + preW;
                            preP1.X = prePoint.X - preW;
                            preP2.Y = prePoint.Y + preH;
                            preP1.Y = prePoint.Y - preH;
                            break;
                        case 4:
                            preP2.X = prePoint.X - preW;
                            preP1.X = prePoint.X + preW;
                            preP2.Y = prePoint.Y + preH;
                            preP1.Y = prePoint.Y - preH;
                            break;
                    }
                    switch (currDir)
                    {
                        case 1:
                            currP2.X = prePoint.X + preW;
                            currP1.X = prePoint.X - preW;
                            currP2.Y = prePoint.Y - preH;
                            currP1.Y = prePoint.Y + preH;
                            break;
                        case 2:
                            currP2.X = prePoint.X - preW;
                            currP1.X = prePoint.X + preW;
                            currP2.Y = prePoint.Y - preH;
                            currP1.Y = prePoint.Y + preH;
                            break;
                        case 3:
                            currP2.X = prePoint.X + preW;
                            currP1.X = prePoint.X - preW;
                            currP2.Y = prePoint.Y + preH;
                            currP1.Y = prePoint.Y - preH;
                            break;
                        case 4:
                            currP2.X = prePoint.X - preW;
                            currP1.X = prePoint.X + preW;
                            currP2.Y = prePoint.Y + preH;
                            currP1.Y = prePoint.Y - preH;
                            break;
                    }
                    // Averaging the two patterns cancels the axis where they differ. Example:
                    // preDir 1 and currDir 3 give preP2 (x + w, y - h) and currP2 (x + w, y + h),
                    // so nextP2 is (x + w, y) and nextP1 (x - w, y).
                    Point nextP2 = new Point((preP2.X + currP2.X) / 2, (preP2.Y + currP2.Y) / 2);
                    Point nextP1 = new Point((preP1.X + currP1.X) / 2, (preP1.Y + currP1.Y) / 2);
                    pointList.Insert(0, nextP2);
                    pointList.Add(nextP1);
                }
            }
            Point outP = new Point();
            Point inP = new Point();
            // Sign choice matches the Point overload's four branches, using currW and currH as the
            // steps.
            if (prePoint.X > currPoint.X)
            {
                if (prePoint.Y > currPoint.Y)
                {
                    outP.X = currPoint.X + currW;
                    inP.X = currPoint.X - currW;
                    outP.Y = currPoint.Y - currH;
                    inP.Y = currPoint.Y + currH;
                }
                else
                {
                    outP.X = currPoint.X - currW;
                    inP.X = currPoint.X + currW;
                    outP.Y = currPoint.Y - currH;
                    inP.Y = currPoint.Y + currH;
                }
            }
            else
            {
                if (prePoint.Y > currPoint.Y)
                {
                    outP.X = currPoint.X + currW;
                    inP.X = currPoint.X - currW;
                    outP.Y = currPoint.Y + currH;
                    inP.Y = currPoint.Y - currH;
                }
                else
                {
                    outP.X = currPoint.X - currW;
                    inP.X = currPoint.X + currW;
                    outP.Y = currPoint.Y + currH;
                    inP.Y = currPoint.Y - currH;
                }
            }
            // Same start handling as the Point overload, placing the current contact's offsets at
            // prePoint.
            if (StylusPoints.Count == 2 || InsertFirstPointFlag == true)
            {
                //额外处理滑动开始点
                pointList.Insert(0, new Point(outP.X + prePoint.X - currPoint.X, outP.Y + prePoint.Y - currPoint.Y));
                pointList.Add(new Point(inP.X + prePoint.X - currPoint.X, inP.Y + prePoint.Y - currPoint.Y));
                InsertFirstPointFlag = false;
            }

            //真正的插值点是p点的内外插值另外补偿滑动开始点coordinateModify
            pointList.Insert(0, outP);
            pointList.Add(inP);
            LastPoint[1] = LastPoint[0];
            LastPoint[0] = currPoint;
            return true;
        }

        /// <summary>
        /// Codes the move between two points as 1 to 4 by which of the first point's coordinates is
        /// larger; a tie counts as not larger, so an exactly repeated point gives 4.
        /// </summary>
        private int GetDirection(Point lastPoint, Point prePoint)
        {
            if (lastPoint.X > prePoint.X)
            {
                if (lastPoint.Y > prePoint.Y)
                {
                    //第三象限
                    return 1;
                }
                else
                {
                    //第二象限
                    return 2;
                }
            }
            else
            {
                if (lastPoint.Y > prePoint.Y)
                {
                    //第四象限
                    return 3;
                }
                else
                {
                    //第一象限
                    return 4;
                }
            }
        }

        /// <summary>
        /// 插值函数双参数版本，为的是重绘时能知道笔画总的轨迹
        /// </summary>
        /// <param name="p">最后一个点</param>
        /// <param name="prePoint">倒数第二个点</param>
        public void FormPath(Point p, Point prePoint)
        {
            // A repeated render of the same last point appends no second copy of its offsets.
            if (!AddPointFlag && (LastPoint[0] != p || tempPoints.Count == 0))
            {
                // A false return, for a single stylus point, leaves pg as it was.
                if (!(addPoints(p, prePoint, ref tempPoints)))
                    return;
            }

            currIdx = 0;
            PathFigure pf = new PathFigure();
            if (currIdx < tempPoints.Count())
            {
                // Called before tempCount is read since it may replace the whole list.
                reCalculateTempoints();
                int tempCount = tempPoints.Count();
                Point lastPoint = tempPoints[currIdx];
                currIdx++;
                pf.StartPoint = lastPoint;
                Point middlePoint = lastPoint;
                while (currIdx < tempCount)
                {
                    var currPoint = tempPoints[currIdx];
                    pf.Segments.Add(new QuadraticBezierSegment(middlePoint, new Point((middlePoint.X + currPoint.X) / 2, (middlePoint.Y + currPoint.Y) / 2), true));
                    middlePoint = currPoint;
                    currIdx++;
                }
                // Closing curve from the last offset back to the first, with the last offset as
                // control.
                pf.Segments.Add(new QuadraticBezierSegment(middlePoint, lastPoint, true));
                pg.Figures.Clear();
                pg.FillRule = FillRule.Nonzero;
                pg.Figures.Add(pf);
            }
        }

        /// <summary>
        /// Draws either pg, filled and edged with a pen 1 wide, or a Bezier centre line stroked at
        /// the drawing width, both in the colour of the drawingAttributes passed in.
        /// </summary>
        protected override void DrawCore(DrawingContext drawingContext, DrawingAttributes drawingAttributes)
        {
            #region

            Pen deletePen = new Pen
            {
                Brush = new SolidColorBrush(drawingAttributes.Color),
                Thickness = 1,
                EndLineCap = PenLineCap.Round,
                StartLineCap = PenLineCap.Round
            };


            //先绘制当前StylusPoints的信息
            int count = TouchPointList.Count;
            Point p = new Point();

            Point p1 = new Point();
            Point p2 = new Point();


            if (currStrokeType == 0 && !useOriginalFlag)
            {
                // A non-empty TouchPointList selects touch sizing; count is then reused for the
                // stylus point count.
                if (count > 0)
                {
                    count = StylusPoints.Count();
                    if (count == 1)
                    {
                        p1 = (Point)StylusPoints[0];

                        // AddOnePointFlag is set only by the sizing constructors when given one
                        // point or a width below 1; a single point from any other constructor
                        // draws nothing here.
                        if (AddOnePointFlag)
                        {
                            var t = TouchPointList[0];
                            // Radii are twice the touch offsets: a 36 x 18 contact gives radii 4
                            // and 2.
                            drawingContext.DrawEllipse(new SolidColorBrush(drawingAttributes.Color), deletePen, (Point)StylusPoints[0], t.Width/ratio*2, t.Height/ratio*2);
                        }
                    }
                    else
                    {
                        //先取出最后三个点的信息
                        p2 = (Point)StylusPoints[count - 1];
                        p1 = (Point)StylusPoints[count - 2];
                        // With two points p stays at the origin; the touch FormPath only reads it
                        // once three points exist.
                        if (count >= 3)
                            p = (Point)StylusPoints[count - 3];
                        // Passes the newest two contact sizes, so TouchPointList must be as long
                        // as StylusPoints.
                        FormPath(TouchPointList[count - 1], TouchPointList[count - 2], p2, p1, p);
                        drawingContext.DrawGeometry(new SolidColorBrush(drawingAttributes.Color), deletePen, pg);
                    }
                }
                else
                {
                    //先取出最后两个点的信息
                    count = StylusPoints.Count();
                    if (count == 1)
                    {
                        p1 = (Point)StylusPoints[0];
                        if (AddOnePointFlag)
                        {
                            // Both radii equal the full drawing width, so the dot's diameter is
                            // twice that width.
                            drawingContext.DrawEllipse(new SolidColorBrush(drawingAttributes.Color), deletePen, (Point)StylusPoints[0], drawingAttributes.Width, drawingAttributes.Width);
                        }                        
                    }
                    else
                    {
                        p1 = (Point)StylusPoints[count - 2];
                        // Rebuilt on every render from the last two stylus points.
                        FormPath((Point)StylusPoints[count - 1], p1);
                        drawingContext.DrawGeometry(new SolidColorBrush(drawingAttributes.Color), deletePen, pg);
                    }
                }
            }
            else
            {
                #region //使用贝塞尔曲线进行手写笔画重绘
                //// 在新位置上重绘笔画。该方法使用贝塞尔曲线使笔画曲线化.
                StylusPointCollection pl = StylusPoints;
                // A fresh geometry is built on each render; pg plays no part in this mode.
                PathGeometry pathGeo = new PathGeometry();
                PathFigure pathFig = new PathFigure();
                int plCount = pl.Count;
                // Centre-line mode strokes at the full drawing width and fills nothing.
                deletePen.Thickness = drawingAttributes.Width;
                deletePen.Brush = new SolidColorBrush(drawingAttributes.Color);


                pathFig.StartPoint = (Point)pl[0];
                // Zero-length opening curve at the first point; the loop then adds one curve per
                // later point.
                pathFig.Segments.Add(new QuadraticBezierSegment((Point)pl[0], (Point)pl[0], true));
                for (int i = 1; i < plCount; i++)
                {
                    // Each curve has the previous point as control and ends at the midpoint to the
                    // current point, rounding the corners. Example: (0, 0), (10, 0), (10, 10) give
                    // curves ending at (5, 0) and (10, 5), and the line below then reaches (10,
                    // 10).
                    pathFig.Segments.Add(new QuadraticBezierSegment((Point)pl[i - 1], GetPoint(pl[i - 1], pl[i]), true));
                }
                pathFig.Segments.Add(new LineSegment((Point)pl[plCount - 1], true));
                pathGeo.Figures.Add(pathFig);
                drawingContext.DrawGeometry(null, deletePen, pathGeo);
                #endregion
            }
           
            #endregion
        }

        /// <summary>
        /// Midpoint of two stylus points as a plain Point, keeping only X and Y.
        /// </summary>
        private Point GetPoint(StylusPoint p1, StylusPoint p2)
        {
            double x = p1.X + (p2.X - p1.X) / 2.0;
            double y = p1.Y + (p2.Y - p1.Y) / 2.0;
            return new Point(x, y);
        }
    }
}
