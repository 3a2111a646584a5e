/*
 * Builds outgoing command frames for the device, one static method per command, each returning a
 * new byte array. Every frame uses the same layout: Protocol.Head at byte 0, the command code at
 * byte 1 and the payload length at bytes 2–3. The payload starts at byte 4 and a two-byte CRC sits
 * at the end, so the array is always payload length plus six. The length is written as one low
 * byte with byte 3 left 0, except in GetFileHeader. AddCrc must run after the last payload write,
 * because it checksums everything before the final two bytes.
 */
using System;
using DRATARO.Utils;
using System.Text;

namespace DRATARO.Connect
{
    /// <summary>
    /// Holds only static builders and the private AddCrc helper, with no instance state.
    /// </summary>
    public class Send
    {
        /// <summary>
        /// Puts the random number, converted by TypeConversion.GetBytes with its flag true, into
        /// bytes 4–7 as a four-byte payload.
        /// </summary>
        public static byte[] UdpBroadcast(int random)
        {
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.UdpBroadcast,
                4,
                0,
                0,0,0,0,
                0,0
            };

            byte[] temp = TypeConversion.GetBytes(random, true);
            datas[4] = temp[0];
            datas[5] = temp[1];
            datas[6] = temp[2];
            datas[7] = temp[3];
            AddCrc(datas);
            return datas;
        }

