/*
 * The device clock as its clock-set reply reports it: the status byte (0 is success) and the date
 * and time fields.
 */
using System;

namespace DRATARO.Entity
{
    public class DeviceTime
    {
        public int status = -1;
        public int year;
        public int month;
        public int day;
        public int week;
        public int hour;
        public int minute;
        public int second;

        // For example 2026-12-24 09:05:03.
        public string toString()
        {
            return String.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", year, month, day, hour, minute, second);
        }
    }
}
