/*
 * Packs an on/off status and a set of weekday flags into one byte and unpacks them again: bit 0
 * holds the status and bits 1 to 7 each hold one flag.
 */
using System.Collections.Generic;
using DRATARO.Widget;
namespace DRATARO.Utils {
    public class FileTime {
        public int status = 0;
        public int startHour = 0;
        public int startMinute = 0;
        public int endHour = 0;
        public int endMinute = 0;
        public List<Week> weeks = new List<Week>();

        public byte getData0() {
            byte data = (byte)status;
            foreach (Week week in weeks) {
                data |= (byte)week;
            }
            return data;
        }

        /// <summary>
        /// Example: 0x0B gives status 1 and adds (Week)2 and (Week)8. Entries already in weeks are
        /// kept.
        /// </summary>
        public void setData0(byte b) {
            status = b & 0x01;
            for(int i=1;i<8;i++) {
                if((1 << i & b) != 0) {
                    weeks.Add((Week)(1 << i));
                }
            }
        }
    }
}
