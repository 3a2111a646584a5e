/*
 * Stores a circle's x, y and diameter as doubles, all set through the constructor.
 */
namespace DRATARO.Entity
{
    public class CirclePosition
    {
        public double x { set; get; }
        public double y { set; get; }
        public double dia { set; get; }

        public CirclePosition(double _x, double _y, double _dia)
        {
            x = _x;
            y = _y;
            dia = _dia;
        }
    }
}
