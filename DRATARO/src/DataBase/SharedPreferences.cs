/*
 * Stores string settings as key/value rows in preferences_table through the shared SQLiteManager,
 * using one shared SharedPreferences instance. put calls get first to choose between an INSERT and
 * an UPDATE, and each statement then goes through SQLiteManager, whose own lock serialises it.
 * put and remove also hold this class's lock. SQLiteManager.openDB must have succeeded first, because
 * without a connection query returns null and execSQL returns false.
 */
using System;

namespace DRATARO.DataBase
{
    public partial class SharedPreferences
    {
        
        /// <summary>
        /// Guards both the one-time creation of the instance and remove; get and put do not take
        /// it.
        /// </summary>
        private static readonly object locker = new object();

        private static SharedPreferences _instance;

        /// <summary>
        /// 构造函数
        /// </summary>
        private SharedPreferences()
        {

        }

        public static SharedPreferences getInstance()
        {
            // Double-checked creation: the outer test skips the lock once the instance exists, and
            // the inner test stops a thread that waited on the lock from building a second one.
            if(_instance == null)
            {
                lock (locker)
                {
                    if(_instance == null)
                    {
                        _instance = new SharedPreferences();
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// get value by key
        /// </summary>
        /// <param name="key"></param>
        /// <returns>
        ///  return value when find the key.
        ///  return "null",when not find the key.
        ///  return String.Empty,when find the key and value is null or String.Empty;
        /// </returns>
        public string get(string key)
        {
            string sql = "SELECT * FROM preferences_table WHERE key=@key";

            // A null key is sent as an empty string, as insert, update and remove also do, so null
            // and empty keys reach the same rows.
            System.Data.DataTable dt = SQLiteManager.getInstance().query(sql,
                SQLiteManager.CreateParameter("@key", System.Data.DbType.String, key ?? ""));

            // The key column has no UNIQUE constraint; if several rows share a key, the first
            // returned row is read.
            if (dt.Rows.Count == 0)
            {
                // A missing key comes back as the text null rather than a null reference, and put
                // tests for exactly that text.
                return "null";
            }

            return dt.Rows[0]["value"].ToString();
        }


        /// <summary>
        /// remove value by key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool remove(string key)
        {
            lock (locker)
            {
                bool res = false;
                try
                {
                    string sql = "DELETE FROM preferences_table WHERE key=@key";
                    // execSQL counts zero affected rows as success, so removing a key that is not
                    // stored still returns true.
                    res = SQLiteManager.getInstance().execSQL(sql,
                        SQLiteManager.CreateParameter("@key", System.Data.DbType.String, key ?? ""));
                    
                }
                catch(Exception e)
                {
                    System.Console.WriteLine("sharedprefences remove:" + e.Message);
                }
                return res;
            }
        }

        /// <summary>
        /// put key and value into table
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool put(string key,string value)
        {
            bool result = false;

            // This check, under the lock, is what keeps one row per key, since the table itself
            // does not enforce unique keys.
            lock (locker)
            {
                if (get(key) == "null")
                {
                    result = this.insert(key,value);
                }
                else
                {
                    result = this.update(key, value);
                }
            }
            return result;
        }

        /// <summary>
        /// insert key and value into table
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool insert(string key,string value)
        {
            string sql = "INSERT INTO preferences_table(key,value) VALUES(@key,@value)";
            // A null value is stored as an empty string because the value column is declared NOT
            // NULL.
            return SQLiteManager.getInstance().execSQL(sql,
                SQLiteManager.CreateParameter("@key", System.Data.DbType.String, key ?? ""),
                SQLiteManager.CreateParameter("@value", System.Data.DbType.String, value ?? ""));
        }

        /// <summary>
        /// update value by key 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool update(string key, string value)
        {
            string sql = "UPDATE preferences_table SET value=@value WHERE key=@key";
            return SQLiteManager.getInstance().execSQL(sql,
                SQLiteManager.CreateParameter("@value", System.Data.DbType.String, value ?? ""),
                SQLiteManager.CreateParameter("@key", System.Data.DbType.String, key ?? ""));
        }
    }
}
