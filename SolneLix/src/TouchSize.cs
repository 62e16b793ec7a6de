/*
 * Holds a touch contact's width and height, which MyStroke caps and divides by its ratio.
 */
namespace SolneLix
{
    public class TouchSize
    {
        public double Width;
        public double Height;

        public TouchSize(double width, double height)
        {
            this.Width = width;
            this.Height = height;
        }

        public TouchSize() { }
    }
}
