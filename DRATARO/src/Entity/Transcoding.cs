/*
 * Carries transcoding settings: LED count, row groups, direction, light bar count, delivery times,
 * JPEG quality 100, a 256-byte adjust table and empty ratio data.
 */
namespace DRATARO.Entity
{
    public class Transcoding
    {
        public int ledNum; //灯珠个数 ：计算--->视频宽度
        public int rows; //组个数： //输入？ 视频的宽 % （灯的个数 / 组数）== 0 ---> 按组存储/  视频的宽 / （灯的个数 / 组数）  ---->  按列存储
        public int direction; //正序（0）倒序（1）
        public int lightBarNum = 1;//perBar : 默认=1 根据灯条数其值为 ledNum/lamps
        public int deliveryTimes;
        public int quality = 100;
        public byte[] adjustData = new byte[256];
        public byte[] ratioData = new byte[0];
    }
}
