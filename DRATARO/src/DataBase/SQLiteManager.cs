/*
 * Keeps a single SQLite connection to appDB.db in a hidden cache folder under the application's
 * startup path, and runs every statement for the settings code through it. openDB has to run
 * first: it builds the connection and creates preferences_table and package_table if they do not
 * exist. execSQL and query then each take the shared lock, open the connection, attach any named
 * parameters made by CreateParameter, run one command and close the connection again. execSQL
 * returns success as a bool and query returns the rows as a DataTable.
 */
using System;
using System.Data;
using System.IO;

namespace DRATARO.DataBase
{
    public class SQLiteManager
    {
        /// <summary>
        /// One lock shared by instance creation, execSQL and query, so only one statement uses the
        /// connection at a time.
        /// </summary>
        private static readonly object locker = new object();
        /// <summary>
        /// Stays null until openDB runs; execSQL and query check it and return false or null
        /// instead.
        /// </summary>
        private System.Data.SQLite.SQLiteConnection conn = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        private SQLiteManager()
        {

            
        }

        private static SQLiteManager _instance;

        public static SQLiteManager getInstance()
        {
            if (_instance == null)
            {
                lock (locker)
                {
                    if (_instance == null)
                    {
                        _instance = new SQLiteManager();
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// 打开数据库
        /// </summary>
        public bool openDB()
        {
            // The hidden attribute is set only when the folder is first created, not on later
            // runs.
            string cacheDir = System.Windows.Forms.Application.StartupPath + "/cache/";

            //判断文件夹是否存在，不存在则创建
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);

                //设置cache为隐藏文件
                FileAttributes attr = File.GetAttributes(cacheDir);
                File.SetAttributes(cacheDir, attr | FileAttributes.Hidden);
            }

            try
            {
                string _source = "Data Source=" + cacheDir + "appDB.db";
                // Constructing the connection does not open it; SQLite opens appDB.db, creating
                // the file if absent, on the first execSQL inside createTable.
                conn = new System.Data.SQLite.SQLiteConnection(_source);

                // Only an exception here makes openDB return false.
                createTable();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 创建设备表
        /// </summary>
        private bool createTable()
        {
            //创建首选项表
            string sql_Preferences = "CREATE TABLE IF NOT EXISTS " +
                "preferences_table(" +
                "id integer PRIMARY KEY AUTOINCREMENT," +
                "key VARCHAR(20) NOT NULL," +
                "value TEXT NOT NULL DEFAULT '');";

            //创建固件列表
            string sql_Firmware = "CREATE TABLE IF NOT EXISTS " +
                      "package_table(" +
                      "id integer PRIMARY KEY AUTOINCREMENT," +
                      " device VARCHAR(20) NOT NULL DEFAULT ''," +
                      " packagename VARCHAR(50) NOT NULL DEFAULT ''," +
                      "version INT NOT NULL DEFAULT 0,"+
                      "type INT NOT NULL DEFAULT 0,"+
                      "size INT NOT NULL DEFAULT 0,"+
                      "path TEXT NOT NULL DEFAULT ''," +
                      "description TEXT NOT NULL DEFAULT '');";

            // IF NOT EXISTS leaves existing tables and their rows alone, so openDB can run on
            // every launch.
            string[] sqlList = {sql_Preferences,sql_Firmware};

            return this.createTableExecSQL(sqlList);
        }

        private bool createTableExecSQL(string[] SQL_ARR)
        {
            // Runs the statements in order and stops at the first one that execSQL reports as
            // failed.
            foreach (string sql in SQL_ARR)
            {
                if (!this.execSQL(sql))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 执行非查询语句 ,insert update delete
        /// </summary>
        public bool execSQL(string SQL, params System.Data.SQLite.SQLiteParameter[] parameters)
        {
            lock (locker)
            {
                if (conn == null)
                {
                    return false;
                }

                // Each call opens and closes the connection itself, so nothing stays open between
                // statements.
                conn.Open();

                try
                {
                    using (System.Data.SQLite.SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = SQL;
                        if (parameters != null)
                            foreach (System.Data.SQLite.SQLiteParameter pra in parameters)
                                cmd.Parameters.Add(pra);
                        int i = cmd.ExecuteNonQuery();

                        // ExecuteNonQuery returns the affected row count, so any count from zero up,
                        // including an UPDATE or DELETE that matched nothing, counts as success.
                        if (i > -1)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                }
                finally
                {
                    // Closed on every path, so a failed statement leaves the next Open working.
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        public DataTable query(string SQL, params System.Data.SQLite.SQLiteParameter[] parameters)
        {
            lock (locker)
            {
                if (conn == null)
                {
                    return null;
                }

                conn.Open();

                try
                {
                    using (System.Data.SQLite.SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = SQL;

                        if (parameters != null)
                            foreach (System.Data.SQLite.SQLiteParameter pra in parameters)
                                cmd.Parameters.Add(pra);

                        // The adapter fills a DataSet and its first table is returned; for a single
                        // SELECT that is the result set, possibly with no rows.
                        System.Data.SQLite.SQLiteDataAdapter da = new System.Data.SQLite.SQLiteDataAdapter(cmd);
                        DataSet dt = new DataSet();

                        da.Fill(dt);

                        return dt.Tables[0];
                    }
                }
                finally
                {
                    // Closed on every path, so a failed statement leaves the next Open working.
                    conn.Close();
                }
            }
            
        }

        /// <summary>
        /// Parameters are matched to the @ placeholders in the SQL text by ParameterName, so their
        /// order in the call does not matter.
        /// </summary>
        public static System.Data.SQLite.SQLiteParameter
            CreateParameter(string parameterName, System.Data.DbType parameterType, object parameterValue)
        {
            return new System.Data.SQLite.SQLiteParameter()
            {
                DbType = parameterType,
                ParameterName = parameterName,
                Value = parameterValue
            };
        }

    }
}
