/*
 * Describes a drive entry by name, drive, path, DriveType and format string, all set through the
 * constructor.
 */
namespace DRATARO.Entity
{
    public class SDCard
    {
        public string name;
        public string drive;
        public string path;
        public System.IO.DriveType driveType;
        public string format;
        public SDCard(string name, string drive, string path, System.IO.DriveType driveType, string format)
        {
            this.name = name;
            this.drive = drive;
            this.path = path;
            this.driveType = driveType;
            this.format = format;
        }
    }
}
