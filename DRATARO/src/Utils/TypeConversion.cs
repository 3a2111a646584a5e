/*
 * Byte conversions for the device protocol. Numbers go out low byte first when littleEndian is
 * set, as the frame lengths are read (bytes 0x0A 0x00 are 10); text goes out as UTF-8 in a field of
 * fixed length, cut or padded with zeros.
 */
using System;
using System.Globalization;
using System.Text;

namespace DRATARO.Utils
{
    public static class TypeConversion
    {
        public static byte[] GetBytes(int value, bool littleEndian)
        {
            return Order(BitConverter.GetBytes(value), littleEndian);
        }

        public static byte[] GetBytes(short value, bool littleEndian)
        {
            return Order(BitConverter.GetBytes(value), littleEndian);
        }

        public static byte[] GetBytes(string text, int length)
        {
            byte[] field = new byte[length];
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            Array.Copy(bytes, field, Math.Min(length, bytes.Length));
            return field;
        }

        // Four bytes, low byte first, so the first two hold a 16-bit value.
        public static byte[] IntToBytes(int value)
        {
            return GetBytes(value, true);
        }

        public static byte[] LongToBytes(long value)
        {
            return Order(BitConverter.GetBytes(value), true);
        }

        // "A1B2C3" or "A1-B2-C3" or "a1:b2:c3" give 0xA1 0xB2 0xC3.
        public static byte[] HexToBytes(string hex)
        {
            string digits = (hex ?? "").Replace("-", "").Replace(":", "").Replace(" ", "");
            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(digits.Substring(i * 2, 2), NumberStyles.HexNumber);
            return bytes;
        }

        private static byte[] Order(byte[] bytes, bool littleEndian)
        {
            if (BitConverter.IsLittleEndian != littleEndian) Array.Reverse(bytes);
            return bytes;
        }
    }

    /// <summary>
    /// CRC-16/MODBUS (polynomial 0xA001 reflected, start 0xFFFF), low byte first, as the last two
    /// bytes of every frame.
    /// </summary>
    public static class Crc16
    {
        public static byte[] GetCrc16Bytes(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }

    /// <summary>
    /// CRC-32 (IEEE 802.3), high byte first.
    /// </summary>
    public static class Crc32
    {
        public static byte[] GetCrc32Bytes(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            crc = ~crc;
            return new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
        }
    }
}
