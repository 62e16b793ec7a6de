/*
 * Holds one recorded input sample: whether it erases or marks a stroke's down, move or up step,
 * the pen color, the device kind and id, and its position.
 */
using System.Windows;
using Common;

namespace SolneLix
{
    /// <summary>
    /// 数据记录使用的类
    /// </summary>
    public class PointItem
    {
        public enum CommandAction
        {
            Erase,
            Down,
            Move,
            Up
        }

        public enum InputDevice
        {
            Mouse,
            Touch
        }

        public CommandAction CmdAction;

        public GlobalConst.ColorEnum Color;//记录划线的画笔颜色
        public InputDevice Device;
        public int DeviceId;
        public Point point;
        public Size TpSize = new Size();
        public string Mac = "";
        /// <summary>
        /// The default eraser area is 62 wide by 84 high.
        /// </summary>
        public Size eraseSize = new Size(62, 84);

        public TouchSize touchSize = null;

    }
}
