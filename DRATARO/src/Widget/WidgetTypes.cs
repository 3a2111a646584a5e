/*
 * Declares callback types for slider and time-span changes, a thumb selector for start or end, and
 * a weekday bit-flag enum.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DRATARO.Connect;
using DRATARO.DataBase;
using DRATARO.Entity;
using DRATARO.Utils;
using DRATARO.Widget;
using Path = System.IO.Path;

namespace DRATARO.Widget
{
    public delegate void SliderValueChange(ThumbType thumb, double value);

    public enum ThumbType
    {
        Start = 0,
        End = 1,
    }

    public delegate void TimeSpanChangeHandler(object sender, TimeSpan time);

    /// <summary>
    /// Each day is a distinct single bit, Mon to Sat on bits 1 to 6 and Sun on bit 7, so days
    /// combine with |; e.g. Mon|Wed is 10.
    /// </summary>
    public enum Week
    {
        Sun = 1 << 7,
        Mon = 1 << 1,
        Tue = 1 << 2,
        Wed = 1 << 3,
        Thu = 1 << 4,
        Fri = 1 << 5,
        Sat = 1 << 6,
    }
}