        /// <summary>
        /// UDP 校验密码：key高位补 0 ，数据低位补 0
        /// </summary>
        /// <returns></returns>
        public static byte[] UdpCheck(String password, int random)
        {
            // The password's UTF-8 bytes are cut to 8 and zero-padded in a 9-byte buffer. Each of
            // the first 8 is then XORed with the random number's bytes taken in turn, temp[0] to
            // temp[3] twice over. For the password "ab", byte 0 becomes 'a' XOR temp[0], while
            // byte 4, a zero pad, becomes temp[0] itself.
            int start = 0;

            byte[] result = new byte[15];
            result[start++] = Protocol.Head;
            result[start++] = Protocol.UdpPasswordCheck;
            result[start++] = 9;
            byte[] key = Encoding.UTF8.GetBytes(password);
            byte[] data = new byte[9];
            Array.Copy(key, 0, data, 0, key.Length > 8 ? 8 : key.Length);
            byte[] temp = TypeConversion.GetBytes(random, true);
            for (int i = 0; i < 8; i++)
            {
                data[i] = (byte)(data[i] ^ temp[i % 4]);
            }
            // Only the 8 masked bytes go to offsets 4–11. The declared length is 9, so byte 12
            // stays 0 and the buffer's ninth byte is never sent.
            Array.Copy(data, 0, result, 4, 8);
            AddCrc(result);
            return result;
        }
        /// <summary>
        /// UDP 校验密码设置：0x02  0x02  0x0A  1byte（UDP 检验密码设置状态：1-关闭校验， 0-打开校验）  8byte（UDP检验密码 不足补 0; key高位补 ）  2byte(CRC);
        /// </summary>
        public static byte[] UdpCheckChange(int status, String password)
        {
            // Status goes to byte 4 and up to 8 UTF-8 password bytes to 5–12, sent without the XOR
            // used by UdpCheck. Byte 13 stays 0 and the CRC fills 14–15.
            int start = 0;
            byte[] data = new byte[16];
            data[start++] = Protocol.Head;
            data[start++] = Protocol.UdpPasswordChange;
            data[start++] = 10;
            // Skips byte 3, the high length byte, leaving it 0.
            start++;
            data[start++] = (byte)status;
            byte[] key = Encoding.UTF8.GetBytes(password);
            Array.Copy(key, 0, data, start, key.Length > 8 ? 8 : key.Length);
            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 其他控制：0x02   0x03  0x01  1byte（1-关闭其他手机控制，0-取消关闭其他手机控制） 2byte crc
        /// </summary>
        public static byte[] OtherControl(bool control)
        {
            // true sends 1 in the payload byte and false sends 0.
            byte[] data = new byte[]{
                Protocol.Head,
                Protocol.OtherControl,
                1,
                0,
                (byte)(control ? 1 : 0),0,0
            };
            AddCrc(data);
            return data;
        }

        /// <summary>
        /// 变更局域网：0x02，0x04 长度0x63，数据0x63，crc
        /// </summary>
        /// <returns></returns>
        public static byte[] LanChange(int isClose, String name, String pwd)
        {
            // 99-byte payload: the flag at 4, the name from TypeConversion.GetBytes capped to 32
            // bytes at 5–36 and byte 37 left 0. The UTF-8 password, capped to 64 bytes, fills
            // 38–101, byte 102 stays 0 and the CRC fills 103–104.
            int start = 0;
            byte[] data = new byte[99 + 6];
            data[start++] = Protocol.Head;
            data[start++] = Protocol.LanChange;
            data[start++] = 99;
            start++;
            data[start++] = (byte)isClose;
            byte[] temp = TypeConversion.GetBytes(name, 32);
            Array.Copy(temp, 0, data, start, temp.Length > 32 ? 32 : temp.Length);
            byte[] temp2 = Encoding.UTF8.GetBytes(pwd);
            // start is 5 here, so start + 33 places the password after the 32-byte name field and
            // one zero byte.
            Array.Copy(temp2, 0, data, start + 33, temp2.Length > 64 ? 64 : temp2.Length);
            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 命令连接：0x02  0x0b  0x01  0x01(1-连接，0-断开连接)  1byte（0-取消连接，1-发起连接） 2byte crc
        /// </summary>
        public static byte[] CommandConnect()
        {
            // The payload is fixed at 1, so every frame built here requests a connection.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.Connect,
                1,
                0,
                1,0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 查询设备名称，型号，版本：0x02  0x0c  0x00  2byte crc
        /// </summary>
        public static byte[] QueryVersion()
        {
            // Zero-length payload: the frame is only the head, the command, two zero length bytes
            // and the CRC, the same shape as the other query builders below.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.QueryVersion,
                0,0,0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 查询设备的所有参数：0x02  0x0d    0x00   2byte crc
        /// </summary>
        public static byte[] QueryParameter()
        {
            // Same six-byte query frame as QueryVersion, with the QueryParameter code.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.QueryParameter,
                0,0,0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 查询转码参数：0x02 0x28 0x00
        /// </summary>
        /// <returns></returns>
        public static byte[] QueryTranscodingParameter()
        {
            // Six-byte query frame under the Transcoding code, whose reply
            // Receive.AnalyticTranscoding parses.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.Transcoding,
                0,0,0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 亮度调节 0x02 0x15 0x01
        /// </summary>
        /// <param name="bright">设置亮度</param>
        public static byte[] BrightControl(int bright)
        {
            // Only the low byte of bright is sent, so 300 becomes 44.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.Brightness,
                1,
                0,
                (byte)(bright & 0xff),0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 发送心跳 0x02 0x22 0x00
        /// </summary>
        public static byte[] HeartSend()
        {
            // Six-byte frame with no payload.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.Heart,
                0,0,0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 固件远程升级
        /// </summary>
        public static byte[] FOTA(int length)
        {
            // The firmware length goes into bytes 4–7 through TypeConversion.GetBytes with its
            // flag true, the same conversion UdpBroadcast uses.
            byte[] datas = new byte[]{
                                Protocol.Head,
                                Protocol.FirmwareUpdate,4,0,
                                0,0,0,0,0,0 };
            Array.Copy(TypeConversion.GetBytes(length, true), 0, datas, 4, 4);
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 蓝牙名设置
        /// </summary>
        public static byte[] DeviceNameSetting(String name, bool changeWifi)
        {
            // The name is capped at 24 bytes at 4–27, byte 28 stays 0 and byte 29 is 1 when
            // changeWifi is true. The CRC fills 30–31.
            int start = 0;
            byte[] datas = new byte[32];
            datas[start++] = Protocol.Head;
            datas[start++] = Protocol.DeviceName;
            datas[start++] = 26;
            byte[] temp = TypeConversion.GetBytes(name, 24);
            Array.Copy(temp, 0, datas, 4, temp.Length > 24 ? 24 : temp.Length);
            datas[29] = (byte)(changeWifi ? 0x01 : 0x00);

            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 水滴开关 0x02 0x25 0x00 2Byte CRC
        /// </summary>
        public static byte[] Switch(int onoff)
        {
            // Only the low byte of onoff is sent.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.OnOff,
                1,
                0,
                (byte)(onoff & 0xff),
                0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 隔空控制开关(0xff 隔空手势控制;0x00:拖动进度条控制)0x02 0x25 0x00 2Byte CRC
        /// </summary>
        public static byte[] GestureControl(int onoff)
        {
            // Same one-byte layout as Switch; only the command code differs.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.GestureControl,
                1,
                0,
                (byte)(onoff & 0xff),
                0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 角度调节  0x02 0x0E 0x02 2Byte(角度0~360)
        /// </summary>
        /// <param name="angle">角度0~360</param>
        public static byte[] AngleControl(int angle)
        {
            // The angle is sent low byte first at 4 and high byte at 5, so 300 becomes 0x2C, 0x01,
            // the order Receive.AnalyticAngle reads back with ToInt16.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.Angle,
                2,
                0,
                (byte)(angle & 0xff),
                (byte)((angle & 0xff00)>>8),
                0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 重置  0x02 0x05 0x01 0x55 2Byte(CRC)
        /// </summary>
        /// <param name="clear">true清除数据</param>
        /// <returns></returns>
        public static byte[] Reset(bool clear)
        {
            // clear selects the payload byte 0x58; otherwise 0x55 is sent.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.Reset,
                1,
                0,
                (byte)(clear?0x58:0x55),
                0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 开关参数设置 0x02 0x06 0x07 （1byte 自动开机）1byte（自动关机小时数）1byte(自动开机小时数)1byte(自动关机时间--小时)1byte(自动关机时间--分钟)1byte(自动开机时间 --小时)1byte(自动开机时间--分钟)2byte(CRC)
        /// </summary>
        public static byte[] SwitchParameterSetting(int autoOn, int timeShutdown, int timeBoot, int sdHour, int sdMinute, int bootHour, int bootMinute)
        {
            // Each of the seven arguments is cast to a byte and placed in order at 4–10; the cast
            // keeps only the low eight bits.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.SwitchParameter,
                7,//1+1+1+1+1+1+1
                0,
                (byte)autoOn,
                (byte)timeShutdown,
                (byte)timeBoot,
                (byte)sdHour,
                (byte)sdMinute,
                (byte)bootHour,
                (byte)bootMinute,
                0,0
            };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        /// 时间设置 0x02 0x09 0x08 1byte(年)1byte(月),1byte(日),1byte(周),1byte(小时),1byte(分钟),1byte(秒钟) 2byte CRC
        /// </summary>
        public static byte[] ClockSet(int status, int year, int month, int day, int week, int hour, int minute, int second)
        {
            // Status goes to byte 4 and seven time fields to 5–11. The cast keeps only the low 8
            // bits of year, and Receive.ClockSet adds 2000 to the echoed byte. A year of 24
            // therefore reads back as 2024, whereas 2024 would be cut to 232.
            byte[] datas = new byte[]{Protocol.Head,
                                Protocol.ClockSet,
                                8,0,
                                (byte)status,
                                (byte)year,
                                (byte)month,
                                (byte)day,
                                (byte)week,
                                (byte)hour,
                                (byte)minute,
                                (byte)second,
                                0, 0 };
            AddCrc(datas);
            return datas;
        }
        /// <summary>
        ///  路由器设置 0x02 0x0B 0x01 0x01 2Byte CRC
        /// </summary>
        public static byte[] MatchCode(int status)
        {
            // A single status byte at offset 4.
            byte[] datas = new byte[]{
                Protocol.Head,
                Protocol.MatchCode,
                1,
                0,
                (byte)status,
                0,0
            };
            AddCrc(datas);
            return datas;
        }

        /// <summary>
        /// 发送文件名称，播放次数，上传文件类型，子文件大小
        /// </summary>
        public static byte[] FileSending(string name, int repeating, string id, int type, short headerLength)
        {
            // 114-byte payload: the name capped at 100 bytes at 4–103, byte 104 left 0 and the
            // repeat count at 105. The id, capped at 8 UTF-8 bytes, fills 106–113 and byte 114
            // stays 0. The type sits at 115, headerLength takes two bytes at 116–117 and the CRC
            // fills 118–119.
            byte[] data = new byte[120];
            data[0] = Protocol.Head;
            data[1] = Protocol.FileSend;
            data[2] = 114;
            byte[] nameData = TypeConversion.GetBytes(name, 100);
            Array.Copy(nameData, 0, data, 4, nameData.Length > 100 ? 100 : nameData.Length);
            data[105] = (byte)(repeating & 0xff);
            byte[] d = Encoding.UTF8.GetBytes(id);
            System.Array.Copy(d, 0, data, 106, d.Length > 8 ? 8 : d.Length);
            data[115] = (byte)type;
            Array.Copy(TypeConversion.GetBytes(headerLength, true), 0, data, 116, 2);
            AddCrc(data);
            return data;
        }

        /// <summary>
        /// 发送bin信息文件名称, 播放帧率
        /// </summary>
        public static byte[] BinSending(string name, int fps,int frames,bool existAudio)
        {
            // The name is capped at 20 bytes at 4–23, fps fills 24–27, the frame count 28–31, the
            // audio flag 32 and the key byte 33; the CRC fills 34–35.
            byte[] data = new byte[36];
            data[0] = Protocol.Head;
            data[1] = Protocol.BinSend;
            data[2] = 30;
            byte[] nameData = TypeConversion.GetBytes(name, 20);
            Array.Copy(nameData, 0, data, 4, nameData.Length > 20 ? 20 : nameData.Length);
            Array.Copy(TypeConversion.GetBytes(fps, true), 0, data, 24, 4);
            Array.Copy(TypeConversion.GetBytes(frames, true), 0, data, 28, 4);
            data[32] = (byte)(existAudio?1:0);
            // Random.Next(1, 255) gives 1–254, so the key is never 0 and the XOR always changes
            // each byte. A new Random is made on each call.
            byte password = (byte)(new Random()).Next(1, 255);
            data[33] = password;
            // Bytes 4–32 are XORed with the key while the key at 33 stays plain, so XORing again
            // with byte 33 restores them. The CRC is added afterwards, over the XORed bytes.
            for(int i = 4; i < 33; ++i)
            {
                data[i] = (byte)(data[i] ^ password);
            }
            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 音频提前通知
        /// </summary>
        public static byte[] NoticeAudio()
        {
            // Zero-payload frame; its 6-byte reply is checked by Receive.NoticeAudio.
            byte[] data = new byte[6];
            data[0] = Protocol.Head;
            data[1] = Protocol.NoticeAudio;
            data[2] = 0;
            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 获取成型空间配置参数
        /// </summary>
        public static byte[] GetBinParam()

        {
            // Zero-payload request; Receive.GetBinParam parses and length-checks the reply.
            byte[] packet = new byte[6];
            packet[0] = Protocol.Head;
            packet[1] = Protocol.GetBinParam;
            packet[2] = 0;
            AddCrc(packet);
            return packet;
        }

        /// <summary>
        /// 打开关闭水滴视频
        /// </summary>
        /// <param name="isOn">是否播放水滴视频</param>
        public static byte[] Projection(int isOn)
        {
            // isOn is cast to one payload byte.
            byte[] packet = new byte[]{
                Protocol.Head,
                Protocol.Projection,
                1,
                0,
                (byte)isOn,
                0,0
            };
            AddCrc(packet);
            return packet;
        }


        /// <summary>
        /// 查询播放列表
        /// </summary>
        public static byte[] QueryFileList()
        {
            // Six-byte query with no payload.
            byte[] data = new byte[]{
                                Protocol.Head,
                                Protocol.PlayList,0,0,
                                0,0  };
            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 删除文件
        /// </summary>
        public static byte[] DeleteFile(int del, int sort)
        {
            // del goes to byte 4 and sort to byte 5, each cut to its low 8 bits.
            byte[] data = new byte[]{
                                Protocol.Head,
                                Protocol.DeleteFile,2,0,
                                (byte)( del & 0xff),
                                (byte)( sort& 0xff),
                                0,0 };
            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 顺序调节
        /// </summary>
        public static byte[] SortFile(int from, int to)
        {
            // from goes to byte 4 and to goes to byte 5 under the MoveFile command, whose reply
            // Receive.MoveFile reads.
            byte[] data = new byte[]{
                                Protocol.Head,
                                Protocol.MoveFile,2,0,
                                (byte)( from & 0xff),
                                (byte)( to & 0xff),
                                0,0};
            AddCrc(data);
            return data;
        }

        /// <summary>
        /// 文件配置调节
        /// </summary>
        public static byte[] AlterFile(int sort, string name, int repeating, int show, FileTime[] fileTimes)
        {
            // 144-byte payload: sort at 4, the name capped at 100 bytes at 5–104, byte 105 left 0,
            // repeat at 106 and show at 107. The 5-byte schedule slots follow from 108, and eight
            // slots end at 147, just before the CRC at 148–149.
            byte[] data = new byte[150];
            data[0] = Protocol.Head;

            data[1] = Protocol.ChangeFile;
            data[2] = 144;

            data[4] = (byte)(sort & 0xff);
            byte[] temp = TypeConversion.GetBytes(name, 100);
            Array.Copy(temp, 0, data, 5, temp.Length > 100 ? 100 : temp.Length);
            data[106] = (byte)(repeating & 0xff);

            data[107] = (byte)(show & 0xff);
            int i = 0;
            // Each slot is the flags byte from getData0 followed by start hour, start minute, end
            // hour and end minute. This is the order Receive.AnalyticFiles reads with setData0,
            // and slots not supplied stay 0.
            foreach (FileTime fileTime in fileTimes)
            {
                data[108 + 5 * i] = fileTime.getData0();
                data[108 + 5 * i + 1] = (byte)fileTime.startHour;
                data[108 + 5 * i + 2] = (byte)fileTime.startMinute;
                data[108 + 5 * i + 3] = (byte)fileTime.endHour;
                data[108 + 5 * i + 4] = (byte)fileTime.endMinute;
                i++;
            }

            AddCrc(data);
            return data;
        }

        /// <summary>
        /// 顺播/暂停/上曲/下曲 （0）
        /// </summary>
        public static byte[] PlayControl(int control, int sort)
        {
            // control goes to byte 4 and sort to byte 5, each masked to 8 bits.
            byte[] data = new byte[]{
                                Protocol.Head,
                                Protocol.PlayControl,2,0,
                                (byte)(control & 0xff),
                                (byte)(sort & 0xff),
                                0,0};
            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 蓝牙音量设置
        /// </summary>
        public static byte[] BleVolumeSetting(int control, int volume)
        {
            // The plain byte casts keep the low 8 bits of control and volume, the same effect as
            // masking.
            byte[] data = new byte[]{
                                Protocol.Head,
                                Protocol.BleVolume,2,0,
                                (byte)control,
                                (byte)volume,
                                0,0};
            AddCrc(data);
            return data;
        }

        /// <summary>
        /// 显示模式
        /// </summary>
        public static byte[] DisplayModeSetting(int mode)
        {
            // One mode byte at offset 4.
            byte[] data = new byte[]{
                                Protocol.Head,
                                Protocol.DisplayMode,1,0,
                                (byte)mode,
                                0,0 };
            AddCrc(data);
            return data;
        }

        /// <summary>
        /// Wraps arbitrary bytes as the payload. Their length, taken as a short, goes through
        /// TypeConversion.GetBytes into bytes 2–3, the bytes are copied from offset 4 and the CRC
        /// follows, giving length plus six in all.
        /// </summary>
        public static byte[] GetFileHeader(byte[] bytes)
        {
            short len = (short)bytes.Length;
            byte[] data = new byte[6 + len];

            data[0] = Protocol.Head;
            data[1] = Protocol.FileHeaderSend;
            Array.Copy(TypeConversion.GetBytes(len, true), 0, data, 2, 2);
            Array.Copy(bytes, 0, data, 4, bytes.Length);

            AddCrc(data);

            return data;
        }
        /// <summary>
        /// 设置坐标包（0x02 0x17 6 x y z -交互终端，绑定led板子，交互终端绑定主机IP）
        /// </summary>
        public static byte[] SetCoord(int x, int y, int z, int model)
        {
            // x and y each contribute the first two bytes of TypeConversion.IntToBytes, at 4–5 and
            // 6–7. z goes to 8, model to 9 and the CRC to 10–11.
            byte[] data = new byte[12] { Protocol.Head, Protocol.SetCoord, 6, 0, 0, 0, 0, 0, (byte)(z&0xff), (byte)(model&0xff), 0, 0 };

            Array.Copy(TypeConversion.IntToBytes(x), 0, data, 4, 2);
            Array.Copy(TypeConversion.IntToBytes(y), 0, data, 6, 2);

            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 设置组号包（0x02  0x1d  2 组号（0-9） 是否主机（0否 1主机） -交互终端，绑定led板子，交互终端绑定主机IP）
        /// </summary>
        public static byte[] SetGroup(int group, int host)
        {
            // The group goes to byte 4 and the host flag to byte 5.
            byte[] data = new byte[8] { Protocol.Head, Protocol.Group, 2, 0, (byte)(group&0xff), (byte)(host&0xff), 0, 0 };

            AddCrc(data);
            return data;
        }

        /// <summary>
        /// 设置是否为拼接模式(0x02  0x1e  1  2-手动  1-自选，255未知；-交互终端，绑定led板子，交互终端绑定主机IP）
        /// </summary>
        public static byte[] JointModel(int status)
        {
            // The status value is cast straight into the single payload byte.
            byte[] data = new byte[7] { Protocol.Head, Protocol.JointModel,1,0,(byte)status,0,0 };

            AddCrc(data);
            return data;
        }

     

        /// <summary>
        ///  多机操作模式（0x58：当前设备开启多机操作模式 0x55：关闭当前设备多机操作模式）
        /// </summary>
        public static byte[] SelectDevice(int status)
        {
            // One payload byte under the SelectDevice code; Receive.SelectDevice reads the reply's
            // byte 4.
            byte[] data = new byte[] {
                Protocol.Head,
                Protocol.SelectDevice,1,0,(byte)status,0,0 };

            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 灯板测试模式(0x58开启，0x55关闭)
        /// </summary>
        public static byte[] LampTest(int status)
        {
            // The status is masked to its low byte before it is sent.
            byte[] data = new byte[7] { Protocol.Head, Protocol.LampTest, 1, 0, (byte)(status & 0xff), 0, 0 };

            AddCrc(data);
            return data;
        }
        /// <summary>
        /// 下发文件数据实时速度查询
        /// </summary>
        public static byte[] GetSpeed()
        {
            // Zero-payload query; Receive.GetSpeed reads a 32-bit value from bytes 4–7 of the
            // reply.
            byte[] data = new byte[]{
                                Protocol.Head,
                                Protocol.GetSpeed,0,0,
                                0,0  };

            AddCrc(data);
            return data;
        }


        /// <summary>
        /// Runs Crc16.GetCrc16Bytes over every byte but the last two and stores the first two
        /// result bytes there. Every builder reserves those two bytes and calls this last, so any
        /// byte changed afterwards would no longer match the checksum.
        /// </summary>
        private static void AddCrc(byte[] data)
        {
            byte[] byteCrc = Crc16.GetCrc16Bytes(data, 0, data.Length - 2);
            data[data.Length - 2] = byteCrc[0];
            data[data.Length - 1] = byteCrc[1];
        }
    }
}
