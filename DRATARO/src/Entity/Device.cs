/*
 * Places a named device at a grid row and column together with its DeviceCircle.
 */
namespace DRATARO.Entity
{
    public class Device
    {
        public int row; //第几行
        public int column; //第几列
        public string Name { set; get; }
        public DeviceCircle DC { set; get; }

        public Device() { }
    }
}
