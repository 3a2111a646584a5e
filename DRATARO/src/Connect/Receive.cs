/*
 * Parses reply frames from the device into plain values and entity objects, with one static method
 * per command. Most methods first check that byte 1 holds the expected Protocol command code and
 * that the array reaches a minimum length. They then read fields at fixed offsets, usually from
 * byte 4, the first byte after the command code and the two length bytes. On a mismatch they
 * return a sentinel (false, 0, -1, null, or an entity left with its defaults), which callers must
 * tell apart from real data. Every method works only on its argument and locals, so calls can come
 * in any order.
 */
using DRATARO.Utils;
using DRATARO.Entity;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace DRATARO.Connect
{
    /// <summary>
    /// 接收到的数据解析基类
    /// </summary>
    class Receive
    {
        /// <summary>
        /// Reads the UDP connect reply of at least 45 bytes: status at 4, password flag at 5, a
        /// 24-byte NUL-padded UTF-8 name at 6–29 (byte 30 unread), a six-byte MAC at 31–36, type at
        /// 37, version at 38 and an IPv4 address built from bytes 39–42. BitConverter.ToString
        /// renders the MAC as hyphen-separated hex pairs such as "0A-1B-2C-3D-4E-5F".
        /// </summary>
        public static UdpDevice UdpConnect(byte[] data)
        {
            UdpDevice udpDevice = new UdpDevice();
            // -1 marks a frame that failed the command or length check; every other field then
            // keeps whatever UdpDevice starts it with.
            udpDevice.connectStatus = -1;
            if (data[1] == Protocol.UdpConnect && data.Length >= 45)
            {
                udpDevice.connectStatus = data[4];
                udpDevice.isPassword = data[5];
                udpDevice.name = Encoding.UTF8.GetString(data.Skip(6).Take(24).ToArray()).Trim('\0');
                udpDevice.mac = BitConverter.ToString(data.Skip(31).Take(6).ToArray());
                udpDevice.type = data[37];
                udpDevice.ver = data[38];
                udpDevice.ip = data[39] + "." + data[40] + "." + data[41] + "." + data[42];
            }
            // The type is logged even for a rejected frame, when it still holds its unset value.
            Console.WriteLine(string.Format("设备类型：{0}", udpDevice.type));
            return udpDevice;
        }

        /// <summary>
        /// UDP校验密码
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool UdpCheck(byte[] data)
        {
            bool pass = false;
            // Seven bytes is the smallest frame with a one-byte payload: head, command, two length
            // bytes, the status byte and two CRC bytes. Only a status of 0 at offset 4 gives true;
            // any other status, a different command code or a shorter frame gives false.
            if (data[1] == Protocol.UdpPasswordCheck && data.Length >= 7)
            {
                pass = data[4] == 0 ? true : false;
            }
            return pass;
        }

        /// <summary>
        /// UDP变更密码
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool UdpCheckChange(byte[] data)
        {
            bool pass = false;
            // Same rule as UdpCheck: true only for status 0 on a matching frame of at least 7
            // bytes.
            if (data[1] == Protocol.UdpPasswordChange && data.Length >= 7)
            {
                pass = data[4] == 0 ? true : false;
            }
            return pass;
        }


        /// <summary>
        /// 其他控制：1-关闭其他手机控制，0-取消关闭其他手机控制
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool OtherControl(byte[] data)
        {
            bool pass = false;
            // True only when the device answers this command with status 0.
            if (data[1] == Protocol.OtherControl && data.Length >= 7)
            {
                pass = data[4] == 0 ? true : false;
            }
            return pass;
        }

        /// <summary>
        /// 变更局域网
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool LanChange(byte[] data)
        {
            bool success = false;
            // Success is again a status byte of 0 at offset 4; everything else, including a
            // rejected frame, is false.
            if (data[1] == Protocol.LanChange && data.Length >= 7)
            {

                success = data[4] == 0 ? true : false;

            }
            return success;
        }

        /// <summary>
        /// 命令连接
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool CommandConnect(byte[] data)
        {
            bool connect = false;
            // Only the command code is tested, so the length and payload are ignored and any frame
            // carrying Protocol.Connect counts as connected.
            if (data[1] == Protocol.Connect)
            {
                connect = true;
            }

            return connect;
        }

        /// <summary>
        /// 解析设备名称，型号，程序版本
        /// </summary>
        /// <param name="data"></param>
        public static DeviceVersion AnalyticVersion(byte[] data)
        {
            // There is no command or length check, so the caller must pass a version reply of at
            // least 8 bytes. Firmware is byte 4 times 100 plus byte 5, so bytes 3 and 7 give 307.
            return new DeviceVersion()
            {
                firmware = data[4] * 100 + data[5],
                model = data[6],
                agreement = data[7]
            };
        }


        /// <summary>
        /// Parses the full-parameter reply of at least 330 bytes by walking an index through
        /// fixed-width fields from byte 4. The index arithmetic is the frame layout, so inserting
        /// or resizing one field shifts every later offset. String fields are NUL-padded UTF-8,
        /// each followed by one unread byte, which is why the index advances by width plus one.
        /// Multi-byte numbers go through BitConverter and so follow the platform byte order,
        /// little-endian on common hardware.
        /// </summary>
        public static DeviceInfo AnalyticInfo(byte[] data)
        {
            // The whole frame is written to the console as hyphenated hex before any check is
            // made.
            Console.WriteLine("info:" + BitConverter.ToString(data));
            DeviceInfo info = new DeviceInfo();
            if (data[1] == Protocol.QueryParameter && data.Length >= 330)
            {
                int index = 4;
                info.sd_capacity_total = BitConverter.ToInt32(data, index);
                index += 4;
                info.sd_capacity_available = BitConverter.ToInt32(data, index);
                index += 4;
                // The serial number is kept as six hex pairs joined by hyphens, not as a number.
                info.sn = BitConverter.ToString(data, index, 6);
                index += 6;
                info.device_name = Encoding.UTF8.GetString(data.Skip(index).Take(24).ToArray()).Trim('\0');
                // Skips the 24 name bytes plus one unread byte, so the model field starts at 43.
                index += 25;
                info.device_model = Encoding.UTF8.GetString(data.Skip(index).Take(24).ToArray()).Trim('\0');
                index += 25;
                info.device_switch = data[index];
                index += 1;
                // Date bytes are offsets from 2000, so a year byte of 24 becomes 2024; month and
                // day follow at 70 and 71.
                info.factory_year = data[index] + 2000;
                index += 1;
                info.factory_month = data[index];
                index += 1;
                info.factory_day = data[index];
                index += 1;
                int fps = data[index];
                // A frame-rate byte of 0 is read as 20.
                info.max_fps = (fps == 0) ? 20 : fps;
                index += 1;
                info.content_type = data[index];
                index += 1;
                info.diam = BitConverter.ToInt16(data, index);
                index += 2;
                // A zero in either 16-bit JPEG field, size at 76–77 or width at 78–79, is replaced
                // by 672.
                int jpg_size = BitConverter.ToInt16(data, index);
                info.jpg_size = (jpg_size == 0) ? 672 : jpg_size;
                index += 2;
                int jpg_width = BitConverter.ToInt16(data, index);
                info.jpg_width = (jpg_width == 0) ? 672 : jpg_width;
                index += 2;
                // The 16-bit mask at bytes 80–81 holds one disable flag per bit, bits 0 to 9 in
                // the order below. For example 0x0005 sets auto_on_disable and timing_play_disable
                // to 1 and the other eight flags to 0.
                UInt16 function_switch = (UInt16)BitConverter.ToInt16(data, index);
                info.auto_on_disable = function_switch & 0x1;
                info.timing_switch_disable = (function_switch >> 1) & 0x1;
                info.timing_play_disable = (function_switch >> 2) & 0x1;
                info.projection_disable = (function_switch >> 3) & 0x1;
                info.sync_disable = (function_switch >> 4) & 0x1;
                info.remote_disable = (function_switch >> 5) & 0x1;
                info.router_disable = (function_switch >> 6) & 0x1;
                info.clock_disable = (function_switch >> 7) & 0x1;
                info.voice_disable = (function_switch >> 8) & 0x1;
                info.gesture_control_disable = (function_switch >> 9) & 0x1;
                // Steps over the two mask bytes and ten unread bytes, so the first text field
                // after the mask starts at 92.
                index += 2 + 10;
                info.wifi_name = Encoding.UTF8.GetString(data.Skip(index).Take(24).ToArray()).Trim('\0');
                index += 25;
                info.wifi_password = Encoding.UTF8.GetString(data.Skip(index).Take(24).ToArray()).Trim('\0');
                index += 25;
                // The LAN name is 32 bytes and the LAN password 64, each again followed by one
                // unread byte; the 8-byte UDP check password after them ends at 247, with 248
                // unread.
                info.lan_name = Encoding.UTF8.GetString(data.Skip(index).Take(32).ToArray()).Trim('\0');
                index += 33;
                info.lan_password = Encoding.UTF8.GetString(data.Skip(index).Take(64).ToArray()).Trim('\0');
                index += 65;
                info.udpcheck_password = Encoding.UTF8.GetString(data.Skip(index).Take(8).ToArray()).Trim('\0');
                index += 9;
                info.lan_connected = data[index];
                index += 1;
                info.wifi_showed = data[index];
                index += 1;
                info.udpcheck_switched = data[index];
                index += 1;
                info.other_control = data[index];
                // Moves past other_control at 252 and 15 unread bytes, so the timer block starts
                // at 268.
                index += 16;
                info.time_shutdown = data[index];
                index += 1;
                info.time_boot = data[index];
                index += 1;
                info.shutdown_hour = data[index];
                index += 1;
                info.shutdown_minutes = data[index];
                index += 1;
                info.boot_hour = data[index];
                index += 1;
                info.boot_minutes = data[index];
                index += 1;
                info.work_auto = data[index];
                index += 1;
                info.gesture_control = data[index];
                index += 1;
                // One byte at 276 packs two fields: bit 7 goes to ble_switch as 0 or 1 and the low
                // five bits to volume, 0–31. For example 0x9A gives ble_switch 1 and volume 26.
                info.ble_switch = data[index] >> 7;
                info.volume = data[index] & 0x01f;
                index += 1;
                // Skips 15 unread bytes; angle is a signed 16-bit value at 292–293.
                index += 15;
                info.angle = BitConverter.ToInt16(data, index);
                index += 2;
                info.brightness = data[index];
                index += 1;
                info.display_mode = data[index];
                index += 1;
                // Together with the next line this skips 20 unread bytes (one, then nineteen), so
                // the coordinates start at 316.
                index += 1;
                index += 19;
                info.coordinate_x = BitConverter.ToInt16(data, index);
                index += 2;
                info.coordinate_y = BitConverter.ToInt16(data, index);
                index += 2;
                info.coordinate_level = data[index];
                index += 1;
                info.sync_flag = data[index];
                index += 1;
                info.group_num = data[index];
                // isset becomes true only for coordinate level 0 or 1; for any other level it
                // keeps the DeviceInfo default.
                if (info.coordinate_level == 0 || info.coordinate_level == 1)
                {
                    info.isset = true;
                }
                index += 1;
                // joint_model at 323 is the last field read; the 330-byte minimum covers every
                // offset used above.
                info.joint_model = data[index];
            }
            return info;
        }
        /// <summary>
        /// 解析转码参数
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Transcoding AnalyticTranscoding(byte[] data)
        {
            Console.WriteLine("info:" + BitConverter.ToString(data));
            Transcoding info = new Transcoding();
            // Needs 268 bytes: header through byte 3, LED count at 4–5, rows at 6–7, four one-byte
            // settings at 8–11 and a 256-byte adjust table at 12–267.
            if (data[1] == Protocol.Transcoding && data.Length >= 268)
            {
                int index = 4;
                info.ledNum = BitConverter.ToInt16(data, index);
                index += 2;
                info.rows = BitConverter.ToInt16(data, index);
                index += 2;
                info.direction = data[index];
                index += 1;
                info.deliveryTimes = data[index];
                index += 1;
                info.lightBarNum = data[index];
                index += 1;
                info.quality = data[index];
                index += 1;
                info.adjustData = data.Skip(index).Take(256).ToArray();
                index += 256;
                // The ratio table is sized by ledNum. Take stops at the end of the array, so a
                // short frame yields fewer than ledNum bytes, and a negative count yields none.
                info.ratioData = data.Skip(index).Take(info.ledNum).ToArray();
            }
            return info;
        }
        /// <summary>
        /// 解析亮度值
        /// </summary>
        public static int AnalyticBright(byte[] data)
        {
            // A rejected frame also returns 0, the same value as a reported brightness of 0.
            if (data[1] == Protocol.Brightness && data.Length >= 7)
            {
                return data[4];
            }
            return 0;
        }
        /// <summary>
        /// 心跳确认
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static int HeartVerify(byte[] data)
        {
            // As with brightness, 0 comes back both for a rejected frame and for a status byte of
            // 0.
            if (data[1] == Protocol.Heart && data.Length >= 7)
            {
                return data[4];
            }
            return 0;
        }
        /// <summary>
        /// 固件远程升级
        /// </summary>
        public static int FOTA(byte[] data)
        {
            // Returns the status byte at offset 4 on a match, otherwise 0.
            if (data[1] == Protocol.FirmwareUpdate && data.Length >= 7)
            {
                return data[4];
            }
            return 0;
        }
        /// <summary>
        /// 解决设置设备名
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool DeviceNameSetting(byte[] data)
        {
            // True only for a matching frame whose status byte is 0.
            if (data[1] == Protocol.DeviceName && data.Length >= 7)
            {
                if (data[4] != 0)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// 解析开关状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static int AnalyticSwitch(byte[] data)
        {
            // The switch state is byte 4; a rejected frame also reads as 0.
            if (data[1] == Protocol.OnOff && data.Length >= 7)
            {
                return data[4];
            }
            return 0;
        }
        /// <summary>
        /// 解析角度
        /// </summary>
        public static int AnalyticAngle(byte[] data)
        {
            if (data[1] == Protocol.Angle && data.Length >= 7)
            {
                // Reads bytes 4–5 as a signed 16-bit angle, the low-byte-first order that
                // Send.AngleControl writes, on little-endian hardware.
                return BitConverter.ToInt16(data, 4);
            }
            return 0;
        }
        /// <summary>
        /// 解析是否重置成功
        /// </summary>
        public static bool Reset(byte[] data)
        {
            // The length is tested first, so a frame shorter than 7 bytes returns false before
            // byte 1 is read.
            if (data.Length >= 7 && data[1] == Protocol.Reset)
            {
                if (data[4] != 0)
                {
                    return false;
                }

                return true;
            }
            return false;
        }
        /// <summary>
        /// 开关参数设置
        /// </summary>
        public static int SwitchParameterSetting(byte[] data)
        {
            // From here on, most replies return -1 when rejected, a value that no status byte
            // 0–255 can equal.
            if (data[1] == Protocol.SwitchParameter && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }
        /// <summary>
        /// 时间设置回复
        /// </summary>
        public static DeviceTime ClockSet(byte[] data)
        {
            DeviceTime deviceTime = new DeviceTime();
            // Needs 14 bytes: status at 4 and seven time fields at 5–11, with the year stored as
            // an offset from 2000.
            if (data[1] == Protocol.ClockSet && data.Length >= 14)
            {
                deviceTime.status = data[4];
                deviceTime.year = data[5] + 2000;
                deviceTime.month = data[6];
                deviceTime.day = data[7];
                deviceTime.week = data[8];
                deviceTime.hour = data[9];
                deviceTime.minute = data[10];
                deviceTime.second = data[11];
            }
            return deviceTime;
        }
        /// <summary>
        /// 路由器设置回复
        /// </summary>
        public static int MatchCode(byte[] data)
        {
            // Status byte on a match, -1 otherwise.
            if (data[1] == Protocol.MatchCode && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }
        /// <summary>
        /// 蓝牙音量设置回复
        /// </summary>
        public static int BleVolumeSetting(byte[] data)
        {
            // Returns the device's status byte for the volume command, or -1.
            if (data[1] == Protocol.BleVolume && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }
        /// <summary>
        /// 显示模式设置回复
        /// </summary>
        public static int DisplayModeSetting(byte[] data)
        {
            // Status byte 0–255 on a match, -1 otherwise.
            if (data[1] == Protocol.DisplayMode && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }
        /// <summary>
        /// 隔空控制开关设置回复
        /// </summary>
        public static int GestureControlSetting(byte[] data)
        {
            // Same one-byte status reply as DisplayModeSetting, for the gesture command.
            if (data[1] == Protocol.GestureControl && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }

        /// <summary>
        /// 文件发送确认回复
        /// </summary>
        public static int AnalyticFileSend(byte[] data)
        {
            if (data[1] == Protocol.FileSend && data.Length >= 7)
            {
                // The mask keeps the result in 0–255.
                return data[4] & 0xff;
            }
            return -1;
        }

        /// <summary>
        /// Same acknowledgement rule as AnalyticFileSend, but for the BinSend command.
        /// </summary>
        public static int AnalyticBinSend(byte[] data)

        {
            if (data[1] == Protocol.BinSend && data.Length >= 7)
            {

                return data[4] & 0xff;
            }
            return -1;
        }

        /// <summary>
        /// 音频提前通知确认回复
        /// </summary>
        public static int NoticeAudio(byte[] data)

        {
            // A zero-payload reply is 6 bytes long; a match returns 0 without reading any payload
            // byte.
            if (data[1] == Protocol.NoticeAudio && data.Length >= 6)
            {

                return 0;
            }
            return -1;
        }

        /// <summary>
        /// 获取成型空间配置参数
        /// </summary>
        public static BinConfigure GetBinParam(byte[] data)

        {
            // 273 bytes is the fixed part (4 header bytes, 10 setting bytes, a 256-byte adjust
            // table and 2 CRC bytes) plus at least one light byte.
            if (data[1] == Protocol.GetBinParam && data.Length >= 273)
            {
                int pos = 2;

                // Bytes 2–3 carry the payload length, which must equal the frame size minus six
                // (four header bytes and two CRC bytes); any other value returns null.
                int totalLength = BitConverter.ToInt16(data, pos);
                if (totalLength + 6 != data.Length)
                {
                    return null;
                }

                BinConfigure binConfigure = new BinConfigure();
                // Subtracting the 266 fixed payload bytes leaves the count of light bytes that
                // follow the adjust table at offset 270.
                totalLength -= 266;

                pos += 2;
                binConfigure.led_num = BitConverter.ToInt16(data, pos);
                pos += 2;
                binConfigure.subsection = data[pos];
                pos += 1;
                binConfigure.lamps = data[pos];
                pos += 1;
                binConfigure.rows = BitConverter.ToInt16(data, pos);
                pos += 2;
                binConfigure.color = data[pos];
                pos += 1;
                binConfigure.bit = data[pos];
                System.Console.WriteLine($"dbg configure:bit-{binConfigure.bit}");
                pos += 1;
                binConfigure.orientation = data[pos];
                pos += 1;
                binConfigure.per_bar = data[pos];
                pos += 1;
                binConfigure.adjust = new byte[256];
                Array.Copy(data, pos, binConfigure.adjust, 0, 256);
                pos += 256;
                // A negative LED count returns null before the light array is built.
                if (binConfigure.led_num < 0)
                {
                    return null;
                }
                // Every LED starts at 1.0, and the received bytes, each times 0.01, fill the tail
                // of the array. For 100 LEDs and 30 light bytes, startLight is 70 and entries
                // 70–99 are set, so a byte of 80 becomes 0.8. With 120 light bytes, startLight
                // clamps to 0 and only the first 100 bytes are used.
                binConfigure.light = Enumerable.Repeat(1.0, binConfigure.led_num).ToArray();
                int startLight = binConfigure.led_num - totalLength;
                startLight = startLight < 0 ? 0 : startLight;
                int lightCount = Math.Min(totalLength, binConfigure.led_num - startLight);
                for (int i = 0; i < lightCount; ++i)
                {
                    binConfigure.light[startLight + i] = data[pos + i] * 0.01;
                }
                return binConfigure;
            }
            return null;
        }

        /// <summary>
        /// 打开关闭电影设置回复
        /// </summary>
        public static int Projection(byte[] data)
        {
            // Status byte 0–255 on a match, -1 otherwise.
            if (data[1] == Protocol.Projection && data.Length >= 7)
            {
                return data[4] & 0xff;
            }
            return -1;

        }
        /// <summary>
        /// 查询播放列表
        /// </summary>
        public static List<DeviceFile> AnalyticFiles(byte[] data)
        {

            // Treats the whole array as back-to-back 180-byte records from byte 0, with no
            // command, length or CRC check. A trailing partial record is ignored, so 400 bytes
            // give two files.
            List<DeviceFile> files = new List<DeviceFile>();
            int num = data.Length / 180;
            for (int i = 0; i < num; i++)
            {
                DeviceFile file = new DeviceFile();
                int index = 180 * i;
                // The name runs from the record start to the first NUL, and the scan never leaves
                // the record's 180 bytes.
                while (index < 180 * i + 180 && data[index] != 0)
                {
                    index++;
                }
                file.name = Encoding.UTF8.GetString(data, 180 * i, index - 180 * i).Trim('\0');
                // Fixed record offsets: type at 101, time as signed 16-bit at 104–105, repeat at
                // 106, show flag at 107, an 8-byte id at 108–115 and status at 117.
                file.type = data[101 + 180 * i];
                file.time = BitConverter.ToInt16(data, 104 + 180 * i);
                file.repeating = data[106 + 180 * i];
                file.isShow = data[107 + 180 * i];
                file.id = Encoding.UTF8.GetString(data, 108 + 180 * i, 8).Trim('\0');
                file.status = data[117 + 180 * i];
                // Eight 5-byte schedule slots fill offsets 118–157: a flags byte handed to
                // setData0, then start hour, start minute, end hour and end minute. The loop
                // writes into file.fileTimes by index, so that array needs eight slots in place.
                for (int j = 0; j < 8; j++)
                {
                    FileTime time = new FileTime();
                    time.setData0(data[118 + 180 * i + j * 5]);

                    time.startHour = data[119 + 180 * i + j * 5];
                    time.startMinute = data[120 + 180 * i + j * 5];
                    time.endHour = data[121 + 180 * i + j * 5];
                    time.endMinute = data[122 + 180 * i + j * 5];
                    file.fileTimes[j] = time;
                }
                files.Add(file);
            }

            return files;
        }
        /// <summary>
        /// 删除文件回复
        /// </summary>
        public static int DeleteFile(byte[] data)
        {
            // Status byte on a match, -1 otherwise.
            if (data[1] == Protocol.DeleteFile && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }


        /// <summary>
        /// 移动文件回复
        /// </summary>
        public static int MoveFile(byte[] data)
        {
            // Returns the MoveFile status byte, or -1 for any other frame.
            if (data[1] == Protocol.MoveFile && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }

        /// <summary>
        /// 变更文件配置回复
        /// </summary>
        public static int ChangeFile(byte[] data)
        {
            // Status byte on a match, -1 otherwise.
            if (data[1] == Protocol.ChangeFile && data.Length >= 7)
            {
                return data[4];
            }
            return -1;
        }
        /// <summary>
        /// 顺序播放控制
        /// </summary>
        public static int PlayControl(byte[] data)
        {
            // No checks are made; bytes 4 and 5 combine as byte 4 times 1000 plus byte 5, so 2 and
            // 5 give 2005.
            return data[4  ] * 1000 + data[5];
        }
        /// <summary>
        /// 设置坐标 返回，0 成功，1 参数错误，255未知
        /// </summary>
        public static int SetCoord(byte[] data)
        {
            // No command or length check; the status byte at offset 4 is returned as is.
            return data[4];
        }
        /// <summary>
        /// 自选/手动返回，0 成功，1 参数错误，255未知
        /// </summary>
        public static int SetWorkModel(byte[] data)
        {
            // Like SetCoord, this reads byte 4 without checking the frame.
            return data[4];
        }
        /// <summary>
        /// 设置组号 
        /// </summary>
        public static bool SetGroup(byte[] data)
        {
            // A length above 6 is the same bound as 7 or more used elsewhere; true only for status
            // 0.
            if (data.Length > 6 && data[1] == Protocol.Group)
            {
                if (data[4] != 0)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// 是否拼接模式返回，变更 0 完成  255未知
        /// </summary>
        public static int JointModel(byte[] data)
        {
            // Returns byte 4 without any command or length check.
            return data[4];
        }

        /// <summary>
        /// 多机操作模式
        /// </summary>
        public static int SelectDevice(byte[] data)
        {
            // Returns byte 4 unchecked, as in JointModel.
            return data[4];
        }
        /// <summary>
        /// 下发文件数据实时速度包
        /// </summary>
        public static int GetSpeed(byte[] data)
        {
            // Copies bytes 4–7 into a new array and reads them as a signed 32-bit integer in
            // platform byte order; there is no command or length check.
            return System
                .BitConverter
                .ToInt32(
                new byte[]{
                        data[4],data[5],data[6],data[7]
                },
                0);
        }
    }



}
