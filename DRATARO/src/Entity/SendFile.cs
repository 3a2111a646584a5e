/*
 * Holds a file's name, id, path, type, time, frame count, width, height and start and end values
 * as settable properties.
 */
namespace DRATARO.Entity
{
    public class SendFile
    {
        public string name { set; get; }
        public string id { set; get; }
        public string path { set; get; }
        public int type { set; get; }
        public int time { set; get; }
        public int frames { set; get; }
        public int width { set; get; }
        public int height { set; get; }
        public int start { set; get; }
        public int end { set; get; }
    }
}
