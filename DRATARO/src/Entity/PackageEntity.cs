/*
 * One row of package_table as PackageManager reads and writes it; each property matches a column
 * of the same name.
 */
namespace DRATARO.Entity
{
    public class PackageEntity
    {
        public int id { set; get; }
        public string device { set; get; }
        public string packagename { set; get; }
        public int version { set; get; }
        public int type { set; get; }
        public int size { set; get; }
        public string path { set; get; }
        public string description { set; get; }
    }
}
