/*
 * Records one device by MAC address with its real and relative circle positions and a tier; the
 * constructor sets all of these but leaves ftlvInfo null.
 */
using DRATARO.Utils;

namespace DRATARO.Entity
{
    public class DeviceCircle
    {
        public FTLVInfo ftlvInfo;
        public string Mac { set; get; }
        public CirclePosition RealPosition { set; get; }
        public CirclePosition RelativePosition { set; get; }
        public int Tier { set; get; }

        public DeviceCircle(string mac, CirclePosition real, CirclePosition relative, int tier)
        {
            Mac = mac;
            RealPosition = real;
            RelativePosition = relative;
            Tier = tier;
        }
    }
}
