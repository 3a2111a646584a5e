/*
 * Holds a name with an integer count, as a plain value type with no behavior.
 */
using System;
using System.Windows;
using DRATARO.Connect;
using DRATARO.Entity;
using DRATARO.UDP;
using File = System.IO.File;
using SystemParameters = System.Windows.SystemParameters;

namespace DRATARO
{
    public struct DevFileCount
    {
        public String name;
        public int count;
    }
}
