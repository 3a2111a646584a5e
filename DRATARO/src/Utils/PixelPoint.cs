/*
 * Pairs an LED index with the 1-based picture pixel it samples, as built by TakeMould.
 */
namespace DRATARO.Utils
{
    public class PixelPoint
    {
        public PixelPoint(int i, int x, int y)
        {
            index = i;
            this.x = x;
            this.y = y;
        }

        public int index;
        public int x;
        public int y;
    }

}
