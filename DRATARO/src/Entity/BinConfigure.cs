/*
 * Holds LED strip layout settings: LED count, sections, rows per group, color order, orientation,
 * an adjust byte table and per-lamp light factors.
 */
namespace DRATARO.Entity
{
    public class BinConfigure
    {
        public int led_num; // 总灯珠数
        public int subsection; // 分段数  主灯条个数=1

        public int lamps;
        public int bit;
        public int rows; //每组个数
        public int color; // 排序方式
        public int orientation; //定向方向
        public byte[] adjust;
        public double[] light; // 根据灯条数，数组分为 lamps 份，每份有 bit 个元素， 元素值由用户输入，范围 0-1
        public int per_bar; // 默认=1 根据灯条数其值为 led_num/lamps

        public BinConfigure() { }
    }
}
