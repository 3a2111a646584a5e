/*
 * Groups one file to send with its target devices, an export path and a flag.
 */
using System.Collections.Generic;
using DRATARO.Entity;

namespace DRATARO
{
    public class WorkDevice
    {
        public SendFile file { get; set; }
        public List<DeviceCircle> devices { get; set; }
        public string exportPath { get; set; }
        public bool isSplicing { get; set; }
    }
}
