/*
 * Reads and writes firmware package records in the SQLite table package_table through
 * SQLiteManager. Reads return only rows whose device is stm32. One shared instance comes from
 * getInstance. Each method builds its SQL text, runs it, and maps DataRow columns onto
 * PackageEntity properties. Text values pass through Escape before going into quoted literals,
 * while ints are formatted directly.
 */
using DRATARO.Entity;
using System.Collections.Generic;
using System.Data;

namespace DRATARO.DataBase
{
    public class PackageManager
    {
        private static readonly object locker = new object();
        private static PackageManager _instance = null;

        private PackageManager() { }

        /// <summary>
        /// Creates the instance on first call; the second null check inside the lock keeps two
        /// threads that both saw null from creating two instances.
        /// </summary>
        public static PackageManager getInstance()
        {
            if (_instance == null)
            {
                lock (locker)
                {
                    if (_instance == null)
                    {
                        _instance = new PackageManager();
                    }
                }
            }
            return _instance;
        }

        public List<PackageEntity> getAllFirmware()
        {
            string sql = "SELECT * FROM package_table WHERE device='stm32'";
            var dt = SQLiteManager.getInstance().query(sql, null);
            // Returns null rather than an empty list when no stm32 row exists, so callers must
            // test for null.
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            List<PackageEntity> result = new List<PackageEntity>();

            foreach (DataRow row in dt.Rows)
            {
                // int.Parse throws FormatException if id, version, type or size is empty or not
                // numeric, which ends the whole read.
                PackageEntity package = new PackageEntity();
                package.id = int.Parse(row["id"].ToString());
                package.device = row["device"].ToString();
                package.packagename = row["packagename"].ToString();
                package.version = int.Parse(row["version"].ToString());
                package.type = int.Parse(row["type"].ToString());
                package.size = int.Parse(row["size"].ToString());
                package.path = row["path"].ToString();
                package.description = row["description"].ToString();
                result.Add(package);
            }

            return result;
        }

        public PackageEntity getFirmware(int type)
        {
            // type is written into a quoted literal, so type 2 gives type='2'.
            string sql = string.Format("SELECT * FROM package_table WHERE device='stm32' AND type='{0}'", type);
            var dt = SQLiteManager.getInstance().query(sql, null);
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            // Only the first row returned is mapped; further rows with the same type are ignored.
            PackageEntity result = new PackageEntity();
            result.id = int.Parse(dt.Rows[0]["id"].ToString());
            result.device = dt.Rows[0]["device"].ToString();
            result.packagename = dt.Rows[0]["packagename"].ToString();
            result.version = int.Parse(dt.Rows[0]["version"].ToString());
            result.type = int.Parse(dt.Rows[0]["type"].ToString());
            result.size = int.Parse(dt.Rows[0]["size"].ToString());
            result.path = dt.Rows[0]["path"].ToString();
            result.description = dt.Rows[0]["description"].ToString();

            return result;
        }

        public bool updateFirmware(PackageEntity entity)
        {
            // Changes only version, path and description of the row with entity.id; device,
            // packagename, type and size keep their stored values. The result is whatever execSQL
            // reports.
            string sql = string.Format("UPDATE package_table SET version='{0}', path='{1}', description='{2}' WHERE id='{3}'",
                entity.version, Escape(entity.path), Escape(entity.description), entity.id);
            var result = SQLiteManager.getInstance().execSQL(sql, null);

            return result;
        }
        public bool insertFirmware(PackageEntity entity)
        {
            // The entity's id is not written; id is absent from the column list.
            string sql = string.Format("INSERT INTO package_table(device, packagename,version,type,size,path,description) VALUES('{0}', '{1}','{2}','{3}','{4}','{5}','{6}')",
                Escape(entity.device), Escape(entity.packagename), entity.version, entity.type, entity.size, Escape(entity.path), Escape(entity.description));
            var result = SQLiteManager.getInstance().execSQL(sql, null);

            return result;
        }

        public bool deleteFirmware(int id)
        {
            // Removes the row with this id and returns execSQL's result.
            string sql = string.Format("DELETE FROM package_table WHERE id='{0}'", id);
            var result = SQLiteManager.getInstance().execSQL(sql, null);

            return result;
        }

        private static string Escape(string value)
        {
            // Doubles each single quote so text like it's becomes it''s and stays one SQL literal.
            // A null stays null, and string.Format writes null as an empty string, so the column
            // receives ''.
            return value?.Replace("'", "''");
        }
    }
}
