/*
 * The rest of SharedPreferences: the int overload of put, stored as its decimal text in the same
 * preferences_table rows that get reads.
 */
using System;

namespace DRATARO.DataBase
{
    partial class SharedPreferences
    {
        public void put(String key, int value)
        {
            put(key, value + "");
        }
    }
}
