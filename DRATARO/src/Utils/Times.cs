/*
 * Time helpers built on the span from the Unix epoch, shifted to local time, to the local current
 * time. They produce a millisecond count, an hours:minutes:seconds string from that span, and a
 * hex ID derived from the millisecond count.
 */
using System;

namespace DRATARO.Utils
{
    class Times
    {
        public static long GetCurrentTimeUnix()
        {
            return (long)(System.DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1))).TotalMilliseconds;
      }

        public static string GetTimeStamp()
        {
            TimeSpan span = System.DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            long days = (long)span.TotalDays; // 计算整数天 
            long hours = (long)span.TotalHours; // 计算整数小时 
            long minutes = (long)span.TotalMinutes; // 计算整数分钟 
            long seconds = (long)span.TotalSeconds; // 计算整数秒
            String sminutes;
            String shours;
            String sseconds;
            sminutes = (minutes - (hours * 60)).ToString();
            shours = (hours - days * 24).ToString();
            // Each part is its whole count minus the next larger unit, without padding: a span of
            // 1 day 3 h 4 min 5.9 s gives "3:4:5".
            sseconds = (seconds - minutes * 60).ToString();
            string outstr = string.Format("{0}:{1}:{2}", shours, sminutes, sseconds);
            return outstr;
        }
        /// <summary>
        /// 获取唯一编号（16进制）
        /// </summary>
        /// <returns></returns>
        public static string GetHexId()
        {
            // Feeds the millisecond count through LongToBytes and GetCrc32Bytes and hex-encodes
            // the result without dashes; two calls in the same millisecond feed in the same bytes.
            return BitConverter.ToString(Utils.Crc32.GetCrc32Bytes(Utils.TypeConversion.LongToBytes(GetCurrentTimeUnix()))).Replace("-", "");
        }
    }
}
