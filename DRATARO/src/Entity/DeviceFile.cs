/*
 * Holds a file's name, id, type (-1 until set), timing and flag ints, and an array sized for eight
 * FileTime entries.
 */
using DRATARO.Utils;

namespace DRATARO.Entity
{
    // 设备播放的文件类型
    public class DeviceFile
    {
        public int time;
        public int repeating;
        public int isShow;
        public int status;
        public string name =  "";
        public int type = -1;
        public string id = "";
        public FileTime[] fileTimes = new FileTime[8];
    }
}
