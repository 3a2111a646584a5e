/*
 * Builds the header and index of an FTLV file, a container of video and audio blocks for the
 * device. A caller creates an FTLV and calls appendFrame once per block, in file order; each call
 * returns that block's header bytes. After the last block the caller takes getHeaderData and
 * getIdxsData. A running byte offset starts after the 512-byte header and grows with every block.
 * Every index entry and every derived length comes from that offset. getHeaderData converts
 * totaltime in place, so it is meant to be called once, after the last block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using DRATARO.Connect;

namespace DRATARO.Utils {
    /// <summary>
    /// With Pack = 1 and one-byte ANSI chars this marshals to 48 bytes, while headerlength still
    /// records 512.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FTLVHeaderStruct : ISerializable {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] formflag;             //文件格式标志
        public byte version;                //文件版本(1)
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] retain;               //保留
        public int filelength;              //文件长度
        public int headerlength;            //header头长度固定为512
        public int datalength;              //电子数据长度
        public int audiolength;             //音频数据长度
        public int idxlength;               //索引数据长度
        public byte maxBrightness;          //最大亮度
        public byte maxBrightness1;         //完毕页亮度
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] retain1;               //保留
        public int fduration;               //帧间隔
        public int fcount;                  //帧数
        public int totaltime;               //总时长

        #region ISerializable 成员
        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            // GetObjectData throws on these structs, so they cannot pass through a serialization
            // formatter; bytes come from StructTool.StructToBytes instead.
            throw new Exception("FTLVHeaderStruct is not implemented.");
        }
        #endregion
    };

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AVBlockItemHeaderStruct : ISerializable {
        /// <summary>
        /// With Pack = 1 this header marshals to 20 bytes.
        /// </summary>
        public byte flag;                                   //数据格式
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] retain;                               //保留
        public int length;                                  //数据块长度（视频约128K，音频约1K）
        public int duration;                               //数据块时长(微秒)， 额外固定size为16的块中时间为512byte音频(灰度帧)m = 512 * 1000000 / (320 * 100)33333
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] retain1;
        #region ISerializable 成员
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            throw new Exception("AVBlockItemHeaderStruct is not implemented.");
        }
        #endregion
    };

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IdxItem : ISerializable {
        /// <summary>
        /// With Pack = 1 each entry marshals to exactly 8 bytes, which matches the 8-byte steps in
        /// getIdxsData.
        /// </summary>
        public int offset;                                  //帧数据在文件中的偏移
        public int length;                                  //数据块的长度

        #region ISerializable 成员
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            throw new Exception("IdxItem is not implemented.");
        }
        #endregion
    };

    /// <summary>
    /// Holds the metadata of an existing FTLV file; the length fields mirror those in
    /// FTLVHeaderStruct.
    /// </summary>
    public class FTLVInfo {
        public string filePath;
        public string fileName;
        public int flen;                             //超过默认512大小的长度
        public int version;            //文件格式版本，目前为1
        public int fileLength;           //文件总大小
        public int headerLength;         //文件头大小                       
        public int dataLength;           //视频总大小
        public int audioLength;          //音频总大小
        public int idxLength;            //索引表大小                       
        public int duration;             //总时长
        public int frames;               //总帧数
        public TcpServer device;           //设备类型
    }

    class FTLVTool {


    }

    public class FTLV {
        private FTLVHeaderStruct header;
        private List<IdxItem> idxs;
        /// <summary>
        /// Byte position where the next block starts. It begins at 512 so the first block follows
        /// the header.
        /// </summary>
        private int offset;
        /// <summary>
        /// Running total of audio bytes including padding; it is subtracted from the block area to
        /// give datalength.
        /// </summary>
        private int audioLength;
        private int frametime;
        private int frames;
        private int deviceType;
        private static int VERSION = 1;
        private static int FILEHEADERLENGTH = 512;
        /// <summary>
        /// Eight-byte marker written before the index entries. It is the extra 8 counted in every
        /// index length.
        /// </summary>
        private static byte[] IDXHEADER = new byte[] { 0xA5, 0, 0, 0, 0, 0, 0, 0 };
        public int fileType = 0;

        private FTLV() { }

        /// <summary>
        /// Here fduration is fixed at 10000000, while the other constructors take it from fps or
        /// frameTime.
        /// </summary>
        public FTLV(int deviceType, int frames) {
            this.deviceType = deviceType;
            this.frames = frames;
            header = new FTLVHeaderStruct();
            header.formflag = new char[] { 'F', 'T', 'L', 'V' };
            header.version = (byte)FTLV.VERSION;
            header.headerlength = FTLV.FILEHEADERLENGTH;
            header.fduration = 10000000;   /* default frame duration */
            header.fcount = frames;
            idxs = new List<IdxItem>();
            offset = FTLV.FILEHEADERLENGTH;//header六节长度
        }

        public FTLV(int deviceType, int frames, int fps) {
            this.deviceType = deviceType;
            // Frame time in microseconds: fps 25 gives 40000. An fps of 0 throws
            // DivideByZeroException.
            this.frametime = 1000000 / fps;
            this.frames = frames;
            header = new FTLVHeaderStruct();
            header.formflag = new char[] { 'F', 'T', 'L', 'V' };
            header.version = (byte)FTLV.VERSION;
            header.headerlength = FTLV.FILEHEADERLENGTH;
            header.fduration = frametime;   /* us unit */
            header.fcount = frames;
            idxs = new List<IdxItem>();
            offset = FTLV.FILEHEADERLENGTH;
        }

        /// <summary>
        /// deviceType stays 0 here, so with fileType 3 the fourth flag byte becomes char 0.
        /// </summary>
        public FTLV(int frames,int frameTime,bool isImage) {
            this.frametime = frameTime;
            this.frames = frames;
            header = new FTLVHeaderStruct();
            header.formflag = new char[] { 'F', 'T', 'L', 'V' };
            header.version = (byte)FTLV.VERSION;
            header.headerlength = FTLV.FILEHEADERLENGTH;
            header.fduration = frametime;   /* us unit */
            header.fcount = frames;
            idxs = new List<IdxItem>();
            offset = FTLV.FILEHEADERLENGTH;
        }

        public void setMaxBrightness(int brightness) {
            // The byte cast keeps only the low 8 bits, so 300 becomes 44.
            header.maxBrightness = (byte)brightness;
        }

        public void setMaxBrightness1(int brightness) {
            header.maxBrightness1 = (byte)brightness;
        }

        /// <summary>
        /// A video block adds its duration to totaltime; any other flag adds length plus completion
        /// to audioLength. The index entry stores the block's start offset and its length without
        /// completion. The offset then moves past both, so completion counts in the file but not in
        /// the entry. Example: at offset 512, video length 1000 with completion 24 gives entry
        /// (512, 1000) and next offset 1536.
        /// </summary>
        public byte[] appendFrame(AVFlag flag, int duration, int length, int completion) {
            AVBlockItemHeaderStruct avBlockItem = new AVBlockItemHeaderStruct();
            avBlockItem.flag = (byte)flag;
            avBlockItem.duration = duration;
            avBlockItem.length = length;
            if (flag == AVFlag.Video) {
                header.totaltime += duration;
            }
            else {
                audioLength += length + completion;
            }
            IdxItem idx = new IdxItem();
            idx.offset = offset;
            idx.length = length;
            idxs.Add(idx);
            offset = offset + length + completion;
            return StructTool.StructToBytes(avBlockItem);
        }

        /// <summary>
        /// Bytes of all blocks and padding after the header; offset 1536 gives 1024.
        /// </summary>
        public int getAVLength() {
            return offset - FILEHEADERLENGTH;
        }

        public int getIdxLength() {
            // Eight bytes per entry plus the eight-byte marker, so 3 entries give 32.
            return (idxs.Count * 8) + 8;
        }

        public int getFileLength() {
            int idxLength = (idxs.Count * 8) + 8;
            int fileLength = offset + idxLength;
            return fileLength;
        }

        public int headerLength() {
            return FILEHEADERLENGTH;
        }

        public byte[] getHeaderData() {
            int idxLength = (idxs.Count * 8) + 8;
            // Video bytes are what remains of the block area after audio. Example: offset 10512,
            // audioLength 2000 and 4 entries give datalength 8000, idxlength 40 and filelength
            // 10552.
            int dataLength = (offset - FILEHEADERLENGTH) - audioLength;
            int fileLength = offset + idxLength;
            // With fileType 3 the last flag character is replaced by the device type code.
            if (fileType == 3) {
                header.formflag = new char[] { 'F', 'T', 'L',(char)deviceType };
            }
            // totaltime holds the summed microseconds of the video blocks and becomes whole
            // seconds here, with truncation: 2500000 gives 2. A second call would divide again.
            header.totaltime /= 1000000;
            header.filelength = fileLength;
            header.datalength = dataLength;
            header.audiolength = audioLength;
            header.idxlength = idxLength;
            return StructTool.StructToBytes(header);
        }

        public byte[] getIdxsData() {
            // Layout: the marker, then each entry's offset and length in append order, 8 bytes per
            // entry.
            byte[] data = new byte[(idxs.Count * 8) + 8];
            Array.Copy(IDXHEADER, 0, data, 0, 8);
            int idx = 8;
            foreach (IdxItem item in idxs) {
                Array.Copy(StructTool.StructToBytes(item), 0, data, idx, 8);
                idx += 8;
            }
            return data;
        }

        /// <summary>
        /// Keeps the field and the header's fduration in step; setFrames does the same with fcount.
        /// </summary>
        public void setFrametime(int time) {
            frametime = time;
            header.fduration = time;
        }

        public int getFrametime() {
            return frametime;
        }

        public void setFrames(int frames) {
            this.frames = frames;
            header.fcount = frames;
        }

        public int getFrames() {
            return frames;
        }
    }

}
