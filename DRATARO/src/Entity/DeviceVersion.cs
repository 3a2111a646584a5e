/*
 * Holds a device's firmware, model and agreement numbers as ints.
 */
namespace DRATARO.Entity
{
    public class DeviceVersion
    {
        public int firmware;
        public int model;
        public int agreement;
    }
}
