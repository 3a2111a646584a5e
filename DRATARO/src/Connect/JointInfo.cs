/*
 * Holds a six-byte sn array and the numbers x, y and z, all zeroed when constructed.
 */
namespace DRATARO.Connect
{
    public class JointInfo
    {
        public byte[] sn;
        public short x;
        public short y;
        public int z;

        public JointInfo()
        {
            this.sn = new byte[]{0,0,0,0,0,0};
            this.x = 0;
            this.y = 0;
            this.z = 0;
        }
    }
}
