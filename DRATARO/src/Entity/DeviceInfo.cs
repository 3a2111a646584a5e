/*
 * Carries one device's identity, display size, network credentials, schedule, feature switches,
 * audio, position and sync group. Display fields start at fixed defaults, while the switch fields
 * in the first block start at -1. The remaining ints default to 0 and isset to false.
 */
namespace DRATARO.Entity
{
    public class DeviceInfo
    {
        public string sn = "";                    // 序列号
        public string device_name = "";           // 设备名称
        public string device_model = "";           // 设备类型
        public int max_fps = 20;                  // 最大帧率
        public int diam = 556;                    // 直径
        /// <summary>
        /// jpg_size and jpg_width both default to 672.
        /// </summary>
        public int jpg_size = 672;                // 分辨率
        public int jpg_width = 672;               // 图片宽度
        public string wifi_name = "";             // wifi名
        public string wifi_password = "";         // wifi密码
        public string lan_name = "";              // 本地名称
        public string lan_password = "";          // 本地密码
        public string udpcheck_password = "";     // udp 接收密码
        public int lan_connected = -1;             // 局域网连接
        public int wifi_showed = -1;               // 显示该wifi
        public int udpcheck_switched = -1;         // 启动UDP接收校验  udp 接收校验开关
        public int time_shutdown = -1;             // 默认自动关机
        public int time_boot = -1;                 // 默认启动时间
        public int work_auto = -1;                 // 默认空闲进入自动工作
        public int brightness = 9;                 // 亮度
        /// <summary>
        /// Total and available SD card capacity as ints; this class fixes no unit for them.
        /// </summary>
        public int sd_capacity_total;
        public int sd_capacity_available;
        public int device_switch;
        /// <summary>
        /// Factory date split into year, month and day ints.
        /// </summary>
        public int factory_year;
        public int factory_month;
        public int factory_day;
        public int content_type;
        /// <summary>
        /// Each *_disable or *_diable field holds one feature switch as an int.
        /// </summary>
        public int auto_on_disable;
        public int timing_switch_disable;
        public int timing_play_disable;
        public int projection_disable;
        public int sync_disable;
        public int remote_disable;
        public int router_disable;
        public int clock_disable;
        public int voice_disable;
        public int gesture_control_disable;
        public int other_control;
        /// <summary>
        /// Shutdown and boot times are kept as separate hour and minute ints, apart from
        /// time_shutdown and time_boot above.
        /// </summary>
        public int shutdown_hour;
        public int shutdown_minutes;
        public int boot_hour;
        public int boot_minutes;
        public int gesture_control;
        public int ble_switch;
        public int volume;
        public int angle;
        public int display_mode;
        /// <summary>
        /// coordinate_x, coordinate_y and coordinate_level hold the device's position values as
        /// ints.
        /// </summary>
        public int coordinate_x;
        public int coordinate_y;
        public int coordinate_level;
        public int sync_flag;
        public int group_num;
        public bool isset;
        public int joint_model;

    }
}
