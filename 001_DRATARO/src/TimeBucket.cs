/*
 * Declares a callback passing a time bucket, chosen weekdays and an on/off flag.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DRATARO.Connect;
using DRATARO.Widget;

namespace DRATARO
{
    public delegate void PassParamHandler(object sender, TimeBucket time, List<Week> weeks, bool status);
}
