/*
 * Persists string settings as rows of the SQLite table memory through a lazily created singleton.
 * Values are Base64-encoded on write and decoded on read. Keys have single quotes doubled so they
 * fit inside the quoted SQL literals. A missing key reads back as the string "null" rather than a
 * null reference, and callers such as UdpServer test for that string.
 */
using System;
using System.Data;
using DRATARO.Utils;

namespace DRATARO.DataBase
{
    class SharedPreferences
    {
        private static SharedPreferences _memory;
        private static readonly object locker = new object();
        private object o = new object();
        private SqliteUtil util = SqliteUtil.getInstance();

        public static SharedPreferences getInstance()
        {
            if (_memory == null)
            {
                lock (locker)
                {
                    if (_memory == null)
                    {
                        _memory = new SharedPreferences();
                    }
                }
            }

            return _memory;
        }

        /// <summary>
        /// Doubling each single quote keeps the text inside its quoted literal; null passes through
        /// unchanged.
        /// </summary>
        private static String escape(String text)
        {
            return text == null ? null : text.Replace("'", "''");
        }

        /***
        *   存储任意数据
        */

        public void put(String key, String value)
        {
            // Only this overload maps '-' to '_'. put(int), get and remove use the key as given,
            // so a key with '-' stored here must be read back with '_' in its place.
            key = key.Replace("-", "_");
            key = escape(key);
            try
            {
                // Exec's result chooses between update and insert, so a key written through put
                // keeps a single row.
                if (!util.Exec("select key from memory where key='" + key + "'"))
                {
                    util.IDataBase(String.Format("insert into memory(key,value) values('{0}','{1}')", key,
                        Base64.doEncode(value)));
                }
                else
                {
                    util.DataBase("update memory set value='" + Base64.doEncode(value) + "' where key='" + key + "'");
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("shareperf: " + ex);
            }
        }

        public void put(String key, int value)
        {
            key = escape(key);
            try
            {
                if (false == util.Exec("select key from memory where key='" + key + "'"))
                {
                    util.IDataBase(String.Format("insert into memory(key,value) values('{0}','{1}')", key,
                        Base64.doEncode(value + "")));
                }
                else
                {
                    util.DataBase("update memory set value='" + Base64.doEncode(value + "") + "' where key='" +
                                  key + "'");
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("shareperf: " + ex);
            }
        }

        public bool remove(String key)
        {
            key = escape(key);
            {
                return util.DataBase("DELETE FROM memory where key='" + key + "'");
            }
        }

        public String get(String key)
        {
            key = escape(key);
            {
                DataTable table = util.QueryTable("select * from memory where key = '" + key + "'");
                if (table.Rows.Count > 0)
                {
                    // Only the first matching row is read; its stored text is decoded and then
                    // passed through Base64.getValue.
                    return Base64.getValue(Base64.doDecode(table.Rows[0]["value"] + ""));
                }
            }

            return "null";
        }
    }
}
