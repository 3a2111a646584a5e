/*
 * Defines the WAV header as a packed, sequential struct whose marshalled bytes follow RIFF field
 * order; WAV fills it and StructTool turns it into bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace DRATARO.Utils
{
    [StructLayout(LayoutKind.Sequential, Pack = 1), Serializable]
    public struct WAVHeaderStruct : ISerializable
    {
        /// <summary>
        /// Each four-char tag uses the struct's default ANSI char set, so each char marshals to one
        /// byte and the whole header to 44 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] fileFlag;
        /// <summary>
        /// Set by WAV.setDataSize to the data size plus 36.
        /// </summary>
        public int fileSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] fileType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] formatFlag;
        public int formatSize;
        public short audioFormat;
        public short channels;
        public int sampleRate;
        public int byteRate;
        public short blockAlign;
        public short bitsPerSample;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] dataId;
        public int dataSize;

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Serializing through this interface throws; the header is turned into bytes through
            // marshalling instead.
            throw new Exception("FTLVHeaderStruct is not implemented.");
        }
    }

    class WAVTool
    {
        public WAVTool()
        {

        }
    }
}
