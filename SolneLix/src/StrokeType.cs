/*
 * Lists drawing stroke kinds: freehand styles, straight, dotted and polyline strokes, and closed
 * shapes.
 */
namespace SolneLix
{
    public enum StrokeType
    {
        Normal,
        MaoBi,
        YingGuang,
        StarightLine,
        Circle,
        Rectangle,
        Trangle,
        Dotted,//虚线
        polygon,//任意多边形
        Parallelogram,//平行四边形

        zj,//折线

        TiXing,
        LingXing,
        ZhengFang,
        TuoYuan
    }
}
